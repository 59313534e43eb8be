/*
 * Serves a paged table of custom-parameter averages for the requested devices over a time range,
 * with one row per period. The endpoint reads the subject claim from the bearer token, gets role
 * and action ids from UserCustomRoleIdsGetService, and then checks the required query parameters.
 * It splits the range into hourly, daily, monthly or yearly period starts and keeps one page of
 * them. For each period and each requested device parameter, it reads device and unit details
 * through the EF context and the stored average from the matching MongoDB collection.
 * GetFormattedDatesPage builds the hourly and daily pages, and the monthly and yearly lists are
 * built inline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using MongoDB.Driver;
using MongoDB.Driver.Core.Operations;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.Setting;
using System.CodeDom;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// Returns OK with resultCode "1", the total period count and a list of dated rows, each
        /// holding every requested device with its requested parameters, unit and average. Every
        /// refusal or failure is a BadRequest with resultCode "0" and a message. StartDateTime and
        /// EndDateTime are Unix milliseconds. skip and take page the periods, not the devices, and
        /// default to 0 and 10.
        /// </summary>
        [HttpPost("GetLiveAnalyticalReportCustomParameterData")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetLiveAnalyticalReportCustomParameterData([FromBody] AnalyticalReportLiveDataForCustomParameter AnalyticalReportLiveDataForCustomParameter, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Any exception thrown below ends in the catch at the end and gets the generic
            // "Something Went Wrong" reply. That includes a token that cannot be parsed, a device
            // or parameter id that is not found, or a MongoDB error.
            try
            {
                string token = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"].ToString();
                // The prefix test is exact and case-sensitive. Without it, token stays empty,
                // ReadJwtToken throws on the empty string, and the catch answers.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                JwtSecurityTokenHandler jwt = new JwtSecurityTokenHandler();
                // Only the "sub" claim is used. If the token has none, userId is null and that
                // null is what both service calls receive.
                var tokenS = jwt.ReadJwtToken(token);
                var userId = tokenS.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // Role name and action ids both come from the same service, keyed by user id. The
                // ids are fetched before the null-role check, so they are loaded even for callers
                // refused on the next line.
                string UserRole = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> ActionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                // A null role refuses the request before any query parameter is looked at.
                if (UserRole == null)
                {
                    var messageo = new
                    {
                        resultCode = "0",
                        resultMessage = "Not Authorized"
                    };
                    string jsonOString = JsonConvert.SerializeObject(messageo);
                    return BadRequest(jsonOString);
                }
                else
                {
                    // Only these three role names, matched exactly, can reach the report. Every
                    // other role gets "You Don't Have The Right To Access".
                    if (UserRole == "SuperAdmin" || UserRole == "Monitoring System" || UserRole == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin passes without any action id. The other two roles must also
                        // hold action id 11, otherwise they get "You Don't Have Permission".
                        if (UserRole == "SuperAdmin" || ActionIds.Contains(11))
                        {
                            // Missing inputs are reported one at a time in the order start, end,
                            // GroupBy. A request lacking all three only hears about StartDateTime.
                            if (!StartDateTime.HasValue || !EndDateTime.HasValue || GroupBy == null)
                            {
                                if (!StartDateTime.HasValue)
                                {
                                    var message = new
                                    {
                                        resultCode = "0",
                                        resultMessage = "Start Date Time Is Required"
                                    };
                                    string jsonString = JsonConvert.SerializeObject(message);
                                    return BadRequest(jsonString);
                                }
                                else if (!EndDateTime.HasValue)
                                {
                                    var message = new
                                    {
                                        resultCode = "0",
                                        resultMessage = "End Date Time Is Required"
                                    };
                                    string jsonString = JsonConvert.SerializeObject(message);
                                    return BadRequest(jsonString);
                                }
                                else if (GroupBy == null)
                                {
                                    var message = new
                                    {
                                        resultCode = "0",
                                        resultMessage = "Group By Is Required"
                                    };
                                    string jsonString = JsonConvert.SerializeObject(message);
                                    return BadRequest(jsonString);
                                }
                                else
                                {
                                    var message = new
                                    {
                                        resultCode = "0",
                                        resultMessage = "Invalid Credential"
                                    };
                                    string jsonString = JsonConvert.SerializeObject(message);
                                    return BadRequest(jsonString);
                                }
                            }

                            // FromUnixTimeMilliseconds gives a zero-offset value, and .DateTime
                            // keeps its UTC clock time with unspecified kind. All period
                            // arithmetic below works on these values. For example, 7,200,000 ms is
                            // two hours after the epoch.
                            DateTime RequestedDateTimeStart = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                            DateTime RequestedDateTimeEnd = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;
                            // Count is the total number of periods in the range before paging, so
                            // a client can work out how many pages exist. It stays 0 when GroupBy
                            // matches no branch.
                            int? Count = 0;
                            List<AnalyticalReportDateForCustomParameter> AnalyticalReportDateForCustomParameterList = new List<AnalyticalReportDateForCustomParameter>();
                            // GroupBy is compared case-sensitively against four values. Any other
                            // value, such as "hourly", skips every branch and still returns
                            // resultCode "1" with Count 0 and an empty ReportData.
                            if (GroupBy == "Hourly")
                            {
                                // Hourly steps start at the requested start, not at an hour
                                // boundary. With start 0 ms and end 7,200,000 ms, the count is 3
                                // (+0 h, +1 h, +2 h). Skip 1 and take 1 return only the +1 h
                                // string, while hourlyCount still reports 3.
                                IEnumerable<string> DatesRecord = GetFormattedDatesPage(RequestedDateTimeStart, RequestedDateTimeEnd, TimeSpan.FromHours(1), skip, take, out int hourlyCount);
                                Count = hourlyCount;

                                foreach (var date in DatesRecord)
                                {
                                    List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();
                                    // Period strings carry only minutes, so this round trip drops
                                    // seconds and milliseconds. A start 90,000 ms after the epoch
                                    // is kept as 00:01 and the row is stamped 60,000. The parsed
                                    // value has unspecified kind, which the zero-offset
                                    // DateTimeOffset below accepts.
                                    DateTime ParsedDateTime = DateTime.ParseExact(date, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    var RequestedHourDay = ParsedDateTime.Day;
                                    var RequestedHourHour = ParsedDateTime.Hour;
                                    // Each row repeats every requested device and parameter in
                                    // request order. So the device and parameter lookups run again
                                    // for every period, and all rows share the same shape.
                                    foreach (var Device in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                                    {
                                        // FirstOrDefault returns null for an unknown DeviceId.
                                        // Reading CurrentDevice.Id below then throws, and the
                                        // whole request ends in the catch instead of skipping that
                                        // device.
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var AnalyticalReportLiveDeviceCustomParameters =  Device.AnalyticalReportLiveDeviceCustomParameters;
                                        var AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                        foreach (var DeviceCustomParameter in AnalyticalReportLiveDeviceCustomParameters)
                                        {
                                            // Include loads the Uoms navigation in the same query,
                                            // which the unit fields below need. An unknown
                                            // parameter id leaves this null, and the request also
                                            // ends in the catch.
                                            var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();
                                            // The hourly document is matched by parameter id plus
                                            // year, month, day and hour, so minutes in the period
                                            // start play no part. Project reads only Avg. When no
                                            // document matches, FirstOrDefaultAsync returns the
                                            // projection's default, so the entry is still added
                                            // rather than raising an error.
                                            double? Value = await CustomParamterHourlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();
                                            var AnalyticalReportDeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom
                                            {
                                                DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                                Value = Value
                                            };
                                            var AnalyticalReportDeviceCustomParameters = new AnalyticalReportDeviceCustomParameters
                                            {
                                                DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                                DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                                AnalyticalReportDeviceCustomParameterUom = AnalyticalReportDeviceCustomParameterUom
                                            };
                                            AnalyticalReportDeviceCustomParametersList.Add(AnalyticalReportDeviceCustomParameters);

                                        }
                                        var AnalyticalReportDevicesForCustomParameter = new AnalyticalReportDevicesForCustomParameter
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList
                                        };
                                        AnalyticalReportDevicesForCustomParameterList.Add(AnalyticalReportDevicesForCustomParameter);

                                    }
                                    // Stamps the row with the minute-precision period start in
                                    // Unix milliseconds. The parsed value is treated as UTC,
                                    // mirroring how the inputs were converted.
                                    var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                    };
                                    AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                                }
                            }
                            else if (GroupBy == "Daily")
                            {
                                // Daily periods step by exactly 24 hours from the requested start,
                                // so they keep its time of day. Count and paging come from the
                                // same helper as the hourly case.
                                IEnumerable<string> DatesRecord = GetFormattedDatesPage(RequestedDateTimeStart, RequestedDateTimeEnd, TimeSpan.FromDays(1), skip, take, out int dailyCount);
                                Count = dailyCount;
                                foreach (var date in DatesRecord)
                                {
                                    List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();
                                    DateTime ParsedDateTime = DateTime.ParseExact(date, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    var RequestedHourDay = ParsedDateTime.Day;

                                    foreach (var Device in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                                    {
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var AnalyticalReportLiveDeviceCustomParameters = Device.AnalyticalReportLiveDeviceCustomParameters;
                                        var AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                        foreach (var DeviceCustomParameter in AnalyticalReportLiveDeviceCustomParameters)
                                        {
                                            var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();
                                            // Daily documents match on year, month and day only,
                                            // so the hour and minute kept in the period start are
                                            // ignored here.
                                            double? Value = await CustomParamterDailyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();
                                            var AnalyticalReportDeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom
                                            {
                                                DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                                Value = Value
                                            };
                                            var AnalyticalReportDeviceCustomParameters = new AnalyticalReportDeviceCustomParameters
                                            {
                                                DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                                DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                                AnalyticalReportDeviceCustomParameterUom = AnalyticalReportDeviceCustomParameterUom
                                            };
                                            AnalyticalReportDeviceCustomParametersList.Add(AnalyticalReportDeviceCustomParameters);

                                        }
                                        var AnalyticalReportDevicesForCustomParameter = new AnalyticalReportDevicesForCustomParameter
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList
                                        };
                                        AnalyticalReportDevicesForCustomParameterList.Add(AnalyticalReportDevicesForCustomParameter);

                                    }
                                    var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                    };
                                    AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                                }
                            }
                            else if (GroupBy == "Monthly")
                            {
                                // Calendar months have no fixed tick length, so monthly periods
                                // are listed in full here and paged afterwards instead of going
                                // through GetFormattedDatesPage.
                                List<string> formattedDates = new List<string>();
                                // The loop compares year*12+month, so the end month is included
                                // even when its day comes before the start's day. A start on the
                                // 15th of November and an end on the 2nd of the following February
                                // list November, December, January and February, 4 entries.
                                // AddMonths clamps the day for shorter months, and later periods
                                // keep the clamped day: a start on 31 January continues on the
                                // 28th or 29th. RequestedDateTimeStart is advanced in place.
                                for (; StartDateTime <= EndDateTime && RequestedDateTimeStart.Year * 12 + RequestedDateTimeStart.Month <= RequestedDateTimeEnd.Year * 12 + RequestedDateTimeEnd.Month; RequestedDateTimeStart = RequestedDateTimeStart.AddMonths(1))
                                {
                                    formattedDates.Add(RequestedDateTimeStart.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                }
                                // Count is the full monthly total, taken before Skip and Take trim
                                // the list.
                                Count = formattedDates.Count();
                                // skip defaults to 0 and take to 10, the same defaults as the
                                // helper. LINQ treats a negative skip as 0 and a non-positive take
                                // as an empty page.
                                IEnumerable<string> DatesRecord = formattedDates.Skip(skip.HasValue ? skip.Value : 0).Take(take.HasValue ? take.Value : 10);
                                foreach (var date in DatesRecord)
                                {
                                    List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();
                                    DateTime ParsedDateTime = DateTime.ParseExact(date, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;

                                    foreach (var Device in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                                    {
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var AnalyticalReportLiveDeviceCustomParameters = Device.AnalyticalReportLiveDeviceCustomParameters;
                                        var AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                        foreach (var DeviceCustomParameter in AnalyticalReportLiveDeviceCustomParameters)
                                        {
                                            var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();
                                            // Monthly averages are matched by parameter id, year
                                            // and month only.
                                            double? Value = await CustomParamterMonthlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();
                                            var AnalyticalReportDeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom
                                            {
                                                DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                                Value = Value
                                            };
                                            var AnalyticalReportDeviceCustomParameters = new AnalyticalReportDeviceCustomParameters
                                            {
                                                DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                                DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                                AnalyticalReportDeviceCustomParameterUom = AnalyticalReportDeviceCustomParameterUom
                                            };
                                            AnalyticalReportDeviceCustomParametersList.Add(AnalyticalReportDeviceCustomParameters);

                                        }
                                        var AnalyticalReportDevicesForCustomParameter = new AnalyticalReportDevicesForCustomParameter
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList
                                        };
                                        AnalyticalReportDevicesForCustomParameterList.Add(AnalyticalReportDevicesForCustomParameter);

                                    }
                                    var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                    };
                                    AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                                }
                            }
                            else if (GroupBy == "Yearly")
                            {
                                List<string> formattedDates = new List<string>();
                                // Years are compared by number alone, so a start in June and an
                                // end in March of the next year produce 2 entries. AddYears moves
                                // a 29 February start to 28 February, and later periods keep that
                                // day.
                                for (; StartDateTime <= EndDateTime && RequestedDateTimeStart.Year <= RequestedDateTimeEnd.Year; RequestedDateTimeStart = RequestedDateTimeStart.AddYears(1))
                                {
                                    formattedDates.Add(RequestedDateTimeStart.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                }
                                Count = formattedDates.Count();
                                IEnumerable<string> DatesRecord = formattedDates.Skip(skip.HasValue ? skip.Value : 0).Take(take.HasValue ? take.Value : 10);
                                foreach (var date in DatesRecord)
                                {
                                    List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();
                                    DateTime ParsedDateTime = DateTime.ParseExact(date, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                    var RequestedHourYear = ParsedDateTime.Year;

                                    foreach (var Device in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                                    {
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var AnalyticalReportLiveDeviceCustomParameters = Device.AnalyticalReportLiveDeviceCustomParameters;
                                        var AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                        foreach (var DeviceCustomParameter in AnalyticalReportLiveDeviceCustomParameters)
                                        {
                                            var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();
                                            // Yearly averages are matched by parameter id and year
                                            // only.
                                            double? Value = await CustomParamterYearlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();
                                            var AnalyticalReportDeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom
                                            {
                                                DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                                Value = Value
                                            };
                                            var AnalyticalReportDeviceCustomParameters = new AnalyticalReportDeviceCustomParameters
                                            {
                                                DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                                DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                                AnalyticalReportDeviceCustomParameterUom = AnalyticalReportDeviceCustomParameterUom
                                            };
                                            AnalyticalReportDeviceCustomParametersList.Add(AnalyticalReportDeviceCustomParameters);

                                        }
                                        var AnalyticalReportDevicesForCustomParameter = new AnalyticalReportDevicesForCustomParameter
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList
                                        };
                                        AnalyticalReportDevicesForCustomParameterList.Add(AnalyticalReportDevicesForCustomParameter);

                                    }
                                    var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                    };
                                    AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                                }
                            }
                            // Count is the unpaged total. ReportData holds only the requested page
                            // of periods, in ascending time order.
                            var successMessage = new
                            {
                                resultCode = "1",
                                Count = Count,
                                ReportData = AnalyticalReportDateForCustomParameterList
                            };
                            string successJsonString = JsonConvert.SerializeObject(successMessage);
                            return Ok(successJsonString);
                        }
                        else
                        {
                            // Reached by the two non-SuperAdmin roles when action id 11 is not
                            // among their ids.
                            var message = new
                            {
                                resultCode = "0",
                                resultMessage = "You Don't Have Permission"
                            };
                            string jsonString = JsonConvert.SerializeObject(message);
                            return BadRequest(jsonString);
                        }

                    }
                    else
                    {
                        // Every role other than the three admitted names ends here; the null-role
                        // case was handled earlier.
                        var message = new
                        {
                            resultCode = "0",
                            resultMessage = "You Don't Have The Right To Access"
                        };
                        string jsonString = JsonConvert.SerializeObject(message);
                        return BadRequest(jsonString);
                    }
                }
            }

            catch (Exception ex)
            {
                // The caught exception is not logged or returned, so every failure looks the same
                // to the caller.
                var message = new
                {
                    resultCode = "0",
                    resultMessage = "Something Went Wrong"
                };
                string jsonString = JsonConvert.SerializeObject(message);
                return BadRequest(jsonString);
            }
        }

        /// <summary>
        /// Returns one page of evenly spaced period starts from start towards end, formatted as
        /// "dd/MM/yyyy HH:mm", and reports the total number of periods through count. Each string
        /// is computed directly from its index, so skipped periods are never generated: a long
        /// range with a small page only builds the page. Used for hourly and daily grouping, where
        /// the step has a fixed tick length.
        /// </summary>
        private static List<string> GetFormattedDatesPage(DateTime start, DateTime end, TimeSpan step, int? skip, int? take, out int count)
        {
            // Integer division floors the span, and the +1 counts the start itself. Start 00:00
            // and end 01:59 with a one-hour step gives 1 + 1 = 2. An end before the start gives 0
            // and an empty page. The whole DateTime range is under 10,000 years, about 88 million
            // hours, so the cast to int fits.
            count = start <= end ? (int)((end - start).Ticks / step.Ticks + 1) : 0;
            // A missing or negative skip starts at index 0.
            long first = Math.Max(skip.HasValue ? skip.Value : 0, 0);
            // The page ends at first+take but never past count. A negative take makes last smaller
            // than first, so the loop runs zero times. A skip at or beyond count also yields an
            // empty list.
            long last = Math.Min(count, first + (take.HasValue ? take.Value : 10));
            List<string> dates = new List<string>();
            // i stays below count, so start plus i steps is never after end and never leaves
            // DateTime's range.
            for (long i = first; i < last; i++)
            {
                dates.Add(start.AddTicks(i * step.Ticks).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
            }
            return dates;
        }
    }
}
