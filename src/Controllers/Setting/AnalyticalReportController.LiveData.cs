using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaCommon.Data;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.MongoDb;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        [Authorize(Policy = "ApiUser")]
        [HttpGet("AnalyticalReportLiveData")]
        public async Task<IActionResult> GetAnalyticalReportLiveDatas(string? globalSearch, string? name, string? graphType, string? applicationUserName, bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            try
            {
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);

                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actionId = UserCustomRoleIdsGetService.GetActionIds(userId);

                if (userRole == null)
                {
                    var responseEmpty = new { StatusCode = "0", StatusDescription = "Not Authorized" };
                    return BadRequest(JsonConvert.SerializeObject(responseEmpty));
                }
                else
                {
                    if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                    {
                        if (userRole == "SuperAdmin" || actionId.Contains(10) || actionId.Contains(70))
                        {
                            var query = context.AnalyticalReports.Include(x => x.ApplicationUsers).AsQueryable();

                            if (!string.IsNullOrEmpty(globalSearch))
                                query = query.Where(p => p.Name.Contains(globalSearch) || p.GraphType.Contains(globalSearch) || p.ApplicationUsers.Name.Contains(globalSearch));

                            if (!string.IsNullOrEmpty(name))
                                query = query.Where(p => p.Name.Contains(name));

                            if (!string.IsNullOrEmpty(graphType))
                                query = query.Where(p => p.GraphType.Contains(graphType));

                            if (!string.IsNullOrEmpty(applicationUserName))
                                query = query.Where(p => p.ApplicationUsers.Name.Contains(applicationUserName));

                            bool sortOrder = sortDesc ?? false;
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    query = sortOrder ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                                    break;
                                case "graphtype":
                                    query = sortOrder ? query.OrderByDescending(p => p.GraphType) : query.OrderBy(p => p.GraphType);
                                    break;
                                case "applicationusername":
                                    query = sortOrder ? query.OrderByDescending(p => p.ApplicationUsers.Name) : query.OrderBy(p => p.ApplicationUsers.Name);
                                    break;
                                default:
                                    query = sortOrder ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                    break;
                            }

                            int totalRecords = query.Count();

                            query = query.Skip(skip ?? 0).Take(take ?? 10);

                            var data = query
                                .Select(x => new
                                {
                                    x.Id,
                                    x.Name,
                                    x.GraphType,
                                    ApplicationUserId = x.ApplicationUsers.Id,
                                    ApplicationUserName = x.ApplicationUsers.Name,
                                })
                                .ToList();

                            if (data.Any())
                            {
                                var response = new { StatusCode = "1", TotalRecords = totalRecords, Data = data };
                                var jsonResponse = JsonConvert.SerializeObject(response);
                                return Ok(jsonResponse);
                            }
                            else
                            {
                                var responseEmpty = new { StatusCode = "0", StatusDescription = "No Data Found" };
                                var jsonResponseEmpty = JsonConvert.SerializeObject(responseEmpty);
                                return Ok(jsonResponseEmpty);
                            }
                        }
                        else
                        {
                            var responseEmpty = new { StatusCode = "0", StatusDescription = "You Don't Have Permission" };
                            var jsonResponseEmpty = JsonConvert.SerializeObject(responseEmpty);
                            return BadRequest(jsonResponseEmpty);
                        }
                    }
                    else
                    {
                        var responseEmpty = new { StatusCode = "0", StatusDescription = "You Don't Have The Right To Access" };
                        var jsonResponseEmpty = JsonConvert.SerializeObject(responseEmpty);
                        return BadRequest(jsonResponseEmpty);
                    }
                }
            }
            catch (Exception ex)
            {
                var responseEmpty = new { StatusCode = "0", StatusDescription = "Something Went Wrong" };
                var jsonResponseEmpty = JsonConvert.SerializeObject(responseEmpty);
                return BadRequest(jsonResponseEmpty);
            }
        }

#if ANALYTICAL_REPORT_LIVE_DEVICE_GROUP // written against another data model (second SQL context, metadata, buildings, rooms); left out of the build, see README
        [HttpGet("AnalyticalReportLiveDeviceGroup")]
        public async Task<IActionResult> GetAnalyticalReportLiveDeviceGroupDatas(string? globalSearch, string? name, long? AnalyticalReportDeviceId, bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            try
            {
                var deviceDatas = context.DeviceParameters.ToList();
                List<MqttReceive> mqttReceives = new List<MqttReceive>();

                foreach (var deviceData in deviceDatas)
                {
                    var filterMqttReceiveDatas = mqttContext.MqttReceives.Where(x => x.DeviceParameterId == deviceData.Id).OrderByDescending(x => x.CreateDate).ThenByDescending(x => x.CreateTime).ToList();

                    if (filterMqttReceiveDatas.Any())
                    {
                        var MqttReceive = filterMqttReceiveDatas.FirstOrDefault();

                        if (mqttReceives.Any() && mqttReceives.FirstOrDefault(x => x.DeviceParameterId == MqttReceive.DeviceParameterId) != null)
                        { }
                        else
                            mqttReceives.Add(MqttReceive);
                    }
                }

                var analyticalreportdevice = context.AnalyticalReportDevices.FirstOrDefault(x => x.Id == AnalyticalReportDeviceId);

                List<Monthly> monthlyData = new();
                foreach (var analyticalreportdeviceparametersdata in analyticalreportdevice.AnalyticalReportDeviceParameters)
                {
                    var deviceData = context.DeviceParameters.FirstOrDefault(x => x.Id == analyticalreportdeviceparametersdata.DeviceParameterId);

                    if (deviceData != null && deviceData.MQTTDeviceParameterId != null)
                    {
                        var monthlyDataFilterDatas = mongoContext.Monthly.
                            Find(x => x.DeviceParameterId == analyticalreportdeviceparametersdata.DeviceParameterId && (x.month == DateTime.Now.Month || x.month == analyticalreportdeviceparametersdata.Year) && x.year == Convert.ToInt32(analyticalreportdeviceparametersdata.YearAnalysisPeriod)).ToList();

                        foreach (var monthlyDataFilterData in monthlyDataFilterDatas)
                        {
                            var monthlyDataFilterDataMetadata = context.MonthlyMetaData.
                                FirstOrDefault(x => x.DeviceParameterId == monthlyDataFilterData.DeviceParameterId);

                            monthlyDataFilterData.UniqueKey = analyticalreportdeviceparametersdata.Id;
                            monthlyDataFilterData.Year = analyticalreportdeviceparametersdata.Year;
                            monthlyDataFilterData.YearAnalysisPeriod = Convert.ToInt32(analyticalreportdeviceparametersdata.YearAnalysisPeriod);
                            monthlyDataFilterData.DomainName = context.DomainConfigurations.FirstOrDefault(x => x.Id == deviceData.DomainConfigurationId).DomainConfigurationName;
                            monthlyDataFilterData.BuildingName = context.Buildings.FirstOrDefault(x => x.Id == deviceData.BuildingId).BuildingName;
                            monthlyDataFilterData.RoomName = context.Rooms.FirstOrDefault(x => x.Id == deviceData.RoomId).RoomName;
                            monthlyDataFilterData.DeviceName = deviceData.DeviceName;
                            monthlyDataFilterData.DeviceAlias = deviceData.DeviceAlias;

                            if (monthlyDataFilterDataMetadata != null)
                            {
                                if (monthlyDataFilterDataMetadata.Name.StartsWith("m_Status") || monthlyDataFilterDataMetadata.Name.StartsWith("m_OnOffStatus") || monthlyDataFilterDataMetadata.Name.StartsWith("c_OnOffStatus"))
                                {
                                    monthlyDataFilterData.Value = ConvertToBinary(monthlyDataFilterData.Value);
                                    monthlyDataFilterData.LowAlarm = ConvertToBinary(monthlyDataFilterDataMetadata.OffValue);
                                    monthlyDataFilterData.HighAlarm = ConvertToBinary(monthlyDataFilterDataMetadata.OnValue);
                                }
                                else if (monthlyDataFilterData.MetaData.StartsWith("Trip"))
                                {
                                    if (monthlyDataFilterDataMetadata.Multipier != null)
                                        monthlyDataFilterData.Value = (Convert.ToDouble(monthlyDataFilterData.Value) * Convert.ToDouble(monthlyDataFilterDataMetadata.Multipier)).ToString();

                                    monthlyDataFilterData.Value = ConvertToBinary(monthlyDataFilterData.Value);

                                    monthlyDataFilterData.LowAlarm = ConvertToBinary(monthlyDataFilterDataMetadata.OffValue);
                                    monthlyDataFilterData.HighAlarm = ConvertToBinary(monthlyDataFilterDataMetadata.OnValue);
                                }
                                else
                                {
                                    if (monthlyDataFilterDataMetadata.Multipier != null)
                                        monthlyDataFilterData.Value = (Convert.ToDouble(monthlyDataFilterData.Value) * Convert.ToDouble(monthlyDataFilterDataMetadata.Multipier)).ToString();
                                    else
                                        monthlyDataFilterData.Value = monthlyDataFilterData.Value;

                                    monthlyDataFilterData.Value = monthlyDataFilterData.Value;

                                    monthlyDataFilterData.LowAlarm = monthlyDataFilterDataMetadata.LowAlarm;
                                    monthlyDataFilterData.HighAlarm = monthlyDataFilterDataMetadata.HighAlarm;
                                }
                            }

                            monthlyDataFilterData.ConfigDeviceConfigName = context.AnalyticalReportDevices.FirstOrDefault(x => x.Id == analyticalreportdevice.Id).Name;
                            monthlyDataFilterData.GraphType = context.AnalyticalReportDevices.FirstOrDefault(x => x.Id == analyticalreportdevice.Id).GraphType;
                        }

                        int month = 0;

                        if (analyticalreportdeviceparametersdata.Month == "January")
                            month = 1;
                        else if (analyticalreportdeviceparametersdata.Month == "February")
                            month = 2;
                        else if (analyticalreportdeviceparametersdata.Month == "March")
                            month = 3;
                        else if (analyticalreportdeviceparametersdata.Month == "April")
                            month = 4;
                        else if (analyticalreportdeviceparametersdata.Month == "May")
                            month = 5;
                        else if (analyticalreportdeviceparametersdata.Month == "June")
                            month = 6;
                        else if (analyticalreportdeviceparametersdata.Month == "July")
                            month = 7;
                        else if (analyticalreportdeviceparametersdata.Month == "August")
                            month = 8;
                        else if (analyticalreportdeviceparametersdata.Month == "September")
                            month = 9;
                        else if (analyticalreportdeviceparametersdata.Month == "October")
                            month = 10;
                        else if (analyticalreportdeviceparametersdata.Month == "November")
                            month = 11;
                        else if (analyticalreportdeviceparametersdata.Month == "December")
                            month = 12;

                        monthlyDataFilterDatas = monthlyDataFilterDatas.Where(x => x.month == month).ToList();

                        if (monthlyDataFilterDatas.Any())
                            monthlyData.Add(monthlyDataFilterDatas.FirstOrDefault());
                    }
                }

                var query = 
                    from Mqtt in monthlyData
                    join MqttReceive in mqttReceives
                    on Mqtt.DeviceParameterId equals MqttReceive.DeviceParameterId
                    select new AnalyticalReportLiveDeviceParameters
                    {
                        DeviceParameterId = Mqtt.DeviceParameterId,
                        AnalyticalReportDevicesName = name,
                        AnalyticalReportDevices = context.AnalyticalReportDevices.FirstOrDefault(x => x.Id == AnalyticalReportDeviceId),
                        DataSource = "MQTT",
                        SentDateTime = MqttReceive.CreateDate + " " + MqttReceive.CreateTime,
                        UpdatedTime = Mqtt.CreateDate + " " + Mqtt.CreateTime,
                        DomainName = Mqtt.DomainName,
                        BuildingName = Mqtt.BuildingName,
                        RoomName = Mqtt.RoomName,
                        DeviceCode = Mqtt.deviceCode,
                        DeviceName = Mqtt.DeviceName,
                        DeviceAlias = Mqtt.DeviceAlias,
                        MetaData = Mqtt.MetaData,
                        DataType = Mqtt.DataType,
                        Value = Mqtt.Value,
                        MetaValue = Mqtt.MetaValue,
                        Unit = Mqtt.Unit,
                        LowAlarm = Mqtt.LowAlarm,
                        HighAlarm = Mqtt.HighAlarm,
                        Qualifier = Mqtt.Qualifier,
                        ConfigDeviceConfigName = Mqtt.ConfigDeviceConfigName,
                        GraphType = Mqtt.GraphType,
                        ReadRegisterFunctionCode = MqttReceive.ReadRegisterFunctionCode,
                        RegisterAddressStart = MqttReceive.RegisterAddressStart,
                        RegisterAddressEnd = MqttReceive.RegisterAddressEnd,
                        InputOutputStatus = MqttReceive.InputOutputStatus,
                        Value_OriginalValue = MqttReceive.Value,
                        Gateway = Mqtt.Gateway,
                        SerialNumber = MqttReceive.SerialNumber,
                        PacketNumber = MqttReceive.PacketNumber,
                        UniqueNumber = MqttReceive.UniqueNumber,
                        MQTTBrokerName = Mqtt.MQTTBrokerName,
                        Topic = Mqtt.Topic,
                        TopicReceive = MqttReceive.TopicReceive,
                        TopicTransmit = Mqtt.TopicTransmit,
                        Url = Mqtt.url,
                        ConfigSentDateTime = Mqtt.ConfigSentDateTime,
                        ConfigSentDateTimeTransmit = Mqtt.ConfigSentDateTimeTransmit,
                        AlarmHistoryId = Mqtt.AlarmHistoryId,
                        appId = 0,
                        HostId = Mqtt.HostId,
                        ClientId = Mqtt.ClientId,
                        Kafka_TransmitId = 0,
                        DashboardType = Mqtt.DashboardType,
                        MeterType = Mqtt.MeterType,
                        log_id = Mqtt.log_id,
                        id = Mqtt.id,
                        Online = Mqtt.Online,
                        Year = Mqtt.Year,
                        YearAnalysisPeriod = Mqtt.YearAnalysisPeriod,
                        Month = Mqtt.month,
                        UniqueKey = Mqtt.UniqueKey,
                        ApplicationUserId = Mqtt.ApplicationUserId,
                        ApplicationUserName = Mqtt.ApplicationUserName,
                        AnalyticalReportLiveDeviceDetails = new List<AnalyticalReportLiveDeviceDetails>()
                        {
                            new AnalyticalReportLiveDeviceDetails
                            {
                                DeviceParameterId = Mqtt.DeviceParameterId,
                                ReadRegisterFunctionCode = MqttReceive.ReadRegisterFunctionCode,
                                RegisterAddressStart = MqttReceive.RegisterAddressStart,
                                RegisterAddressEnd = MqttReceive.RegisterAddressEnd,
                                InputOutputStatus = MqttReceive.InputOutputStatus,
                                Value_OriginalValue = MqttReceive.Value,
                                Gateway = Mqtt.Gateway,
                                SerialNumber = MqttReceive.SerialNumber,
                                PacketNumber = MqttReceive.PacketNumber,
                                UniqueNumber = MqttReceive.UniqueNumber,
                                MQTTBrokerName = Mqtt.MQTTBrokerName,
                                Topic = Mqtt.Topic,
                                TopicReceive = MqttReceive.TopicReceive,
                                TopicTransmit = Mqtt.TopicTransmit,
                                Url = Mqtt.url,
                                ConfigSentDateTime = Mqtt.ConfigSentDateTime,
                                ConfigSentDateTimeTransmit = Mqtt.ConfigSentDateTimeTransmit,
                                AlarmHistoryId = Mqtt.AlarmHistoryId,
                                appId = 0,
                                HostId = Mqtt.HostId,
                                ClientId = Mqtt.ClientId,
                                Kafka_TransmitId = 0,
                                DashboardType = Mqtt.DashboardType,
                                MeterType = Mqtt.MeterType,
                                log_id = Mqtt.log_id,
                                id = Mqtt.id,
                                Online = Mqtt.Online,
                                Year = Mqtt.Year,
                                YearAnalysisPeriod = Mqtt.YearAnalysisPeriod,
                                Month = Mqtt.month,
                                UniqueKey = Mqtt.UniqueKey,
                                ApplicationUserId = Mqtt.ApplicationUserId,
                                ApplicationUserName = Mqtt.ApplicationUserName,
                            }
                        }
                    };

                List<AnalyticalReportLiveDeviceParameters> analyticalReportLiveDeviceParametersData = new List<AnalyticalReportLiveDeviceParameters>();

                bool sortOrder = sortDesc ?? false;
                switch (sortBy?.ToLower())
                {
                    case "name":
                        analyticalReportLiveDeviceParametersData = !sortOrder ? query.OrderBy(p => p.GraphType).ThenBy(p => p.DeviceName).ThenBy(p => p.DeviceAlias).ToList() : query.OrderByDescending(p => p.GraphType).ThenByDescending(p => p.DeviceName).ThenByDescending(p => p.DeviceAlias).ToList();
                        break;
                    default:
                        analyticalReportLiveDeviceParametersData = !sortOrder ? query.OrderBy(p => p.GraphType).ThenBy(p => p.DeviceName).ThenBy(p => p.DeviceAlias).ToList() : query.OrderByDescending(p => p.GraphType).ThenByDescending(p => p.DeviceName).ThenByDescending(p => p.DeviceAlias).ToList();
                        break;
                }

                var filteredResults = analyticalReportLiveDeviceParametersData
                    .GroupBy(p => p.DeviceAlias)
                    .Select(g => new
                    {
                        v = g.FirstOrDefault(x => x.MetaData.StartsWith("m_STATUS") ||
                                          x.MetaData.StartsWith("m_STATUS")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_ALARM")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_TRIP")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_ONOFFSTATUS")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_ON")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_OUTPUTONSTATUS")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_OUTPUTOFFSTATUS")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_OPEN")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_CLOSE")) ??
                                   g.FirstOrDefault(x => x.MetaData.StartsWith("m_CLOSESTATUS")) ??
                                   g.FirstOrDefault()
                    })
                    .ToList();

                analyticalReportLiveDeviceParametersData.Clear();

                foreach (var vl in filteredResults)
                {
                    if (analyticalReportLiveDeviceParametersData.Any() && analyticalReportLiveDeviceParametersData.FirstOrDefault(x => x.DeviceParameterId == vl.v.DeviceParameterId) != null)
                    { }
                    else
                        analyticalReportLiveDeviceParametersData.Add(vl.v);
                }

                query = analyticalReportLiveDeviceParametersData.AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                    analyticalReportLiveDeviceParametersData = analyticalReportLiveDeviceParametersData.Where(p => p.GraphType.Contains(globalSearch) || p.DeviceName.Contains(globalSearch) || p.DeviceAlias.Contains(globalSearch) || p.MQTTBrokerName.Contains(globalSearch)).ToList();

                if (!string.IsNullOrEmpty(name))
                    analyticalReportLiveDeviceParametersData = analyticalReportLiveDeviceParametersData.Where(p => p.GraphType.Contains(name) || p.DeviceName.Contains(name) || p.DeviceAlias.Contains(name) || p.MQTTBrokerName.Contains(name)).ToList();

                int totalRecords = analyticalReportLiveDeviceParametersData.Count();

                analyticalReportLiveDeviceParametersData = analyticalReportLiveDeviceParametersData.Skip(skip ?? 0).Take(take ?? 10).ToList();

                if (analyticalReportLiveDeviceParametersData.Any())
                {
                    var response = new { StatusCode = "1", TotalRecords = totalRecords, Data = analyticalReportLiveDeviceParametersData };
                    var jsonResponse = JsonConvert.SerializeObject(response);
                    return Ok(jsonResponse);
                }
                else
                {
                    var responseEmpty = new { StatusCode = "0", StatusDescription = "No Data Found" };
                    var jsonResponseEmpty = JsonConvert.SerializeObject(responseEmpty);
                    return Ok(jsonResponseEmpty);
                }
            }
            catch (Exception ex)
            {
                var responseEmpty = new { StatusCode = "0", StatusDescription = "Something Went Wrong" };
                var jsonResponseEmpty = JsonConvert.SerializeObject(responseEmpty);
                return BadRequest(jsonResponseEmpty);
            }
        }
#endif
    }
}
