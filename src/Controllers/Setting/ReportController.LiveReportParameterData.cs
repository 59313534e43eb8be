/*
 * Serves a POST endpoint that returns averaged readings for the devices and parameters named in
 * the request body, over a paged series of hourly, daily, monthly or yearly time slots. The
 * caller's id is read from the bearer token's "sub" claim, and its role and action ids decide
 * whether the request goes on; then the query string is validated. A GetTimePage overload produces
 * the slot labels for the requested page together with the total slot count. Each label is parsed
 * back into year, month, day and hour keys, which select one document from the matching MongoDB
 * collection, while the EF context supplies names, units and unit conversions. Every refusal or
 * exception ends in a BadRequest carrying a hand-serialized JSON string with status "0"; success
 * returns status "1", the total count and the nested results.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PharmaCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System.ComponentModel.Design;
using PharmaCommon.Models.Setting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        #region GetLiveData
        /// <summary>
        /// StartDateTime and EndDateTime are Unix milliseconds. GroupBy must be exactly "Hourly",
        /// "Daily", "Monthly" or "Yearly", compared case-sensitively. skip and take page over time
        /// slots, not over devices or parameters. The body lists devices, each with parameters,
        /// each with optional target units.
        /// </summary>
        [HttpPost("GetLiveReportParameterData")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetLiveReportParameterData([FromBody] LiveDataForParameter LiveDataForParameter, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Everything below runs inside this try, so database errors, parse failures and rows
            // that are not found all end in the catch's generic "Something Went Wrong" response.
            try
            {
                // token stays empty unless the header starts with "Bearer " in exactly that case;
                // any other scheme leaves it empty.
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(authHeader))
                {
                    if (authHeader.StartsWith("Bearer "))
                    {
                        token = authHeader.Substring("Bearer ".Length).Trim();
                    }
                }
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token so that its claims can be read. An empty or
                // malformed token makes it throw, and the request then ends in the catch.
                var jsonToken = handler.ReadJwtToken(token);

                // The user id comes from the "sub" claim and is null when that claim is absent.
                var userId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role and the action ids are both looked up by the same user id. The action
                // ids are consulted only for the non-SuperAdmin role below.
                var UserRole = UserCustomRoleIdsGetService.GetRole(userId);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                // A null role is rejected before any other check, including parameter validation.
                if (UserRole == null)
                {
                    var dObj1 = new
                    {
                        status = "0",
                        message = "Not Authorized",
                    };

                    var jSonString1 = JsonConvert.SerializeObject(dObj1);
                    return BadRequest(jSonString1);
                }

                // Only these two role names, matched exactly, reach the data. Any other role falls
                // through to the "You Don't Have The Right To Access" branch near the end.
                if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check. The other allowed role also needs 8 among
                    // its action ids, otherwise it gets "You Don't Have Permission".
                    if (UserRole == "SuperAdmin" || ActionIds.Contains(8))
                    {
                        // Start, end and GroupBy are checked in that order, and only the first
                        // missing one is reported. A GroupBy that is present but not one of the
                        // four known values passes this check.
                        if (!(StartDateTime.HasValue && EndDateTime.HasValue && GroupBy != null))
                        {
                            if (!StartDateTime.HasValue)
                            {
                                var dObj1 = new
                                {
                                    status = "0",
                                    message = "Start Date Time Is Required",
                                };

                                var jSonString1 = JsonConvert.SerializeObject(dObj1);
                                return BadRequest(jSonString1);
                            }
                            else if (!EndDateTime.HasValue)
                            {
                                var dObj1 = new
                                {
                                    status = "0",
                                    message = "End Date Time Is Required",
                                };

                                var jSonString1 = JsonConvert.SerializeObject(dObj1);
                                return BadRequest(jSonString1);
                            }
                            else if (GroupBy == null)
                            {
                                var dObj1 = new
                                {
                                    status = "0",
                                    message = "Group By Is Required",
                                };

                                var jSonString1 = JsonConvert.SerializeObject(dObj1);
                                return BadRequest(jSonString1);
                            }
                            else
                            {
                                var dObj = new
                                {
                                    status = "0",
                                    message = "Invalid Credential",
                                };

                                var jSonString = JsonConvert.SerializeObject(dObj);
                                return BadRequest(jSonString);
                            }
                        }

                        // FromUnixTimeMilliseconds yields offset zero, and .DateTime takes that
                        // UTC clock time without zone information. For example, 3600000 becomes
                        // 01/01/1970 01:00.
                        DateTime FromDate = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                        DateTime ToDate = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;

                        // Count is the total number of slots in the whole range, not the number
                        // returned on this page. If GroupBy matches none of the four branches, it
                        // stays 0 and the response is a success with an empty Result.
                        int? Count = 0;
                        // The outer result list gets one entry per slot on the requested page, in
                        // time order.
                        var NewReportDateForParameterList = new List<NewReportDateForParameter>();
                        if (GroupBy == "Hourly")
                        {
                            // Steps by one hour. Only the labels of the requested page come back,
                            // and the total slot count arrives through the out parameter.
                            var CurrentTimeArray = GetTimePage(FromDate, ToDate, TimeSpan.FromHours(1), skip, take, out int TimeCount);
                            Count = TimeCount;
                            foreach (var CurrentTime in CurrentTimeArray)
                            {
                                var NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();

                                // The label round-trips through the "dd/MM/yyyy HH:mm" format, so
                                // seconds are dropped, and every slot keeps the start's minute. A
                                // start of 00:30:45 gives labels 00:30, 01:30, 02:30 and so on.
                                var ParsedDateTime = DateTime.ParseExact(CurrentTime, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                // Only year, month, day and hour are used as lookup keys, so the
                                // minute carried in the label does not change which hourly
                                // document matches.
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                int? RequestedHourDay = ParsedDateTime.Day;
                                int? RequestedHourHour = ParsedDateTime.Hour;

                                // Every device in the body is processed again for each slot. A
                                // null body or device list throws here and is caught.
                                foreach (LiveDevicesForParameter Device in LiveDataForParameter.LiveDevicesForParameter)
                                {
                                    // The device row is read by id once per slot. An unknown id
                                    // gives null, and the later CurrentDevice.Id read throws,
                                    // failing the whole request.
                                    var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();

                                    var LiveDeviceParameters = Device.LiveDeviceParameters;

                                    var NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
                                    foreach (var DeviceParameter in LiveDeviceParameters)
                                    {
                                        // Include loads the parameter's own unit, which serves as
                                        // the source unit for every conversion below. An unknown
                                        // parameter id gives null and throws at the next line.
                                        var CurrentDeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                        var FromUom = CurrentDeviceParameter.Uoms;
                                        var NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();
                                        // Takes the Avg of the first document matching the
                                        // parameter and the hour keys. When no document matches,
                                        // the result is null and is later reported as 0.
                                        var Value = await ParamterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();
                                        // When target units are requested, one entry is produced
                                        // per unit. Otherwise a single entry carries the raw
                                        // average with no unit.
                                        if (DeviceParameter.LiveDeviceParameterUoms.Any())
                                        {
                                            foreach (LiveDeviceParameterUoms ReportDeviceParameterUom in DeviceParameter.LiveDeviceParameterUoms)
                                            {
                                                // An unknown target unit id gives null, and the Id
                                                // comparison below then throws.
                                                var ToUom = context.Uoms.Where(x => x.Id == ReportDeviceParameterUom.DeviceParameterUomId).FirstOrDefault();

                                                // Each target unit starts again from the raw
                                                // average, so conversions never chain from one unit
                                                // to the next. A missing average becomes 0 at this
                                                // point.
                                                double? ConvertedValue = Value ?? default;

                                                // When the target unit equals the parameter's own
                                                // unit, no conversion row is looked up and the value
                                                // passes through unchanged.
                                                if (FromUom.Id != ToUom.Id)
                                                {
                                                    // Both queries read the first UomConversions row for
                                                    // the same from-to pair: one takes the rate and the
                                                    // other the expression.
                                                    var Multiplier = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // Exactly one of rate and expression must be set.
                                                    // When neither is set, which includes the case of no
                                                    // row at all, or when both are set, the value is
                                                    // left unconverted but is still labelled with the
                                                    // target unit. Example: an average of 2.5 with a
                                                    // rate of 1000 gives 2500.
                                                    if (Multiplier != null && Expression == null)
                                                    {
                                                        ConvertedValue = ConvertedValue * Multiplier;
                                                    }
                                                    else if (Multiplier == null && Expression != null)
                                                    {
                                                        // A conversion expression is stored as text with an
                                                        // "@Value" placeholder. The placeholder is replaced
                                                        // by the value formatted with the invariant culture,
                                                        // and the result is evaluated by
                                                        // DataTable.Compute. Anything Compute cannot parse
                                                        // throws, and the outer catch turns that into the
                                                        // generic error.
                                                        string expressionString = Expression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        DataTable table = new DataTable();
                                                        double result = Convert.ToDouble(table.Compute(expressionString, string.Empty));
                                                        ConvertedValue = result;
                                                    }
                                                }

                                                // The entry is labelled with the target unit's id,
                                                // name and symbol. ConvertedValue is never null
                                                // here, because 0 was substituted before conversion.
                                                var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                                {
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Value = ConvertedValue ?? default,
                                                };

                                                NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                            }
                                        }
                                        else
                                        {
                                            // Without requested units, the entry gets the default
                                            // unit id, null name and symbol, and the raw average
                                            // or 0.
                                            var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                            {
                                                DeviceParameterUomId = default,
                                                DeviceParameterUomName = null,
                                                DeviceParameterUomSymbol = null,
                                                Value = Value ?? default,
                                            };

                                            NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                        }

                                        // The parameter's id and name come from the database row,
                                        // not from the request.
                                        var NewReportDeviceParameter = new NewReportDeviceParameter
                                        {
                                            DeviceParameterId = CurrentDeviceParameter.Id,
                                            DeviceParameterName = CurrentDeviceParameter.Name,
                                            NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList
                                        };
                                        NewReportDeviceParametersList.Add(NewReportDeviceParameter);
                                    }

                                    // The device entry collects this device's parameters for the
                                    // current slot only.
                                    var NewReportDevicesForParameter = new NewReportDevicesForParameter
                                    {
                                        DeviceId = CurrentDevice.Id,
                                        DeviceName = CurrentDevice.Name,
                                        NewReportDeviceParameter = NewReportDeviceParametersList
                                    };
                                    NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
                                }

                                // The parsed slot time is treated as UTC, which mirrors the
                                // conversion of the inputs. So 3600000 yields the label 01/01/1970
                                // 01:00 and comes back as 3600000.
                                var NewReportDateForParameter = new NewReportDateForParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForParameter = NewReportDevicesForParameterList,
                                };
                                NewReportDateForParameterList.Add(NewReportDateForParameter);
                            }
                        }
                        else if (GroupBy == "Daily")
                        {
                            // Steps by one day, and labels keep the start's time of day. From
                            // 12/01 10:00 to 14/01 09:00, the day numbers 12 to 14 give 3 slots:
                            // 12/01 10:00, 13/01 10:00 and 14/01 10:00. The last one lies after
                            // the end but falls on the end's day.
                            var CurrentTimeArray = GetTimePage(FromDate, ToDate, TimeSpan.FromDays(1), skip, take, out int TimeCount);
                            Count = TimeCount;
                            foreach (var CurrentTime in CurrentTimeArray)
                            {
                                var NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();

                                // Only year, month and day are taken from the label, so the time
                                // of day carried over from the start does not affect the lookup.
                                var ParsedDateTime = DateTime.ParseExact(CurrentTime, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                int? RequestedHourDay = ParsedDateTime.Day;

                                foreach (LiveDevicesForParameter Device in LiveDataForParameter.LiveDevicesForParameter)
                                {
                                    var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();

                                    var LiveDeviceParameters = Device.LiveDeviceParameters;

                                    var NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
                                    foreach (var DeviceParameter in LiveDeviceParameters)
                                    {
                                        var CurrentDeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                        var FromUom = CurrentDeviceParameter.Uoms;
                                        var NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();
                                        // Queries the daily collection by year, month and day,
                                        // with no hour key. A missing document is reported as 0.
                                        var Value = await ParamterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();
                                        // Unit handling from here on follows the same rules as the
                                        // hourly branch.
                                        if (DeviceParameter.LiveDeviceParameterUoms.Any())
                                        {
                                            foreach (LiveDeviceParameterUoms ReportDeviceParameterUom in DeviceParameter.LiveDeviceParameterUoms)
                                            {
                                                var ToUom = context.Uoms.Where(x => x.Id == ReportDeviceParameterUom.DeviceParameterUomId).FirstOrDefault();

                                                double? ConvertedValue = Value ?? default;

                                                // The same unit is passed through, and a different
                                                // unit looks up the from-to conversion row.
                                                if (FromUom.Id != ToUom.Id)
                                                {
                                                    var Multiplier = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // As in the hourly branch, only a rate alone or an
                                                    // expression alone converts. Any other combination
                                                    // leaves the value unchanged.
                                                    if (Multiplier != null && Expression == null)
                                                    {
                                                        ConvertedValue = ConvertedValue * Multiplier;
                                                    }
                                                    else if (Multiplier == null && Expression != null)
                                                    {
                                                        // The "@Value" placeholder is filled in with
                                                        // invariant-culture formatting before Compute
                                                        // evaluates the expression, exactly as in the hourly
                                                        // branch.
                                                        string expressionString = Expression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        DataTable table = new DataTable();
                                                        double result = Convert.ToDouble(table.Compute(expressionString, string.Empty));
                                                        ConvertedValue = result;
                                                    }
                                                }

                                                var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                                {
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Value = ConvertedValue ?? default,
                                                };

                                                NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                            }
                                        }
                                        else
                                        {
                                            var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                            {
                                                DeviceParameterUomId = default,
                                                DeviceParameterUomName = null,
                                                DeviceParameterUomSymbol = null,
                                                Value = Value ?? default
                                            };

                                            NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                        }

                                        var NewReportDeviceParameter = new NewReportDeviceParameter
                                        {
                                            DeviceParameterId = CurrentDeviceParameter.Id,
                                            DeviceParameterName = CurrentDeviceParameter.Name,
                                            NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList
                                        };
                                        NewReportDeviceParametersList.Add(NewReportDeviceParameter);
                                    }

                                    var NewReportDevicesForParameter = new NewReportDevicesForParameter
                                    {
                                        DeviceId = CurrentDevice.Id,
                                        DeviceName = CurrentDevice.Name,
                                        NewReportDeviceParameter = NewReportDeviceParametersList
                                    };
                                    NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
                                }

                                var NewReportDateForParameter = new NewReportDateForParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForParameter = NewReportDevicesForParameterList,
                                };
                                NewReportDateForParameterList.Add(NewReportDateForParameter);
                            }
                        }
                        else if (GroupBy == "Monthly")
                        {
                            // Calendar months vary in length, so the overload that walks the range
                            // is used. AddMonths clamps the day: from 31/01/2023 to 15/03/2023 the
                            // labels are 31/01, 28/02 and 28/03, and the day stays 28 after
                            // clamping. Count is 3, because 28/03 shares the end's month.
                            var CurrentTimeArray = GetTimePage(FromDate, ToDate, d => d.AddMonths(1), d => d.Year * 12 + d.Month, skip, take, out int TimeCount);
                            Count = TimeCount;
                            foreach (var CurrentTime in CurrentTimeArray)
                            {
                                var NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();

                                // Only year and month are taken, so the day that drifted through
                                // clamping does not affect the lookup.
                                var ParsedDateTime = DateTime.ParseExact(CurrentTime, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;

                                foreach (LiveDevicesForParameter Device in LiveDataForParameter.LiveDevicesForParameter)
                                {
                                    var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();

                                    var LiveDeviceParameters = Device.LiveDeviceParameters;

                                    var NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
                                    foreach (var DeviceParameter in LiveDeviceParameters)
                                    {
                                        var CurrentDeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                        var FromUom = CurrentDeviceParameter.Uoms;
                                        var NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();
                                        // Queries the monthly collection by year and month only. A
                                        // missing document is reported as 0.
                                        var Value = await ParamterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();
                                        if (DeviceParameter.LiveDeviceParameterUoms.Any())
                                        {
                                            foreach (LiveDeviceParameterUoms ReportDeviceParameterUom in DeviceParameter.LiveDeviceParameterUoms)
                                            {
                                                var ToUom = context.Uoms.Where(x => x.Id == ReportDeviceParameterUom.DeviceParameterUomId).FirstOrDefault();

                                                double? ConvertedValue = Value ?? default;

                                                if (FromUom.Id != ToUom.Id)
                                                {
                                                    var Multiplier = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    if (Multiplier != null && Expression == null)
                                                    {
                                                        ConvertedValue = ConvertedValue * Multiplier;
                                                    }
                                                    else if (Multiplier == null && Expression != null)
                                                    {
                                                        string expressionString = Expression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        DataTable table = new DataTable();
                                                        double result = Convert.ToDouble(table.Compute(expressionString, string.Empty));
                                                        ConvertedValue = result;
                                                    }
                                                }

                                                var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                                {
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Value = ConvertedValue ?? default,
                                                };

                                                NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                            }
                                        }
                                        else
                                        {
                                            var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                            {
                                                DeviceParameterUomId = default,
                                                DeviceParameterUomName = null,
                                                DeviceParameterUomSymbol = null,
                                                Value = Value ?? default,
                                            };

                                            NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                        }

                                        var NewReportDeviceParameter = new NewReportDeviceParameter
                                        {
                                            DeviceParameterId = CurrentDeviceParameter.Id,
                                            DeviceParameterName = CurrentDeviceParameter.Name,
                                            NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList
                                        };
                                        NewReportDeviceParametersList.Add(NewReportDeviceParameter);
                                    }

                                    var NewReportDevicesForParameter = new NewReportDevicesForParameter
                                    {
                                        DeviceId = CurrentDevice.Id,
                                        DeviceName = CurrentDevice.Name,
                                        NewReportDeviceParameter = NewReportDeviceParametersList
                                    };
                                    NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
                                }

                                var NewReportDateForParameter = new NewReportDateForParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForParameter = NewReportDevicesForParameterList,
                                };
                                NewReportDateForParameterList.Add(NewReportDateForParameter);
                            }
                        }
                        else if (GroupBy == "Yearly")
                        {
                            // The bucket is the year alone. From 10/06/2020 to 01/02/2022 the
                            // labels are 10/06/2020, 10/06/2021 and 10/06/2022, so the count is 3.
                            // Starting on 29/02, AddYears moves the day to 28/02 in non-leap
                            // years.
                            var CurrentTimeArray = GetTimePage(FromDate, ToDate, d => d.AddYears(1), d => d.Year, skip, take, out int TimeCount);
                            Count = TimeCount;
                            foreach (var CurrentTime in CurrentTimeArray)
                            {
                                var NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();

                                var ParsedDateTime = DateTime.ParseExact(CurrentTime, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                // Only the year from the label is used as a key.
                                int? RequestedHourYear = ParsedDateTime.Year;

                                foreach (LiveDevicesForParameter Device in LiveDataForParameter.LiveDevicesForParameter)
                                {
                                    var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();

                                    var LiveDeviceParameters = Device.LiveDeviceParameters;

                                    var NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
                                    foreach (var DeviceParameter in LiveDeviceParameters)
                                    {
                                        var CurrentDeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                        var FromUom = CurrentDeviceParameter.Uoms;
                                        var NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();
                                        // Queries the yearly collection by year only. A missing
                                        // document is reported as 0.
                                        var Value = await ParamterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();
                                        // Unit handling follows the same rules as the hourly
                                        // branch.
                                        if (DeviceParameter.LiveDeviceParameterUoms.Any())
                                        {
                                            foreach (LiveDeviceParameterUoms ReportDeviceParameterUom in DeviceParameter.LiveDeviceParameterUoms)
                                            {
                                                var ToUom = context.Uoms.Where(x => x.Id == ReportDeviceParameterUom.DeviceParameterUomId).FirstOrDefault();

                                                double? ConvertedValue = Value ?? default;
                                                if (FromUom.Id != ToUom.Id)
                                                {
                                                    var Multiplier = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    if (Multiplier != null && Expression == null)
                                                    {
                                                        ConvertedValue = ConvertedValue * Multiplier;
                                                    }
                                                    else if (Multiplier == null && Expression != null)
                                                    {
                                                        string expressionString = Expression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        DataTable table = new DataTable();
                                                        double result = Convert.ToDouble(table.Compute(expressionString, string.Empty));
                                                        ConvertedValue = result;
                                                    }
                                                }

                                                var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                                {
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Value = ConvertedValue ?? default,
                                                };

                                                NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                            }
                                        }
                                        else
                                        {
                                            var NewReportDeviceParameterUom = new NewReportDeviceParameterUoms
                                            {
                                                DeviceParameterUomId = default,
                                                DeviceParameterUomName = null,
                                                DeviceParameterUomSymbol = null,
                                                Value = Value ?? default,
                                            };

                                            NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUom);
                                        }

                                        var NewReportDeviceParameter = new NewReportDeviceParameter
                                        {
                                            DeviceParameterId = CurrentDeviceParameter.Id,
                                            DeviceParameterName = CurrentDeviceParameter.Name,
                                            NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList
                                        };
                                        NewReportDeviceParametersList.Add(NewReportDeviceParameter);
                                    }

                                    var NewReportDevicesForParameter = new NewReportDevicesForParameter
                                    {
                                        DeviceId = CurrentDevice.Id,
                                        DeviceName = CurrentDevice.Name,
                                        NewReportDeviceParameter = NewReportDeviceParametersList
                                    };
                                    NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
                                }

                                var NewReportDateForParameter = new NewReportDateForParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForParameter = NewReportDevicesForParameterList,
                                };
                                NewReportDateForParameterList.Add(NewReportDateForParameter);
                            }
                        }


                        // The success payload keeps its property names as written, so clients see
                        // Status, Count and Result. The error payloads use lowercase status and
                        // message instead.
                        var CrudeResult = new
                        {
                            Status = "1",
                            Count,
                            Result = NewReportDateForParameterList
                        };

                        // The JSON is produced here by Newtonsoft and handed to Ok as a string
                        // rather than as an object.
                        var SerializedResult = JsonConvert.SerializeObject(CrudeResult);
                        return Ok(SerializedResult);
                    }
                    else
                    {
                        // Reached only by the non-SuperAdmin allowed role when 8 is not among its
                        // action ids.
                        var dObj = new
                        {
                            status = "0",
                            message = "You Don't Have Permission",
                        };

                        var jSonString = JsonConvert.SerializeObject(dObj);
                        return BadRequest(jSonString);
                    }
                }
                else
                {
                    // Reached by any non-null role other than the two allowed names.
                    var dObj = new
                    {
                        status = "0",
                        message = "You Don't Have The Right To Access",
                    };

                    var jSonString = JsonConvert.SerializeObject(dObj);
                    return BadRequest(jSonString);
                }
            }
            catch (Exception ex)
            {
                // Every exception maps to this single message, and no detail from the exception is
                // put into the response.
                var dObj = new
                {
                    status = "0",
                    message = "Something Went Wrong",
                };

                var jSonString = JsonConvert.SerializeObject(dObj);
                return BadRequest(jSonString);
            }
        }
        #endregion

        /// <summary>
        /// Fixed-length steps let slot i be computed directly as fromDate plus i steps, so the loop
        /// touches only the requested page. Labels keep the start's offset within a step. A
        /// negative skip counts as 0, take defaults to 10, and a take of zero or less gives an
        /// empty page. With count 4, skip 2 and take 3, only slots 2 and 3 are returned.
        /// </summary>
        private static List<string> GetTimePage(DateTime fromDate, DateTime toDate, TimeSpan step, int? skip, int? take, out int count)
        {
            // Both ends are inclusive: every whole step (hour or day) from the start's to the
            // end's is a slot. For example, hourly from 00:00 to 03:00 gives 4 slots, and 00:30
            // to 03:15 touches hours 0 to 3, also 4 slots. A reversed range gives 0 slots, so the
            // page is empty.
            count = fromDate <= toDate ? (int)(toDate.Ticks / step.Ticks - fromDate.Ticks / step.Ticks) + 1 : 0;
            // Clamping keeps a negative skip from producing slots that lie before the start.
            int start = Math.Max(skip ?? 0, 0);
            int size = take ?? 10;
            var page = new List<string>();
            // The loop stops at whichever comes first: the end of the range or a full page. A skip
            // at or past count returns an empty page, while count still holds the total.
            for (int i = start; i < count && page.Count < size; i++)
            {
                // The label format must match the ParseExact format used by the caller, or parsing
                // throws.
                page.Add(fromDate.AddTicks(step.Ticks * i).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            return page;
        }

        /// <summary>
        /// Builds one page of slot labels for calendar steps (months, years), whose length varies.
        /// Slot positions cannot be computed by division, so the loop walks the whole range. The
        /// out count is the total number of slots, and the cost grows with the range length rather
        /// than the page size. bucket numbers a slot's month or year, so the slot in the end's
        /// month or year is included even when it falls after the end.
        /// </summary>
        private static List<string> GetTimePage(DateTime fromDate, DateTime toDate, Func<DateTime, DateTime> next, Func<DateTime, int> bucket, int? skip, int? take, out int count)
        {
            // Paging defaults match the fixed-step overload: negative skip counts as 0, and a
            // missing take becomes 10.
            int start = Math.Max(skip ?? 0, 0);
            int size = take ?? 10;
            var page = new List<string>();
            count = 0;
            // reversed is evaluated once, before fromDate starts advancing, so a reversed range
            // skips the loop entirely and leaves count at 0. Otherwise each pass compares bucket
            // numbers, such as year times 12 plus month, and next moves to the following slot.
            for (var reversed = fromDate > toDate; !reversed && bucket(fromDate) <= bucket(toDate); fromDate = next(fromDate))
            {
                // Slots before skip are counted but not added. Once the page is full, the loop
                // keeps running only to finish the total count.
                if (count >= start && page.Count < size)
                {
                    // The same label format as the fixed-step overload, matching the caller's
                    // ParseExact.
                    page.Add(fromDate.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                }
                // Counting every slot, whether or not it lands on the page, makes count the total
                // across all pages.
                count++;
            }
            return page;
        }
    }
}
