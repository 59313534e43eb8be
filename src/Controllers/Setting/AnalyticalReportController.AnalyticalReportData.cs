/*
 * Serves paged raw sensor readings for one analytical report. It reads the caller's id from the
 * bearer token, checks their role and action permissions, and validates the report id and time
 * window. It then pages through MQTT readings in MongoDB that belong to the report's device
 * parameters. Each reading is enriched with device and parameter details from the relational
 * context and converted from the parameter's own unit to the unit set on the report. Success
 * returns the total count and the page as a JSON string; all other paths, including exceptions,
 * return BadRequest with status "0".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers.Setting;

public partial class AnalyticalReportController : ControllerBase
{
    /// <summary>
    /// Retrieves analytical report data based on specified parameters.
    /// </summary>
    /// <param name="AnalyticalReportId">The ID of the analytical report.</param>
    /// <param name="StartDateTime">The start date and time (optional).</param>
    /// <param name="EndDateTime">The end date and time (optional).</param>
    /// <returns>The analytical report data.</returns>
    [Authorize(Policy = "ApiUser")]
    [HttpGet("GetAnalyticalReportData")]
    public async Task<IActionResult> GetAnalyticalReportDataAsync(long AnalyticalReportId, long? StartDateTime, long? EndDateTime, string? GroupBy, int? skip, int? take)
    {
        try
        {
            // The token stays empty unless the header carries the "Bearer " scheme; the prefix is
            // cut off and the remainder trimmed before it is parsed.
            var token = string.Empty;
            var authHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
            {
                token = authHeader.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtToken = tokenHandler.ReadJwtToken(token);

            // The user id comes from the "sub" claim and is null when that claim is absent; both
            // permission lookups below receive it as-is.
            var Id = jwtToken.Claims.FirstOrDefault(x => x.Type == "sub")?.Value;

            // A null role means the user has no known role and is rejected first; the action ids
            // only matter for the non-SuperAdmin role.
            var role = UserCustomRoleIdsGetService.GetRole(Id);
            var actionIds = UserCustomRoleIdsGetService.GetActionIds(Id);

            if (role == null)
            {
                var response = new
                {
                    status = "0",
                    message = "Not Authorized"
                };
                var responseStr = JsonConvert.SerializeObject(response);
                return BadRequest(responseStr);
            }
            else if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
            {
                // SuperAdmin skips the action check, while "Digital Monitoring And Analytics"
                // users need action id 12 in their list.
                if (role == "SuperAdmin" || actionIds.Contains(12))
                {
                    // The inner checks run in order, so only the first missing input is reported,
                    // e.g. a zero report id wins over a missing start time.
                    if (AnalyticalReportId <= 0 || StartDateTime is null || EndDateTime is null)
                    {
                        if(AnalyticalReportId <= 0)
                        {
                            var response = new
                            {
                                status = "0",
                                message = "Analytical Report Id Is Required"
                            };
                            var responseStr = JsonConvert.SerializeObject(response);
                            return BadRequest(responseStr);
                        }
                        if (StartDateTime is null)
                        {
                            var response = new
                            {
                                status = "0",
                                message = "Start Date Time Is Required"
                            };
                            var responseStr = JsonConvert.SerializeObject(response);
                            return BadRequest(responseStr);
                        }
                        if (EndDateTime is null)
                        {
                            var response = new
                            {
                                status = "0",
                                message = "End Date Time Is Required"
                            };
                            var responseStr = JsonConvert.SerializeObject(response);
                            return BadRequest(responseStr);
                        }
                        else
                        {
                            var response = new
                            {
                                status = "0",
                                message = "Invalid Credential"
                            };
                            var responseStr = JsonConvert.SerializeObject(response);
                            return BadRequest(responseStr);
                        }
                    }
                    else
                    {
                        // Both bounds are Unix epoch milliseconds turned into UTC DateTime values,
                        // so 1000 becomes one second after the epoch; the Mongo filter below
                        // includes both ends.
                        DateTime StartTime = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).UtcDateTime;
                        DateTime EndTime = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).UtcDateTime;
                        // This only confirms the report exists; an unknown id returns "Invalid
                        // Credential" rather than an empty page.
                        var report = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId).FirstOrDefault();
                        if (report == null)
                        {
                            var response = new
                            {
                                status = "0",
                                message = "Invalid Credential"
                            };
                            var responseStr = JsonConvert.SerializeObject(response);
                            return BadRequest(responseStr);
                        }
                        else
                        {
                            // Flattens report to devices to parameters and collects their
                            // parameter ids; these ids restrict which readings are fetched.
                            long[] ReportDeviceParameterIds = context
                                .AnalyticalReports
                                .Where(x => x.Id == AnalyticalReportId)
                                .SelectMany(report => report.AnalyticalReportDevices)
                                .SelectMany(device => device.AnalyticalReportDeviceParameters)
                                .Select(x => x.DeviceParameters.Id)
                                .Where(x => x != null)
                                .ToArray();

                            // Fetch MqttReceives based on the device parameter IDs and date range
                            var MqttReceives = MqttReceiveCollection
                                .AsQueryable()
                                .Where(x => x.DateTime >= StartTime && x.DateTime <= EndTime)
                                .Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId));

                            // The count is taken before paging, so it is the total number of
                            // matching readings in the window, not the size of the returned page.
                            var count = MqttReceives.Count();

                            // Skip defaults to 0 and take to 10, so skip=20 with no take returns
                            // matches 21 to 30.
                            MqttReceives = MqttReceives.Skip(skip.GetValueOrDefault()).Take(take ?? 10);

                            var list = MqttReceives.ToList();

                            var rawDataList = new List<RawData>();
                            // Each reading on the page issues several separate relational queries
                            // to find its device, parameter and units.
                            foreach ( var MqttReceive in list )
                            {
                                // If the reading's parameter id has no row, Device and
                                // DeviceParameter are null and the later member accesses throw,
                                // ending in the catch block.
                                var Device = context.DeviceParameters.Where(x => x.Id == MqttReceive.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();

                                var DeviceParameter = context.DeviceParameters.Where(x => x.Id == MqttReceive.DeviceParameterId).FirstOrDefault();

                                // FromUom is the unit the parameter reports in; it may be null.
                                var FromUom = context.DeviceParameters
                                    .Where(x => x.Id == MqttReceive.DeviceParameterId)
                                    .Select(x => x.Uoms)
                                    .FirstOrDefault();

                                // ToUom is the unit chosen for this parameter under this device in
                                // the report; when none is set it falls back to FromUom, so no
                                // conversion happens.
                                var ToUom = context.AnalyticalReports
                                    .Where(x => x.Id == AnalyticalReportId)
                                    .SelectMany(x => x.AnalyticalReportDevices)
                                    .Where(x => x.DeviceId == Device.Id)
                                    .SelectMany(x => x.AnalyticalReportDeviceParameters)
                                    .Where(x => x.DeviceParameters.Id == MqttReceive.DeviceParameterId)
                                    .Include(x => x.Uoms)
                                    .Select(x => x.Uoms)
                                    .FirstOrDefault() ?? FromUom;

                                // Value only holds the result of the expression path; the final
                                // figure is carried in CurrentValue.
                                double Value = 0;
                                var Val = Convert.ToDouble(MqttReceive.Value);
                                // The raw reading is rounded to two decimals before any
                                // conversion, e.g. 3.14159 becomes 3.14, and the converted result
                                // is not rounded again.
                                double? CurrentValue = Math.Round(Convert.ToDouble(MqttReceive.Value),2);
                                // Conversion runs only when both units are known and differ.
                                if (FromUom != null && ToUom != null && FromUom?.Id != ToUom?.Id)
                                {
                                    // Rate and expression are read from the same from/to unit pair
                                    // in two separate queries; a missing pair yields null for
                                    // both.
                                    var uomConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                    var uomConversionExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                    // Exactly one of rate or expression must be set for a
                                    // conversion; when both or neither are set, CurrentValue stays
                                    // as the rounded raw reading.
                                    if (uomConversionRate != null && uomConversionExpression == null)
                                    {
                                        // Rate conversion is a plain multiply, e.g. 3.14 with a
                                        // rate of 1000 gives 3140.
                                        CurrentValue *= uomConversionRate;
                                    }
                                    else if(uomConversionRate == null && uomConversionExpression != null) 
                                    {
                                        // The expression path substitutes the value using
                                        // invariant culture so the decimal point stays a dot, e.g.
                                        // "@Value * 9 / 5 + 32" with 10 becomes "10 * 9 / 5 + 32",
                                        // which DataTable.Compute evaluates to 50.
                                        var expression = uomConversionExpression.Replace("@Value", CurrentValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        var table = new DataTable();
                                        Value = Convert.ToDouble(table.Compute(expression, string.Empty));
                                        CurrentValue = Value;
                                    }
                                    
                                }

                                // The timestamp is converted back to epoch milliseconds, and the
                                // unit fields describe ToUom, the unit the report asked for.
                                var rawData = new RawData
                                {
                                    DateTime = MqttReceive.DateTime == null ? null : new DateTimeOffset(MqttReceive.DateTime.Value).ToUnixTimeMilliseconds(),
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    DeviceParameterId = DeviceParameter.Id,
                                    DeviceParameterName = DeviceParameter.Name,
                                    DeviceParameterUomId = ToUom?.Id,
                                    DeviceParameterUomName = ToUom?.Name,
                                    DeviceParameterUomSymbol = ToUom?.Symbol,
                                    Value = CurrentValue.ToString()
                                };

                                rawDataList.Add(rawData);
                            }

                            // Status "1" marks success; count is the pre-paging total and data is
                            // the current page only.
                            var response = new
                            {
                                status = "1",
                                count = count,
                                data = rawDataList
                            };
                            // Every response here, success or failure, is serialized to a string
                            // first, so the body holds JSON text rather than an object the
                            // framework formats.
                            var responseStr = JsonConvert.SerializeObject(response);
                            return Ok(responseStr);
                        }
                    }
                }
                else
                {
                    // The role is one of the two allowed ones but lacks the required action id.
                    var response = new
                    {
                        status = "0",
                        message = "You Don't Have Permission"
                    };
                    var responseStr = JsonConvert.SerializeObject(response);
                    return BadRequest(responseStr);
                }
            }
            else
            {
                // Any role other than the two named above is refused here.
                var response = new
                {
                    status = "0",
                    message = "You Don't Have The Right To Access"
                };
                var responseStr = JsonConvert.SerializeObject(response);
                return BadRequest(responseStr);
            }
        }
        catch (System.Exception)
        {
            // Any exception, from token parsing, database access or value conversion, is reduced
            // to this generic message and its details are discarded.
            var response = new
            {
                status = "0",
                message = "Something Went Wrong"
            };
            var responseStr = JsonConvert.SerializeObject(response);
            return BadRequest(responseStr);
        }
    }
}
