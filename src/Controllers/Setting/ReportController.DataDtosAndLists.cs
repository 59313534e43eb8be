using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PharmaCommon.Data;
using PharmaCommon.Models;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.User;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PharmaApi.Controllers.Setting
{
    /// <summary>
    /// API controller for report management.
    /// </summary>

    public partial class ReportController : ControllerBase
    {

        #region DTOs

        public class DeviceParameterUomsDto
        {
            public long? Id { get; set; }
            public long? UomId { get; set; }
            public string UomName { get; set; }
            public string UomSymbol { get; set; }
        }

        public class NewReportDateForParameter
        {
            public long? DateTime { get; set; }
            public List<NewReportDevicesForParameter> NewReportDevicesForParameter { get; set; }
        }
        public class NewReportDevicesForParameter
        {
            public long? DeviceId { get; set; }
            public string DeviceName { get; set; }
            public List<NewReportDeviceParameter> NewReportDeviceParameter { get; set; }

        }
        public class NewReportDeviceParameter
        {
            public long? DeviceParameterId { get; set; }
            public string DeviceParameterName { get; set; }
            public List<NewReportDeviceParameterUoms> NewReportDeviceParameterUoms { get; set; }

        }
        public class NewReportDeviceParameterUoms
        {
            public long? DeviceParameterUomId { get; set; }
            public string DeviceParameterUomName { get; set; }
            public string DeviceParameterUomSymbol { get; set; }

            public double? Value { get; set; }
        }
        public class NewReportDateForCustomParameter
        {
            public long? DateTime { get; set; }
            public List<NewReportDevicesForCustomParameter> NewReportDevicesForCustomParameter { get; set; }

        }
        public class NewReportDevicesForCustomParameter
        {
            public long? DeviceId { get; set; }
            public string DeviceName { get; set; }
            public List<NewReportDeviceCustomParameter> NewReportDeviceCustomParameter { get; set; }
        }
        public class NewReportDeviceCustomParameter
        {
            public long? DeviceCustomParameterId { get; set; }
            public string DeviceCustomParameterName { get; set; }
            public NewReportDeviceCustomParameterUom NewReportDeviceCustomParameterUom { get; set; }

        }
        public class NewReportDeviceCustomParameterUom
        {
            public long? DeviceCustomParameterUomId { get; set; }
            public string DeviceCustomParameterUomName { get; set; }
            public string DeviceCustomParameterUomSymbol { get; set; }

            public double? Value { get; set; }
        }
        public class LiveDataForParameter
        {

            public List<LiveDevicesForParameter> LiveDevicesForParameter { get; set; }

        }
        public class LiveDevicesForParameter
        {
            public long? DeviceId { get; set; }
            public List<LiveDeviceParameters> LiveDeviceParameters { get; set; }
        }
        public class LiveDeviceParameters
        {
            public long? DeviceParameterId { get; set; }
            public List<LiveDeviceParameterUoms> LiveDeviceParameterUoms { get; set; }
        }
        public class LiveDeviceParameterUoms
        {
            public long? DeviceParameterUomId { get; set; }
        }

        public class LiveDataForCustomParameter
        {

            public List<LiveDevicesForCustomParameter> LiveDevicesForCustomParameter { get; set; }

        }
        public class LiveDevicesForCustomParameter
        {
            public long? DeviceId { get; set; }
            public List<LiveDeviceCustomParameters> LiveDeviceCustomParameters { get; set; }
        }
        public class LiveDeviceCustomParameters
        {
            public long? DeviceCustomParameterId { get; set; }
        }

        #endregion

        /// <summary>
        /// Retrieves a paginated list of Reports with optional filtering by name.
        /// </summary>
        /// <param name="globalSearch">Optional filter string for name.</param>
        /// <param name="name">Optional filter string for Name.</param>
        /// <param name="applicationUserName">Optional filter string for the user name.</param>
        /// <param name="sortDesc">Optional flag to sort descending.</param>
        /// <param name="sortBy">Optional flag to orderby.</param>
        /// <returns>A paginated JSON result of Report objects.</returns>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetReports")]
        public async Task<IActionResult> GetReports(string? globalSearch = null, string? name = null, string? applicationUserName = null, bool? sortDesc = false, string? sortBy = null, int? skip = 0, int? take = 10)
        {
            try
            {
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // Decode JWT and extract user ID
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (userRole == null)
                {
                    var NotAuthorized = new { Result = "0", Message = "Not Authorized" };
                    var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                    return BadRequest(JsonMessage);
                }
                else if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                {
                    if (userRole == "SuperAdmin" || actions.Contains(7) || actions.Contains(64))
                    {
                        var query = context.Reports.Include(x=>x.ApplicationUsers).AsQueryable();

                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            query = query.Where(p => p.Name.Contains(globalSearch) || p.ApplicationUsers.Name.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Name.Contains(name));
                        }
                        if (!string.IsNullOrEmpty(applicationUserName))
                        {
                            query = query.Where(p => p.ApplicationUsers.Name.Contains(applicationUserName));
                        }
                        bool isDescending = sortDesc ?? false;

                        // Apply dynamic sorting
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                query = isDescending ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                                break;
                           
                            case "applicationusername":
                                query = isDescending ? query.OrderByDescending(p => p.ApplicationUsers.Name) : query.OrderBy(p => p.ApplicationUsers.Name);
                                break;
                           
                            default:
                                query = isDescending ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                break;
                        }
                        int count = query.Count();
                        query = query!.Skip(skip ?? 0).Take(take ?? 10);
                        var selectedReports = query!.Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            ApplicationUserId = x.ApplicationUsers.Id,
                            ApplicationUserName = x.ApplicationUsers.Name
                        }).ToList();
                        if (selectedReports.Any())
                        {
                            var response = new { Result = "1", Count = count, Reports = selectedReports };
                            string Message = JsonConvert.SerializeObject(response);
                            return Ok(Message);
                        }
                        else
                        {
                            var NoDataFound = new { Result = "0", Message = "No Data Found" };
                            var Message = JsonConvert.SerializeObject(NoDataFound);
                            return Ok(Message);
                        }
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        string JsonMessage = JsonConvert.SerializeObject(Message);
                        return BadRequest(JsonMessage);
                    }

                }
                else
                {
                    var response = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    string Message = JsonConvert.SerializeObject(response);
                    return BadRequest(Message);
                }

            }
            catch (Exception ex)
            {
                var Created = new { Result = "0", Message = "Something Went Wrong" };
                var Message = JsonConvert.SerializeObject(Created);
                return BadRequest(Message);
            }
        }

        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetReportDevice")]
        public async Task<IActionResult> GetReportDevice(long DeviceParamterId, string? name = null, int? skip = 0, int? take = 10)
        {
            try
            {
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // Decode JWT and extract user ID
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (userRole == null)
                {
                    var NotAuthorized = new { Result = "0", Message = "Not Authorized" };
                    var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                    return BadRequest(JsonMessage);
                }
                else if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                {
                    if (userRole == "SuperAdmin" || actions.Contains(7) || actions.Contains(8) || actions.Contains(64) || actions.Contains(65))
                    {
                        var query = context.ReportDevices.Include(x => x.Reports).Where(x=>x.ReportDeviceParameters.Any(xy=>xy.Id == DeviceParamterId)).AsQueryable();

                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Devices.Name.Contains(name));
                        }

                        query = query.OrderBy(p => p.Id);

                        int count = query.Count();
                        query = query!.Skip(skip ?? 0).Take(take ?? 10);
                        var selectedReportDevices = query!.Select(x => new
                        {
                            Id = x.Reports.Id,
                            ReportId = x.Reports.Id,
                            ReportName = x.Reports.Name,
                            ReportDeviceId = x.Id,
                            ReportDeviceName = x.Devices.Name,
                            UserName = x.Reports.ApplicationUsers.Name,
                            UserId = x.Reports.ApplicationUsers.Id
                        }).FirstOrDefault();
                        if (selectedReportDevices != null)
                        {
                            var parmaters = context.ReportDeviceParameters.Include(x => x.DeviceParameters).ThenInclude(x => x.Parameters).ThenInclude(x => x.ParameterUoms).Where(RP => RP.ReportDeviceId == selectedReportDevices.ReportDeviceId).Select(

                                y => new
                                {


                                    DeviceParameterUomsDto = y.DeviceParameters.Parameters.ParameterUoms.Select(a => new DeviceParameterUomsDto
                                    {
                                        Id = a.Id,
                                        UomId = a.ToUomId,
                                        UomName = a.Uoms.Name,
                                        UomSymbol = a.Uoms.Symbol

                                    }).OrderBy(P => P.Id).ToList()


                                }


                                ).ToList();
                            var response = new { Result = "1", Count = count, Reports = selectedReportDevices , ReportDeviceParameters = parmaters };
                            string Message = JsonConvert.SerializeObject(response);
                            return Ok(Message);
                        }
                        else
                        {
                            var NoDataFound = new { Result = "0", Message = "No Data Found" };
                            var Message = JsonConvert.SerializeObject(NoDataFound);
                            return Ok(Message);
                        }
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        string JsonMessage = JsonConvert.SerializeObject(Message);
                        return BadRequest(JsonMessage);
                    }

                }
                else
                {
                    var response = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    string Message = JsonConvert.SerializeObject(response);
                    return BadRequest(Message);
                }

            }
            catch (Exception ex)
            {
                var Created = new { Result = "0", Message = "Something Went Wrong" };
                var Message = JsonConvert.SerializeObject(Created);
                return BadRequest(Message);
            }
        }

#if REPORT_FEATURE_MODEL // written against another data model (mapping tables, operational devices, ping extraction, report extractors); left out of the build, see README
        [HttpGet("GetNewReportDeviceParameter")]
        public async Task<IActionResult> GetNewReportDeviceParameter(List<long> ReportDeviceId, long TimeFrom, long TimeTo)
        {
            try
            {
                var AllrelatedReportDevices = context.ReportDevices.Include(x=>x.Reports).Where(x => ReportDeviceId.Contains(x.Id)).ToList();
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // Decode JWT and extract user ID
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (userRole == null)
                {
                    var NotAuthorized = new { Result = "0", Message = "Not Authorized" };
                    var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                    return BadRequest(JsonMessage);
                }
                else if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                {
                    if (userRole == "SuperAdmin" || (AllrelatedReportDevices.Any() && AllrelatedReportDevices.All(d => Queries.checkApplicationUserHasRoleActionsOfSecondLayer( userId, ((PharmaCommon.Models.Features.Reports)d.Reports.FeatureEnum).ToString(), ActionFeatures.canReadReport.ToString(), context) == true)))
                    {
                        var extractedParameters = GeneratedExtractedParametersForNewReport(AllrelatedReportDevices, TimeFrom, TimeTo);
                        if (extractedParameters != null)
                        {
                            var response = new { Result = "1", Reports = extractedParameters };
                            string Message = JsonConvert.SerializeObject(response);
                            return Ok(Message);
                        }
                        else
                        {
                            var NoDataFound = new { Result = "0", Message = "No Data Found" };
                            var Message = JsonConvert.SerializeObject(NoDataFound);
                            return Ok(Message);
                        }
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        string JsonMessage = JsonConvert.SerializeObject(Message);
                        return BadRequest(JsonMessage);
                    }

                }
                else
                {
                    var response = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    string Message = JsonConvert.SerializeObject(response);
                    return BadRequest(Message);
                }

            }
            catch (Exception ex)
            {
                var Created = new { Result = "0", Message = "Something Went Wrong" , Error = ex.Message };
                var Message = JsonConvert.SerializeObject(Created);
                return BadRequest(Message);
            }
        }
        private List<NewReportDateForParameter>GeneratedExtractedParametersForNewReport(List<ReportDevice> Reports , long TimeFrom, long TimeTo)
        {

                var ParameterObj = new List<NewReportDateForParameter>();
                var extractor = new ReportParameterExtractor();

                foreach (var device in Reports)
                {
                    // Step 1: Get history document
                    var reportDoer = new ReportDataDoer();
                    var reportdata = reportDoer.GetReportData(device.Id, TimeFrom, TimeTo);


                    var extractedParameters = extractor.ExtractReportParameters(ref reportdata);

                    var reportEvaluator = new ReportParameterEvaluator();

                reportEvaluator.evaluatereportUoms(ref extractedParameters);

                var parameters = extractedParameters
                    .Where(p => p.Uoms != null && p.Uoms.Any())
                    .ToList();

                foreach (var param in parameters)
                {
                    var uoms = param.Uoms.Where(u => u.data != null && u.data.Any());
                    var deviceparameters = device.ReportDeviceParameters.Select(x => x.DeviceParameter).ToList();
                    foreach (var uom in uoms)
                    {
                        foreach (var uomData in uom.data)
                        {

                            var existingParameter = ParameterObj
                                .FirstOrDefault(p => p.DateTime == uomData.DateTime);

                            if (existingParameter == null)
                            {
                                existingParameter = new NewReportDateForParameter { DateTime = uomData.DateTime, NewReportDevicesForParameter = new List<NewReportDevicesForParameter>() };
                                ParameterObj.Add(existingParameter);
                            }

                            var existingdeviceParameter = existingParameter
                                .NewReportDevicesForParameter.FirstOrDefault(p => p.DeviceId == device.Id);


                            var existingParameterwithDeviceTime = deviceparameters
                                .FirstOrDefault(p=>p.Id == param.id);

                            var existingdeviceParameterwithDeviceTime = existingParameterwithDeviceTime.DeviceParameterUoms
                                .FirstOrDefault(p => p.Id == uom.Id);

                            double value = uom.Id != null ? uomData.Value / existingdeviceParameterwithDeviceTime.Multiply : uomData.Value;

                            var Uoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = uom.Id != null ? existingdeviceParameterwithDeviceTime.UomId : null, DeviceParameterUomName = uom.Id !=null ? existingdeviceParameterwithDeviceTime.Uoms.Name: null, DeviceParameterUomSymbol = uom.Id != null ? existingdeviceParameterwithDeviceTime.Uoms.Symbol :null, Value = value };
                           
                            if (existingdeviceParameter != null)
                            {
                                var existingUom = existingdeviceParameter.NewReportDeviceParameter
                                            .Any(x => x.NewReportDeviceParameterUoms.Any(u => u.DeviceParameterUomId == Uoms.DeviceParameterUomId && u.DeviceParameterUomSymbol == Uoms.DeviceParameterUomSymbol));

                                if (existingUom != null)
                                {
                                    var targetParam = existingdeviceParameter.NewReportDeviceParameter.FirstOrDefault(u => u.DeviceParameterId == param.id);
                                    if (targetParam == null)
                                    {
                                        var uomResult = new NewReportDeviceParameterUoms
                                        {
                                            DeviceParameterUomId = Uoms.DeviceParameterUomId,
                                            DeviceParameterUomName = Uoms.DeviceParameterUomName,
                                            DeviceParameterUomSymbol = Uoms.DeviceParameterUomSymbol,
                                            Value = Uoms.Value
                                        };

                                        // Step 2: Create and add new parameter
                                        var newParam = new NewReportDeviceParameter
                                        {
                                            DeviceParameterId = param.id,
                                            DeviceParameterName = param.Name,
                                            NewReportDeviceParameterUoms = new List<NewReportDeviceParameterUoms> { uomResult },
                                        };

                                        existingdeviceParameter.NewReportDeviceParameter.Add(newParam);

                                    }
                                    else
                                    {
                                        var uomResult = new NewReportDeviceParameterUoms
                                        {
                                            DeviceParameterUomId = Uoms.DeviceParameterUomId,
                                            DeviceParameterUomName = Uoms.DeviceParameterUomName,
                                            DeviceParameterUomSymbol = Uoms.DeviceParameterUomSymbol,
                                            Value = Uoms.Value
                                        };

                                        targetParam.NewReportDeviceParameterUoms.Add(uomResult);
                                    }


                                }
                                else
                                {

                                    // Step 2: Create and add new parameter
                                    var newParam = new NewReportDeviceParameter
                                    {
                                        DeviceParameterId = param.id,
                                        DeviceParameterName = param.Name,
                                        NewReportDeviceParameterUoms = new List<NewReportDeviceParameterUoms> { Uoms }
                                    };

                                    existingdeviceParameter.NewReportDeviceParameter.Add(newParam);
                                }
                            }
                            else
                            {
                                existingParameter.NewReportDevicesForParameter.Add(
                                 new NewReportDevicesForParameter
                                 {
                                     DeviceId = device.Id,
                                     DeviceName = device.Name,

                                     NewReportDeviceParameter = new List<NewReportDeviceParameter>
                                                                                          {
                                                                              new NewReportDeviceParameter
                                                                              {
                                                                                  DeviceParameterId = param.id,
                                                                                  DeviceParameterName= param.Name,
                                                                                  NewReportDeviceParameterUoms = new List<NewReportDeviceParameterUoms>
                                                                                                  {
                                                                                      Uoms
                                                                                  }

                                                                              }
                                                                          }
                                 });
                            }
                        }



                    }

                }
            }


                  
                    return ParameterObj;
       
            
        }

        [HttpGet("GetNewReportDeviceCustomParameter")]
        public async Task<IActionResult> GetNewReportDeviceCustomParameter(long ReportDeviceId, long TimeFrom, long TimeTo)
        {
            try
            {
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // Decode JWT and extract user ID
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (userRole == null)
                {
                    var NotAuthorized = new { Result = "0", Message = "Not Authorized" };
                    var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                    return BadRequest(JsonMessage);
                }
                else if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                {
                    if (userRole == "SuperAdmin")
                    {

                        var reportDevices = context.ReportDeviceCustomparameters.Where(x => x.ReportDeviceId == ReportDeviceId && x.IsActive).Include(x => x.DeviceCustomParameters).Include(x => x.ReportDevice).ToList();
                        var deviceParmaeterMappings = new List<ReportDeviceParameterMapping>();
                        foreach (var params1 in reportDevices)
                        {
                            var mapping = context.DeviceParameterMappings.Include(x => x.DeviceMappings).ThenInclude(x => x.Devices)
                                                       .Where(x => x.DeviceMappings.IsActive &&
                                                       x.DeviceMappings.Devices.Id == params1.ReportDevice.DeviceId &&
                                                       x.DeviceMappings.DeviceActionId == 6 &&
                                                       x.FeatureEnum == (int)CustomParameterType.DropDown).FirstOrDefault();
                            if (mapping == null)
                            {
                                continue;
                            }
                            deviceParmaeterMappings.Add(mapping);

                        }
                        var extractedParameters = await GeneratedExtractedParametersForCustomParameter(reportDevices, deviceParmaeterMappings, TimeFrom, TimeTo);
                        if (extractedParameters != null)
                        {
                            var response = new { Result = "1", Reports = extractedParameters };
                            string Message = JsonConvert.SerializeObject(response);
                            return Ok(Message);
                        }
                        else
                        {
                            var NoDataFound = new { Result = "0", Message = "No Data Found" };
                            var Message = JsonConvert.SerializeObject(NoDataFound);
                            return Ok(Message);
                        }

                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        string JsonMessage = JsonConvert.SerializeObject(Message);
                        return BadRequest(JsonMessage);
                    }

                }
                else
                {
                    var response = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    string Message = JsonConvert.SerializeObject(response);
                    return BadRequest(Message);
                }

            }
            catch (Exception ex)
            {
                var Created = new { Result = "0", Message = "Something Went Wrong" };
                var Message = JsonConvert.SerializeObject(Created);
                return BadRequest(Message);
            }
        }

        private async Task<List<NewReportDateForCustomParameter>> GeneratedExtractedParametersForCustomParameter(List<ReportDeviceCustomparameters> Reports, List<ReportDeviceParameterMapping> ReportCustomParameters, long TimeFrom, long TimeTo)
        {
            var ParameterObj = new List<NewReportDateForCustomParameter>();
            var reportDevice = await context.ReportDevices
        .Include(x => x.Reports)
        .Where(x => Reports.Select(r => r.ReportDeviceId).Contains(x.Id))
        .ToListAsync();
            foreach (var device in Reports)
            {
                // Step 1: Get history document
                var reportDoer = new ReportDataDoer();
                var reportdata = reportDoer.GetDataAsync(device.ReportDevice.DeviceId ,device.ReportDevice.Name, device.ReportDevice.UserName, device.ReportDevice.Password, device.ReportDevice.BaseUrl, device.Id, (CustomParameterType)device.DeviceCustomParameters.FeatureEnum, TimeFrom, TimeTo);
                var evaluator = new DataEvaluator();

                var reportEvaluator = new ReportParameterEvaluator();
                var extractor = new ReportParameterExtractor();
                var Datum = DataExtractor.ExtractDataFromText(reportdata.Result);
                var Params = (PharmaCommon.Models.Features.DeviceParameters)Datum.Value1;
                var eval = await evaluator.IsValidtoUpdateDevice(Params, device.DeviceCustomParameters.ParameterIndex, device.ReportDevice.DeviceId);
                if (eval.Value1 == false)
                {
                    continue;
                }
                var extractedParameters = extractor.ExtractDropdownCustomReportParameters(ref reportdata);

                reportEvaluator.evaluateReportCustomParameterUoms(ref extractedParameters, (CustomParameterType)device.DeviceCustomParameters.FeatureEnum);

                var parameters = extractedParameters
                    .Where(p => p.Uoms != null && p.Uoms.Any())
                    .ToList();

                foreach (var param in parameters)
                {
                    var uoms = param.Uoms.Where(u => u.data != null && u.data.Any());
                    var ChannelParameters = ReportCustomParameters.SelectMany(y => y.DeviceCustomParameters
                                                    .SelectMany(z => z.ReportDeviceCustomparameters
                                                        .Where(x => x.ReportDevice.DeviceId == device.ReportDevice.DeviceId && device.Id == x.Id)

                                                        ))
                                                        .ToList();
                    if (ChannelParameters == null || !ChannelParameters.Any()) continue;
                    foreach (var uom in uoms)
                    {

                        foreach (var uomData in uom.data)
                        {

                            var existingParameter = ParameterObj
                                .FirstOrDefault(p => p.DateTime == uomData.DateTime);

                            if (existingParameter == null)
                            {
                                existingParameter = new NewReportDateForCustomParameter { DateTime = uomData.DateTime, NewReportDevicesForCustomParameter = new List<NewReportDevicesForCustomParameter>() };
                                ParameterObj.Add(existingParameter);
                            }

                            var existingdeviceParameter = existingParameter
                                .NewReportDevicesForCustomParameter.FirstOrDefault(p => p.DeviceId == device.ReportDevice.DeviceId);


                            var existingParameterwithDeviceTime = ChannelParameters
                                .FirstOrDefault(p => p.DeviceCustomParameterId == param.id);

                            var existingdeviceParameterwithDeviceTime = existingParameterwithDeviceTime.Uoms
                                .FirstOrDefault(p => p.Id == uom.Id);

                            double value = uom.Id != null ? uomData.Value / existingdeviceParameterwithDeviceTime.Multiply : uomData.Value;

                            var Uoms = new NewReportDeviceCustomParameterUom { DeviceCustomParameterUomId = uom.Id != null ? existingdeviceParameterwithDeviceTime.UomId : null, DeviceCustomParameterUomName = uom.Id != null ? existingdeviceParameterwithDeviceTime.Uoms.Name : null, DeviceCustomParameterUomSymbol = uom.Id != null ? existingdeviceParameterwithDeviceTime.Uoms.Symbol : null, Value = value };

                            if (existingdeviceParameter != null)
                            {
                                // Step 2: Create and add new parameter
                                var newParam = new NewReportDeviceCustomParameter
                                {
                                    DeviceCustomParameterId = param.id,
                                    DeviceCustomParameterName = param.Name,
                                    NewReportDeviceCustomParameterUom = Uoms
                                };

                                existingdeviceParameter.NewReportDeviceCustomParameter.Add(newParam);

                            }
                            else
                            {
                                existingParameter.NewReportDevicesForCustomParameter.Add(
                                 new NewReportDevicesForCustomParameter
                                 {
                                     DeviceId = device.ReportDevice.DeviceId,
                                     DeviceName = device.ReportDevice.Name,

                                     NewReportDeviceCustomParameter = new List<NewReportDeviceCustomParameter>
                                                                                          {
                                                                              new NewReportDeviceCustomParameter
                                                                              {
                                                                                  DeviceCustomParameterId = param.id,
                                                                                  DeviceCustomParameterName= param.Name,
                                                                                  NewReportDeviceCustomParameterUom = Uoms


                                                                              }
                                                                          }
                                 });
                            }
                        }



                    }
                }

            }
            var finalObj = new List<NewReportDateForCustomParameter>();
            foreach (var para in ParameterObj)
            {
                var devices = new List<NewReportDevicesForCustomParameter>();
                foreach (var device in para.NewReportDevicesForCustomParameter)
                {

                    var params1 = new List<NewReportDeviceCustomParameter>();
                    foreach (var param in device.NewReportDeviceCustomParameter)
                    {
                        var ParamObj = new NewReportDeviceCustomParameter
                        {

                            DeviceCustomParameterName = param.DeviceCustomParameterName,
                            NewReportDeviceCustomParameterUom = param.NewReportDeviceCustomParameterUom,
                            DeviceCustomParameterId = param.DeviceCustomParameterId
                        };

                        params1.Add(ParamObj);
                    }
                    var obj = new NewReportDevicesForCustomParameter
                    {
                        DeviceId = device.DeviceId,
                        DeviceName = device.DeviceName,
                        NewReportDeviceCustomParameter = params1

                    };
                    devices.Add(obj);
                }
                var paraObj = new NewReportDateForCustomParameter
                {
                    DateTime = para.DateTime,
                    NewReportDevicesForCustomParameter = devices
                };
                finalObj.Add(paraObj);
            }





            return finalObj;
        }

        [HttpGet("GetLiveDataForParameter")]
        public async Task<IActionResult> GetLiveDataForParameter(List<long> ReportDeviceId)
        {
            try
            {
                var reportDevices = context.ReportDevices.Include(x => x.Reports).Where(x => ReportDeviceId.Contains(x.Id)).ToList();
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // Decode JWT and extract user ID
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                bool DeviceStatus = true;

                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                bool AdminConfigureStatus = false;
                if (userRole != "SuperAdmin")
                {
                    AdminConfigureStatus = true;
                    if (reportDevices == null)
                    {
                        var NotAuthorized = new { Result = "1", Message = "Device Can't Be Found" };
                        var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                        return BadRequest(JsonMessage);
                    }
                }
                var operationalDevices = context.Devices.Include(x=>x.DeviceMappings).ThenInclude(x=>x.DeviceParameterMappings).Where(x => reportDevices.Select(x => x.DeviceId).Contains(x.Id) && x.IsOperational == true && (x.ApplicationUserId == userId || x.DeviceMappings.Any(m => m.AssignedTo == userId))).ToList();
                if(operationalDevices.Count == 0)
                {
                    var NotAuthorized = new { Result = "1", Message = "No Devices Are Operational" };
                    var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                    return BadRequest(JsonMessage);
                }
              
                {
                    var validDeviceIds = operationalDevices.Select(d => d.Id);
                    reportDevices = reportDevices.Where(rd => validDeviceIds.Contains(rd.DeviceId)).ToList();
                }
                var parameters = new LiveDataForParameter
                {

                    LiveDevicesForParameter = new List<LiveDevicesForParameter>(),

                };
                foreach (var report in reportDevices)
                {
                    
                    var device = operationalDevices.Where(x => x.Id == report.DeviceId).FirstOrDefault();
                   
                    if (device != null)
                    {



                        if (userRole == "SuperAdmin" || Queries.checkApplicationUserHasRoleActionsOfSecondLayer(userId, ((PharmaCommon.Models.Features.Reports)report.Reports.FeatureEnum).ToString(),  ActionFeatures.canReadReport.ToString(), context) == true)
                        {
                            int extractLength = 0;
                            string rawData = "";
                            extractLength = PingExtraction.Length(device.Id, out rawData);
                            if (extractLength == 0)
                            {
                                DeviceStatus = false;
                            }
                            var mappings = device.DeviceMappings.Where(P => P.IsActive == true).ToList();
                            foreach (var mapping in mappings)
                            {
                                var para = mapping.DeviceParameterMappings.Where(x => x.IsActive == true).ToList();
                                foreach (var parameter in para)
                                {
                                    var deviceparamobj = new LiveDataForParameter();
                                    deviceparamobj.LiveDevicesForParameter = new List<LiveDevicesForParameter>();
                                    deviceparamobj.LiveDevicesForParameter.Add(new LiveDevicesForParameter { DeviceId = device.Id, LiveDeviceParameters = new List<LiveDeviceParameters> { } });
                                    var paramsById = context.ReportDeviceParameters
                                    .Where(x => x.DeviceParameterId == parameter.Id && x.ReportDeviceId == report.Id)
                                    .Include(x => x.DeviceParameter).ThenInclude(x => x.DeviceParameterUoms)
                                    .ToList();
                                    foreach (var param in paramsById)
                                    {

                                        var paramMappings = param.DeviceParameter.DeviceParameterUoms.Where(y => y.IsActive == true).ToList();
                                        foreach (var paramMapping in paramMappings)
                                        {
                                            deviceparamobj.LiveDevicesForParameter[0].LiveDeviceParameters.Add(new LiveDeviceParameters { DeviceParameterId = param.Id, LiveDeviceParameterUoms = new List<LiveDeviceParameterUoms> { new LiveDeviceParameterUoms { DeviceParameterUomId = paramMapping.Id } } });
                                        }

                                        parameters.LiveDevicesForParameter.Add(deviceparamobj.LiveDevicesForParameter[0]);
                                    }
                                }
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }

                }
                if (parameters != null)
                {
                    List<long> removeIds = new List<long>();
                    foreach (var device in parameters.LiveDevicesForParameter)
                    {
                        if (device.LiveDeviceParameters.Count == 0)
                        {
                            removeIds.Add(device.DeviceId.Value);
                        }
                    }
                    var response = new { Result = "1", LiveDevice = parameters , RemovedIds = removeIds, DeviceStatus = DeviceStatus };
                    string Message = JsonConvert.SerializeObject(response);
                    return Ok(Message);
                }
                else
                {
                    var NoDataFound = new { Result = "0", Message = "No Data Found" };
                    var Message = JsonConvert.SerializeObject(NoDataFound);
                    return Ok(Message);
                }


            }
            catch (Exception ex)
            {
                var Created = new { Result = "0", Message = "Something Went Wrong",Error = ex.Message };
                var Message = JsonConvert.SerializeObject(Created);
                return BadRequest(Message);
            }
        }
        [HttpGet("GetLiveDataForCustomParameter")]
        public async Task<IActionResult> GetLiveDataForCustomParameter(List<long> ReportDeviceId, string? deviceAlertingStatus)
        {
            try
            {
                var reportDevices = context.ReportDevices.Include(x => x.Reports).Where(x => ReportDeviceId.Contains(x.Id)).ToList();

                bool DeviceStatus = true;
                
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // Decode JWT and extract user ID
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                var actions = UserCustomRoleIdsGetService.GetActionIds(userId);

                {
                    var accessibleDeviceIds = context.Devices.Where(x => reportDevices.Select(r => r.DeviceId).Contains(x.Id) && (x.ApplicationUserId == userId || x.DeviceMappings.Any(m => m.AssignedTo == userId))).Select(x => x.Id).ToList();
                    bool isUpdated = false;
                    foreach(var report in reportDevices.Where(rd => accessibleDeviceIds.Contains(rd.DeviceId)))
                    {
                        if (userRole != "SuperAdmin" && Queries.checkApplicationUserHasRoleActionsOfSecondLayer(userId, ((PharmaCommon.Models.Features.Reports)report.Reports.FeatureEnum).ToString(), ActionFeatures.canReadReport.ToString(), context) != true)
                        {
                            continue;
                        }
                        report.DeviceAlertingStatus = deviceAlertingStatus;
                        context.ReportDevices.Update(report);
                        isUpdated = true;
                    }
                    if(isUpdated)
                    {
                        context.SaveChanges();
                    }
                }
                bool AdminConfigureStatus = false;
                if (userRole != "SuperAdmin")
                {
                    AdminConfigureStatus = true;
                    if (reportDevices == null)
                    {
                        var NotAuthorized = new { Result = "1", Message = "Report Can't Be Found" };
                        var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                        return BadRequest(JsonMessage);
                    }
                }
                var operationalDevices = context.Devices.Include(x => x.DeviceMappings).ThenInclude(x => x.DeviceParameterMappings).Where(x => reportDevices.Select(x => x.DeviceId).Contains(x.Id) && x.IsOperational == true && (x.ApplicationUserId == userId || x.DeviceMappings.Any(m => m.AssignedTo == userId))).ToList();
                if (operationalDevices.Count == 0)
                {
                    var NotAuthorized = new { Result = "1", Message = "No Devices Are Operational" };
                    var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                    return BadRequest(JsonMessage);
                }

                {
                    var validDeviceIds = operationalDevices.Select(d => d.Id);
                    reportDevices = reportDevices.Where(rd => validDeviceIds.Contains(rd.DeviceId)).ToList();
                }
                var parameters = new LiveDataForCustomParameter
                {

                    LiveDevicesForCustomParameter = new List<LiveDevicesForCustomParameter>(),

                };
                foreach (var report in reportDevices)
                {
                    var devicePort = context.DevicePorts.Where(x => x.DeviceId == report.DeviceId && x.IsActive == true).ToList();
                    var device = operationalDevices.Where(x => x.Id == report.DeviceId).FirstOrDefault();
                    if (device != null)
                    {



                        if (userRole == "SuperAdmin" || Queries.checkApplicationUserHasRoleActionsOfSecondLayer(userId, ((PharmaCommon.Models.Features.Reports)report.Reports.FeatureEnum).ToString(), ActionFeatures.canReadReport.ToString(), context) == true)
                        {
                            int extractLength = 0;
                            string rawData = "";
                            extractLength = PingExtraction.Length(device.Id, out rawData);
                            if (extractLength == 0)
                            {
                                DeviceStatus = false;
                            }
                            if (devicePort == null)
                            {
                                var NotAuthorized = new { Result = "1", Message = "Device Ports Are Not Configured" };
                                var JsonMessage = JsonConvert.SerializeObject(NotAuthorized);
                                return BadRequest(JsonMessage);
                            }
                            foreach (var port in devicePort)
                            {
                                var mappings = device.DeviceMappings.Where(P => P.IsActive == true && P.DeviceActionId == port.DevicePortFeatureId).ToList();
                                foreach (var mapping in mappings)
                                {
                                    var para = mapping.DeviceParameterMappings.Where(x => x.IsActive == true).FirstOrDefault();

                                    if (para == null)
                                    {
                                        continue;

                                    }
                                    var deviceparamobj = new LiveDataForCustomParameter();
                                    deviceparamobj.LiveDevicesForCustomParameter = new List<LiveDevicesForCustomParameter>();
                                    deviceparamobj.LiveDevicesForCustomParameter.Add(new LiveDevicesForCustomParameter { DeviceId = device.Id, LiveDeviceCustomParameters = new List<LiveDeviceCustomParameters> { } });
                                    var paramsById = context.ReportDeviceCustomparameters
                                    .Where(x => x.DeviceCustomParameters.DeviceParameterMappingId == para.Id && x.ReportDeviceId == report.Id).FirstOrDefault();

                                    if (paramsById != null)
                                    {
                                        deviceparamobj.LiveDevicesForCustomParameter[0].LiveDeviceCustomParameters.Add(new LiveDeviceCustomParameters { DeviceCustomParameterId = paramsById.Id });
                                    }

                                    parameters.LiveDevicesForCustomParameter.Add(deviceparamobj.LiveDevicesForCustomParameter[0]);

                                }

                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                }

                if (parameters != null)
                {
                    

                    var response = new { Result = "1", LiveDevice = parameters, DeviceStatus = DeviceStatus };
                    string Message = JsonConvert.SerializeObject(response);
                    return Ok(Message);
                }
                else
                {
                    var NoDataFound = new { Result = "0", Message = "No Data Found" };
                    var Message = JsonConvert.SerializeObject(NoDataFound);
                    return Ok(Message);
                }


            }
            catch (Exception ex)
            {
                var Created = new { Result = "0", Message = "Something Went Wrong", Error = ex.Message };
                var Message = JsonConvert.SerializeObject(Created);
                return BadRequest(Message);
            }
        }
#endif
    }
}
