/*
 * Serves custom-parameter averages over a time range as chart series: one series per requested
 * device parameter, with x as Unix milliseconds and y as the stored average. It checks the caller
 * the same way as the tabular report: subject claim from the bearer token, role and action ids
 * from UserCustomRoleIdsGetService, then the required query parameters. Hourly and daily periods
 * come from CountPeriodSteps and GetPagedPeriodSteps, which share one step formula. Monthly and
 * yearly periods are listed inline and paged with LINQ. Devices and units come from the EF
 * context, and averages from the matching MongoDB collection.
 */
#region System
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PharmaApi.Dtos;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.Setting;
using PharmaMqtt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
#endregion
#region For Jwt
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
#endregion

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// Returns OK with resultCode "1", the unpaged period count and one entry per requested
        /// device. Each entry lists that device's parameters with unit details and one point per
        /// period of the page. Refusals and failures are BadRequest with resultCode "0". skip and
        /// take page the points of every series, not the devices.
        /// </summary>
        [HttpPost("GetLiveAnalyticalReportCustomParameterGraph")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetLiveAnalyticalReportCustomParameterGraph([FromBody] AnalyticalReportLiveDataForCustomParameter AnalyticalReportLiveDataForCustomParameter, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Every exception below, from token parsing to the EF lookups and MongoDB reads, is
            // answered by the catch at the end with "Something Went Wrong".
            try
            {
                #region For Jwt
                var authorizationHeader = Request.Headers["Authorization"].ToString();
                string token = string.Empty;

                // Only the exact, case-sensitive "Bearer " prefix is stripped. Otherwise token
                // stays empty, ReadJwtToken throws on it, and the catch answers.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // Parsing exposes the token's claims. The "sub" value, null if the claim is
                // absent, is the key for both lookups below.
                var jsonToken = handler.ReadJwtToken(token);

                // Extract the subject claim from the token
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Role name and action ids are fetched together, before the null-role check.
                var RequestUserRole = UserCustomRoleIdsGetService.GetRole(id);
                var RequestUserActionIds = UserCustomRoleIdsGetService.GetActionIds(id);
                if (RequestUserRole == null)
                {
                    // A null role stops the request before any parameter or permission check.
                    var Message2 = new Message<string, string>("0", "Not Authorized");
                    string JsonString2 = JsonConvert.SerializeObject(Message2);
                    return BadRequest(JsonString2);
                }
                #endregion

                // The three admitted role names are matched exactly. Any other role falls through
                // to the "You Don't Have The Right To Access" reply.
                if ((RequestUserRole == "SuperAdmin") ||
                    (RequestUserRole == "Monitoring System") ||
                    (RequestUserRole == "Digital Monitoring And Analytics"))
                {
                    // SuperAdmin skips the action check. The other two roles need action id 11 in
                    // their list.
                    if ((RequestUserRole == "SuperAdmin") ||
                        RequestUserActionIds.Contains(11)) //Custom Role ACCESS //Analytical Report Read Live Data
                    {
                        // The three ifs return in turn, so only the first missing input among
                        // start, end and GroupBy is reported.
                        if
                        (
                            (StartDateTime == null) ||
                            (EndDateTime == null) ||
                            (GroupBy == null)
                        )
                        {
                            if (StartDateTime == null)
                            {
                                var Message4 = new Message<string, string>("0", "Start Date Time Is Required");
                                string JsonString4 = JsonConvert.SerializeObject(Message4);
                                return BadRequest(JsonString4);
                            }
                            if (EndDateTime == null)
                            {
                                var Message4 = new Message<string, string>("0", "End Date Time Is Required");
                                string JsonString4 = JsonConvert.SerializeObject(Message4);
                                return BadRequest(JsonString4);
                            }
                            if (GroupBy == null)
                            {
                                var Message4 = new Message<string, string>("0", "Group By Is Required");
                                string JsonString4 = JsonConvert.SerializeObject(Message4);
                                return BadRequest(JsonString4);
                            }

                            var Message = new Message<string, string>("0", "Invalid Credential");
                            string JsonString = JsonConvert.SerializeObject(Message);
                            return BadRequest(JsonString);
                        }

                        // Millisecond inputs become UTC clock times with unspecified kind. The
                        // monthly and yearly loops later advance StartDateTimeConvert in place.
                        DateTime StartDateTimeConvert = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                        DateTime EndDateTimeConvert = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;
                        // Count reports the total number of periods before paging. It stays 0 when
                        // GroupBy matches none of the four branches.
                        int? Count = 0;


                        // Holds one entry per requested device, in request order; each entry wraps
                        // that device's parameter series.
                        List<AnalyticalReportGraphForDeviceCustomParameters> AnalyticalReportGraphForDeviceCustomParametersList
                            = new List<AnalyticalReportGraphForDeviceCustomParameters>();

                        // GroupBy is matched case-sensitively. An unknown value runs no branch and
                        // still returns resultCode "1" with Count 0 and an empty list.
                        if (GroupBy == "Hourly")
                        {
                            // With start 0 ms and end 7,200,000 ms, the count is 3 hourly periods
                            // at +0 h, +1 h and +2 h, whatever skip and take are.
                            Count = (int)CountPeriodSteps(StartDateTimeConvert, EndDateTimeConvert, TimeSpan.TicksPerHour);
                            // GetPagedPeriodSteps is an iterator, so nothing is computed here.
                            // Each parameter's point loop below enumerates it again and rebuilds
                            // the same page strings from scratch.
                            var Requesteds = GetPagedPeriodSteps(StartDateTimeConvert, EndDateTimeConvert, TimeSpan.TicksPerHour, skip, take);
                            // Output is grouped by device first, and each device gets one graph
                            // entry holding a series for each of its requested parameters.
                            foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                            {
                                var AnalyticalReportGraphDataForDeviceCustomParametersList
                                    = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                // Looked up once per device. An unknown DeviceId leaves null, and
                                // reading its Id while building the series throws into the catch,
                                // after that parameter's MongoDB reads have already run.
                                var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                // Each requested parameter becomes one series whose points cover
                                // the same page of periods.
                                foreach (var DeviceCustomParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceCustomParameters)
                                {
                                    var AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                                = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();

                                    // Points are built in period order, with one MongoDB read per
                                    // point, so a page of take periods costs take reads for each
                                    // parameter.
                                    foreach (var Requested in Requesteds)
                                    {
                                        // The minute-precision string is parsed back, so seconds
                                        // and milliseconds of the requested start are lost. A
                                        // start 90,000 ms after the epoch plots at 60,000.
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                        int? RequestedHourYear = ParsedDateTime.Year;
                                        int? RequestedHourMonth = ParsedDateTime.Month;
                                        int? RequestedHourDay = ParsedDateTime.Day;
                                        int? RequestedHourHour = ParsedDateTime.Hour;

                                        // Matches the hourly document by parameter id and calendar
                                        // fields down to the hour, ignoring minutes. Project
                                        // fetches only Avg, and a missing document yields the
                                        // projection's default rather than an error.
                                        var CustomParameterValue = await CustomParamterHourlyCollection.Find(x =>
                                            (x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId) &&
                                            (x.Year == RequestedHourYear) &&
                                            (x.Month == RequestedHourMonth) &&
                                            (x.Day == RequestedHourDay) &&
                                            (x.Hour == RequestedHourHour)
                                        )
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                        // x is the period start read as UTC in Unix milliseconds,
                                        // mirroring the input conversion. y is the average found.
                                        // Points go in ascending time order.
                                        var AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            {
                                                x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                y = CustomParameterValue
                                            };

                                        AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                            .Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                    }

                                    // Parameter and unit are read after the points, with two plain
                                    // queries instead of Include. An unknown parameter id leaves
                                    // CurrentDeviceCustomParameter null, and the request then
                                    // fails into the catch.
                                    var CurrentDeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    var CurrentUom = context.Uoms.Where(x => x.Id == CurrentDeviceCustomParameter.UomId).FirstOrDefault();


                                    // Each series repeats the device id and name alongside the
                                    // parameter and unit, so it can be plotted on its own.
                                    var AnalyticalReportGraphDataForDeviceCustomParameters
                                        = new AnalyticalReportGraphDataForDeviceCustomParameters
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,

                                            DeviceCustomParameterId = CurrentDeviceCustomParameter.Id,
                                            DeviceCustomParameterName = CurrentDeviceCustomParameter.Name,

                                            DeviceCustomParameterUomId = CurrentUom.Id,
                                            DeviceCustomParameterUomName = CurrentUom.Name,
                                            DeviceCustomParameterUomSymbol = CurrentUom.Symbol,
                                            AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList,
                                        };

                                    AnalyticalReportGraphDataForDeviceCustomParametersList
                                                .Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                }

                                // Only the series list is set on this wrapper; device details
                                // travel inside each series.
                                var AnalyticalReportGraphForDeviceCustomParameters
                                    = new AnalyticalReportGraphForDeviceCustomParameters
                                    {
                                        AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                    };

                                AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);
                            }
                        }
                        else if (GroupBy == "Daily")
                        {
                            // Daily periods step by exactly 24 hours from the start's time of day,
                            // counted and paged by the same helpers as the hourly case.
                            Count = (int)CountPeriodSteps(StartDateTimeConvert, EndDateTimeConvert, TimeSpan.TicksPerDay);
                            var Requesteds = GetPagedPeriodSteps(StartDateTimeConvert, EndDateTimeConvert, TimeSpan.TicksPerDay, skip, take);
                            foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                            {
                                var AnalyticalReportGraphDataForDeviceCustomParametersList
                                    = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                foreach (var DeviceCustomParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceCustomParameters)
                                {
                                    var AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                                = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();

                                    foreach (var Requested in Requesteds)
                                    {
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                        int? RequestedHourYear = ParsedDateTime.Year;
                                        int? RequestedHourMonth = ParsedDateTime.Month;
                                        int? RequestedHourDay = ParsedDateTime.Day;

                                        // Daily documents match on year, month and day, so the
                                        // hour and minute of the period start are ignored.
                                        var CustomParameterValue = await CustomParamterDailyCollection.Find(x =>
                                            (x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId) &&
                                            (x.Year == RequestedHourYear) &&
                                            (x.Month == RequestedHourMonth) &&
                                            (x.Day == RequestedHourDay)
                                        )
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                        var AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            {
                                                x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                y = CustomParameterValue
                                            };

                                        AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                            .Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                    }

                                    var CurrentDeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    var CurrentUom = context.Uoms.Where(x => x.Id == CurrentDeviceCustomParameter.UomId).FirstOrDefault();


                                    var AnalyticalReportGraphDataForDeviceCustomParameters
                                        = new AnalyticalReportGraphDataForDeviceCustomParameters
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,

                                            DeviceCustomParameterId = CurrentDeviceCustomParameter.Id,
                                            DeviceCustomParameterName = CurrentDeviceCustomParameter.Name,

                                            DeviceCustomParameterUomId = CurrentUom.Id,
                                            DeviceCustomParameterUomName = CurrentUom.Name,
                                            DeviceCustomParameterUomSymbol = CurrentUom.Symbol,
                                            AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList,
                                        };

                                    AnalyticalReportGraphDataForDeviceCustomParametersList
                                                .Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                }

                                var AnalyticalReportGraphForDeviceCustomParameters
                                    = new AnalyticalReportGraphForDeviceCustomParameters
                                    {
                                        AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                    };

                                AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);
                            }
                        }
                        else if (GroupBy == "Monthly")
                        {
                            // Monthly and yearly steps vary in length, so all period strings are
                            // built first and then paged.
                            List<string> allHoursList = new List<string>();
                            // Months are compared as year*12+month, so the end month counts even
                            // when its day precedes the start's day. From the 15th of November to
                            // the 2nd of the following February gives 4 periods. AddMonths clamps
                            // the day for shorter months and later periods keep it: a start on the
                            // 31st runs on the 30th after a 30-day month. StartDateTimeConvert no
                            // longer holds the requested start after this loop.
                            while (StartDateTime <= EndDateTime && StartDateTimeConvert.Year * 12 + StartDateTimeConvert.Month <= EndDateTimeConvert.Year * 12 + EndDateTimeConvert.Month)
                            {
                                allHoursList.Add(StartDateTimeConvert.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                StartDateTimeConvert = StartDateTimeConvert.AddMonths(1);
                            }
                            // The unpaged monthly total, taken before Skip and Take.
                            Count = allHoursList.Count();
                            // skip and take default to 0 and 10. LINQ treats a negative skip as 0
                            // and a non-positive take as empty. The query is deferred but runs
                            // over a finished list, so every parameter sees the same page.
                            var Requesteds = allHoursList.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                            {
                                var AnalyticalReportGraphDataForDeviceCustomParametersList
                                    = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                foreach (var DeviceCustomParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceCustomParameters)
                                {
                                    var AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                                = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();

                                    foreach (var Requested in Requesteds)
                                    {
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                        int? RequestedHourYear = ParsedDateTime.Year;
                                        int? RequestedHourMonth = ParsedDateTime.Month;

                                        // Monthly documents match only parameter id, year and
                                        // month.
                                        var CustomParameterValue = await CustomParamterMonthlyCollection.Find(x =>
                                            (x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId) &&
                                            (x.Year == RequestedHourYear) &&
                                            (x.Month == RequestedHourMonth)
                                        )
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                        var AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            {
                                                x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                y = CustomParameterValue
                                            };

                                        AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                            .Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                    }

                                    var CurrentDeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    var CurrentUom = context.Uoms.Where(x => x.Id == CurrentDeviceCustomParameter.UomId).FirstOrDefault();


                                    var AnalyticalReportGraphDataForDeviceCustomParameters
                                        = new AnalyticalReportGraphDataForDeviceCustomParameters
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,

                                            DeviceCustomParameterId = CurrentDeviceCustomParameter.Id,
                                            DeviceCustomParameterName = CurrentDeviceCustomParameter.Name,

                                            DeviceCustomParameterUomId = CurrentUom.Id,
                                            DeviceCustomParameterUomName = CurrentUom.Name,
                                            DeviceCustomParameterUomSymbol = CurrentUom.Symbol,
                                            AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList,
                                        };

                                    AnalyticalReportGraphDataForDeviceCustomParametersList
                                                .Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                }

                                var AnalyticalReportGraphForDeviceCustomParameters
                                    = new AnalyticalReportGraphForDeviceCustomParameters
                                    {
                                        AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                    };

                                AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);
                            }
                        }
                        else if (GroupBy == "Yearly")
                        {
                            List<string> allHoursList = new List<string>();
                            // Years are compared by number alone: a start in June and an end in
                            // March of the next year yield 2 periods. AddYears turns 29 February
                            // into 28 February, and later periods keep that day.
                            while (StartDateTime <= EndDateTime && StartDateTimeConvert.Year <= EndDateTimeConvert.Year)
                            {
                                allHoursList.Add(StartDateTimeConvert.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                StartDateTimeConvert = StartDateTimeConvert.AddYears(1);
                            }
                            Count = allHoursList.Count();
                            // Same paging defaults as the monthly case, applied after the full
                            // yearly total is counted.
                            var Requesteds = allHoursList.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForCustomParameter.AnalyticalReportLiveDevicesForCustomParameter)
                            {
                                var AnalyticalReportGraphDataForDeviceCustomParametersList
                                    = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                foreach (var DeviceCustomParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceCustomParameters)
                                {
                                    var AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                                = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();

                                    foreach (var Requested in Requesteds)
                                    {
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                        int? RequestedHourYear = ParsedDateTime.Year;

                                        // Yearly documents match only parameter id and year.
                                        var CustomParameterValue = await CustomParamterYearlyCollection.Find(x =>
                                            (x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId) &&
                                            (x.Year == RequestedHourYear)
                                        )
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                        var AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                            {
                                                x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                y = CustomParameterValue
                                            };

                                        AnalyticalReportGraphDataValueForDeviceCustomParametersList
                                            .Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                    }

                                    var CurrentDeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    var CurrentUom = context.Uoms.Where(x => x.Id == CurrentDeviceCustomParameter.UomId).FirstOrDefault();


                                    var AnalyticalReportGraphDataForDeviceCustomParameters
                                        = new AnalyticalReportGraphDataForDeviceCustomParameters
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,

                                            DeviceCustomParameterId = CurrentDeviceCustomParameter.Id,
                                            DeviceCustomParameterName = CurrentDeviceCustomParameter.Name,

                                            DeviceCustomParameterUomId = CurrentUom.Id,
                                            DeviceCustomParameterUomName = CurrentUom.Name,
                                            DeviceCustomParameterUomSymbol = CurrentUom.Symbol,
                                            AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList,
                                        };

                                    AnalyticalReportGraphDataForDeviceCustomParametersList
                                                .Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                }

                                var AnalyticalReportGraphForDeviceCustomParameters
                                    = new AnalyticalReportGraphForDeviceCustomParameters
                                    {
                                        AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                    };

                                AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);
                            }
                        }
                        // Count is the unpaged total for the chosen grouping. The list holds every
                        // requested device, with each series limited to the requested page.
                        var resultData = new Message<string, int?, List<AnalyticalReportGraphForDeviceCustomParameters>>("1", Count, AnalyticalReportGraphForDeviceCustomParametersList);
                        string resultJson = JsonConvert.SerializeObject(resultData);

                        return Ok(resultJson);
                    }
                    else
                    {
                        //Custom Error Message For BadRequest
                        var Message = new Message<string, string>("0", "You Don't Have Permission");
                        // Reached by the two non-SuperAdmin roles when action id 11 is missing
                        // from their ids.
                        string JsonString = JsonConvert.SerializeObject(Message);
                        return BadRequest(JsonString);
                    }
                }
                else
                {
                    //Custom Error Message For BadRequest
                    var Message = new Message<string, string>("0", "You Don't Have The Right To Access");
                    // All roles outside the three admitted names end here.
                    string JsonString = JsonConvert.SerializeObject(Message);
                    return BadRequest(JsonString);
                }
            }
            catch (Exception)
            {
                //Custom Error Message For BadRequest
                var Message = new Message<string, string>("0", "Something Went Wrong");
                // The caught exception is discarded, so every failure looks the same to the
                // caller.
                string JsonString = JsonConvert.SerializeObject(Message);
                return BadRequest(JsonString);
            }
        }

        /// <summary>
        /// Counts the period starts from start to end, inclusive, for a fixed step in ticks. It is
        /// the shared basis for Count and for the page bounds, so the two always agree. An end
        /// before the start gives 0.
        /// </summary>
        private static long CountPeriodSteps(DateTime start, DateTime end, long stepTicks)
        {
            // Integer division floors the span and +1 counts the start. 00:00 to 01:59 with
            // TimeSpan.TicksPerHour gives 1 + 1 = 2, and a start equal to the end gives 1.
            return start <= end ? (end - start).Ticks / stepTicks + 1 : 0;
        }

        /// <summary>
        /// Lazily yields one page of period starts formatted as "dd/MM/yyyy HH:mm", each computed
        /// from its index so skipped periods cost nothing. As an iterator, its body, including the
        /// count, runs only when enumeration begins and again on every new enumeration.
        /// </summary>
        private static IEnumerable<string> GetPagedPeriodSteps(DateTime start, DateTime end, long stepTicks, int? skip, int? take)
        {
            long total = CountPeriodSteps(start, end, stepTicks);
            // A missing or negative skip starts at index 0.
            long first = Math.Max(skip ?? 0, 0);
            // take defaults to 10 and a negative take is clamped to 0, giving an empty page. The
            // page stops at first+take or at total, whichever is lower, so a skip at or past total
            // yields nothing.
            long last = Math.Min(total, first + Math.Max(take ?? 10, 0));
            // i stays below total, so each yielded time lies between start and end and stays
            // within DateTime's range.
            for (long i = first; i < last; i++)
            {
                yield return start.AddTicks(i * stepTicks).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
