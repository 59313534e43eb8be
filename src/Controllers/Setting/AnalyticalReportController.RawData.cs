/*
 * Returns a page of raw sensor readings from a MongoDB collection for a time window and a set of
 * device parameters, converting each value into the unit the caller asks for. The handler takes
 * the user id from the bearer token's "sub" claim, looks up that user's role and action ids, and
 * lets only three roles proceed, with a further action check for all but SuperAdmin. Readings are
 * filtered by UTC time and parameter id, counted, paged, and then enriched one by one from the
 * relational context (device, parameter, source unit, target unit, conversion). Every outcome is a
 * pre-serialized JSON string, with status "1" on success and status "0" plus a message otherwise.
 */
#nullable disable
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IdentityModel.Tokens.Jwt;
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;
using System.Data;
using Newtonsoft.Json;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// StartDateTime and EndDateTime are Unix epoch milliseconds; skip and take page the
        /// filtered readings.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost("GetRawData")]
        public async Task<IActionResult> GetRawData(long? StartDateTime, long? EndDateTime, LiveRawData LiveRawData, int? skip, int? take)
        {
            // Any exception in the body, including one from reading the token or evaluating a
            // conversion expression, ends in the generic "Something Went Wrong" response.
            try
            {
                string authHeader = string.Empty;
                string authHeaderValue = Request.Headers["Authorization"].ToString();
                // Without the "Bearer " prefix authHeader stays empty, and ReadJwtToken then
                // throws, which lands in the catch.
                if (!string.IsNullOrEmpty(authHeaderValue) && authHeaderValue.StartsWith("Bearer "))
                {
                    authHeader = authHeaderValue.Substring("Bearer ".Length).Trim();
                }
                var jwttoken = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token and does not check its signature.
                var readtoken = jwttoken.ReadJwtToken(authHeader);
                string UserId = readtoken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                string UserRoleName = UserCustomRoleIdsGetService.GetRole(UserId);
                var UserActions = UserCustomRoleIdsGetService.GetActionIds(UserId);

                // A null role means the user id resolved to no role, so the request is refused
                // before any data is read.
                if (UserRoleName == null)
                {
                    var msg0 = new { status = "0", message = "Not Authorized" };
                    var serialised0 = JsonConvert.SerializeObject(msg0);
                    return BadRequest(serialised0);
                }
                else
                {
                    // Role names are compared exactly, so any other name or casing falls through
                    // to the "Right To Access" refusal.
                    if (UserRoleName == "SuperAdmin" || UserRoleName == "Monitoring System" || UserRoleName == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin skips the action check; the other two roles need action id
                        // 11.
                        if (UserRoleName == "SuperAdmin" || UserActions.Contains(11))
                        {
                            if (StartDateTime.HasValue)
                            {
                                if (EndDateTime.HasValue)
                                {
                                    // Both bounds become UTC DateTime values, so the range filter
                                    // compares against UTC timestamps, inclusive at both ends.
                                    DateTime StartTime = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).UtcDateTime;
                                    DateTime EndTime = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).UtcDateTime;
                                    // If the request has no parameter list this array is null
                                    // rather than empty.
                                    var ReportDeviceParameterIds = LiveRawData.AnalyticalReportLiveDeviceParameters?.Select(x => x.DeviceParameterId).ToArray();

                                    var data = MqttReceiveCollection.AsQueryable();
                                    // Each Count() runs as its own query against the collection.
                                    int TotalCountAll = data.Count();
                                    data = data.Where(x => x.DateTime >= StartTime && x.DateTime <= EndTime);

                                    int TotalCountBeforePagging = data.Count();
                                    data = data.Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId));

                                    // TotalCount is taken after both filters but before paging,
                                    // and is the count sent back for the client's pager.
                                    int TotalCount = data.Count();
                                    // skip defaults to 0 and take to 10, so skip=20 with no take
                                    // returns filtered readings 21 to 30.
                                    data = data.Skip(skip.GetValueOrDefault()).Take(take.GetValueOrDefault(10));

                                    // Only the current page is loaded; every step below runs once
                                    // per reading.
                                    var records = data.ToList();

                                    var List = new List<RawData>();
                                    
                                    foreach (var MqttReceive in records)
                                    {
                                        // Each reading costs several relational queries: device,
                                        // parameter, source unit, target unit and conversion row.
                                        var Device = context.DeviceParameters.Where(x => x.Id == MqttReceive.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                        var DeviceParameter = context.DeviceParameters.Where(x => x.Id == MqttReceive.DeviceParameterId).FirstOrDefault();
                                        // The target unit comes from the request entry for this
                                        // parameter; if several entries share the id, the first
                                        // wins.
                                        var ToUomId = LiveRawData.AnalyticalReportLiveDeviceParameters.Where(x => x.DeviceParameterId == MqttReceive.DeviceParameterId).Select(x => x.DeviceParameterUomId).FirstOrDefault();

                                        var TotalUom = context.DeviceParameters.Where(x => x.Id == MqttReceive.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                        Uom FromUom = TotalUom;

                                        // With no target unit requested, ToUom stays a new empty
                                        // Uom, so the output carries its default Id, Name and
                                        // Symbol.
                                        Uom ToUom = new Uom();
                                        if (ToUomId != null)
                                        {
                                            // If no unit has this id, ToUom becomes null and the
                                            // conversion step is skipped.
                                            ToUom = context.Uoms.Where(x => x.Id == ToUomId).FirstOrDefault();
                                        }

                                        double value = Convert.ToDouble(MqttReceive.Value);
                                        // Rounding to two places happens before conversion and is
                                        // not repeated after it, e.g. 12.3456 becomes 12.35 and a
                                        // rate of 1000 then gives 12350.
                                        double? Convertedvalue = Math.Round(Convert.ToDouble(MqttReceive.Value), 2);

                                        // Conversion runs only when both units are known and their
                                        // ids differ.
                                        if (FromUom != null && ToUom != null && FromUom?.Id != ToUom?.Id)
                                        {
                                            var conversionInfo = context.UomConversions
                                                                 .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                 .Select(x => new
                                                                 {
                                                                     ConversionRate = x.ConversionRate,
                                                                     ConversionExpression = x.Expression
                                                                 })
                                                                 .FirstOrDefault();
                                            double? ConversionRate = conversionInfo?.ConversionRate;
                                            string ConversionExpression = conversionInfo?.ConversionExpression;

                                            // A rate alone multiplies the value; an expression
                                            // alone is evaluated; when both or neither are set the
                                            // value is left unchanged.
                                            if (ConversionRate != null && ConversionExpression == null)
                                            {
                                                Convertedvalue = Convertedvalue * ConversionRate;
                                            }
                                            else if (ConversionRate == null && ConversionExpression != null)
                                            {
                                                // The "@Value" placeholder is filled with the
                                                // invariant-culture text so the decimal separator is
                                                // always a point, e.g. "@Value * 1.8 + 32" with 20
                                                // becomes "20 * 1.8 + 32".
                                                string Expression = ConversionExpression.Replace("@Value", Convertedvalue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                                DataTable dt = new DataTable();
                                                // DataTable.Compute evaluates the text as a
                                                // DataColumn expression, so "20 * 1.8 + 32" yields
                                                // 68.
                                                Convertedvalue = Convert.ToDouble(dt.Compute(Expression, string.Empty));
                                            }
                                        }

                                        // The reading's DateTime is turned into Unix milliseconds
                                        // to match the input format, and Value is written with the
                                        // server's current culture by ToString.
                                        var item = new RawData
                                        {
                                            DateTime = MqttReceive.DateTime == null ? null : ((DateTimeOffset)MqttReceive.DateTime).ToUnixTimeMilliseconds(),
                                            DeviceId = Device.Id,
                                            DeviceName = Device.Name,
                                            DeviceParameterId = DeviceParameter.Id,
                                            DeviceParameterName = DeviceParameter.Name,
                                            DeviceParameterUomId = ToUom.Id,
                                            DeviceParameterUomName = ToUom.Name,
                                            DeviceParameterUomSymbol = ToUom.Symbol,
                                            Value = Convertedvalue.ToString(),
                                        };
                                        List.Add(item);
                                    }

                                    var msg = new { status = "1", TotalCount = TotalCount, records = List };
                                    var serialised = JsonConvert.SerializeObject(msg);

                                    // The body is a JSON string that was already serialized, not
                                    // an object for the framework to serialize.
                                    return Ok(serialised);
                                }
                                else
                                {
                                    // The start time is checked before the end time, so a request
                                    // missing both reports only the start.
                                    var msg0 = new { status = "0", message = "End Date Time Is Required" };
                                    var serialised0 = JsonConvert.SerializeObject(msg0);
                                    return BadRequest(serialised0);
                                }
                            }
                            else
                            {
                                var msg0 = new { status = "0", message = "Start Date Time Is Required" };
                                var serialised0 = JsonConvert.SerializeObject(msg0);
                                return BadRequest(serialised0);
                            }
                        }
                        else
                        {
                            // Reached by the two non-SuperAdmin roles when action 11 is absent.
                            var msg0 = new { status = "0", message = "You Don't Have Permission" };
                            var serialised0 = JsonConvert.SerializeObject(msg0);
                            return BadRequest(serialised0);
                        }
                    }
                    else
                    {
                        // Reached by every role outside the three allowed names.
                        var msg0 = new { status = "0", message = "You Don't Have The Right To Access" };
                        var serialised0 = JsonConvert.SerializeObject(msg0);
                        return BadRequest(serialised0);
                    }
                }

            }
            catch (Exception)
            {
                var msg0 = new { status = "0", message = "Something Went Wrong" };
                var serialised0 = JsonConvert.SerializeObject(msg0);
                return BadRequest(serialised0);
            }
        }
    }
}
