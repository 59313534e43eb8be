/*
 * Serves a POST endpoint that reports per-interval statistics for a requested set of device custom
 * parameters. The caller's user id comes from the sub claim of the bearer token, and a role and a
 * list of action ids for that id decide access: only three role names pass, and SuperAdmin is
 * exempt from the action-id check. Start and end Unix-millisecond times are expanded into hourly,
 * daily, monthly or yearly interval starts, whose count becomes Total while skip and take page
 * over them. For each interval in the page, the matching MongoDB collection is queried by the
 * interval's calendar fields and the requested ids. Each document returned holds Count, Sum, Avg,
 * Min, Max, Variance and StandardDeviation for its bucket, and is combined with device and unit
 * details from the EF context into a StatisticsForCustomParameters row. Every outcome, including
 * any exception, is returned as already-serialized JSON text carrying ReasonCode "1" or "0".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Services;
using PharmaCommon.Models.Setting;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// StartDateTime and EndDateTime are Unix times in milliseconds. GroupBy must be exactly
        /// "Hourly", "Daily", "Monthly" or "Yearly", matched case-sensitively. The body names the
        /// custom parameters to report, and skip and take page over the time intervals, defaulting
        /// to 0 and 10 when absent.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost, Route("StatisticsForDevice")]
        public async Task<IActionResult> StatisticsForDevice(long? StartDateTime, long? EndDateTime, string? GroupBy, [FromBody] LiveStatisticsForDeviceCustomParameters LiveStatisticsForDeviceCustomParameters, int? skip, int? take)
        {
            // Any exception thrown below, from token parsing through the database lookups, is
            // turned into the generic "Something Went Wrong" BadRequest by the catch at the end.
            try
            {
                var jwt = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"].ToString();

                // Only a header that starts exactly with "Bearer ", including the capital B and
                // the space, yields a token; any other header leaves jwt empty.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    jwt = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token and checks neither signature nor lifetime. An
                // empty or malformed string makes it throw, so a request without a bearer header
                // ends in the catch block's generic error.
                var decodedValue = handler.ReadJwtToken(jwt);

                // The user id is the value of the first "sub" claim, or null when the token has
                // none.
                var userId = decodedValue.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Role and action ids are both looked up by the same user id; a null role is
                // rejected right below, before ActionIds is consulted.
                string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                List<long>? ActionIds = UserCustomRoleIdsGetService.GetActionIds(userId);

                if (Role is null)
                {
                    var response = new { ReasonCode = "0", ReasonDesc = "Not Authorized" };
                    var returnJson = JsonConvert.SerializeObject(response);
                    return BadRequest(returnJson);
                }
                // Only these three role names reach the report; any other non-null role gets "You
                // Don't Have The Right To Access".
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin is let through without consulting ActionIds; the other two roles
                    // need action id 11 in their list, or they get "You Don't Have Permission".
                    if (Role == "SuperAdmin" || ActionIds.Contains(11))
                    {
                        // Missing inputs are reported one at a time in the order start, end,
                        // GroupBy, so a request lacking all three only hears about the start time.
                        if (!StartDateTime.HasValue || !EndDateTime.HasValue || GroupBy == null)
                        {
                            if (!StartDateTime.HasValue)
                            {
                                var response = new { ReasonCode = "0", ReasonDesc = "Start Date Time Is Required" };
                                var returnJson = JsonConvert.SerializeObject(response);
                                return BadRequest(returnJson);
                            }
                            else if (!EndDateTime.HasValue)
                            {
                                var response = new { ReasonCode = "0", ReasonDesc = "End Date Time Is Required" };
                                var returnJson = JsonConvert.SerializeObject(response);
                                return BadRequest(returnJson);
                            }
                            else if (GroupBy == null)
                            {
                                var response = new { ReasonCode = "0", ReasonDesc = "Duration Parameter Is Required" };
                                var returnJson = JsonConvert.SerializeObject(response);
                                return BadRequest(returnJson);
                            }
                            else
                            {
                                var response = new { ReasonCode = "0", ReasonDesc = "Invalid Credential" };
                                var returnJson = JsonConvert.SerializeObject(response);
                                return BadRequest(returnJson);
                            }
                        }

                        // FromUnixTimeMilliseconds gives a zero offset, and taking .DateTime keeps
                        // that UTC clock time with an unspecified kind, so every bucket's year,
                        // month, day and hour below are UTC values.
                        DateTime RequestedStartDateTime = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                        DateTime RequestedEndDateTime = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;
                        List<StatisticsForCustomParameters> Results = new List<StatisticsForCustomParameters>();
                        // Total ends up as the number of intervals generated for the whole range,
                        // not the number of result rows, and stays 0 when GroupBy matches none of
                        // the four branches.
                        int? Total = 0;

                        // These are the ids of the requested custom parameters; every MongoDB
                        // query below keeps only documents whose DeviceCustomParameterId is in
                        // this array.
                        var ReportDeviceCustomParameterIds = LiveStatisticsForDeviceCustomParameters.AnalyticalReportLiveDeviceCustomParameters?.Select(x => x.DeviceCustomParameterId).ToArray();

                        // A GroupBy value outside the four handled strings skips every branch and
                        // still returns ReasonCode "1" with Total 0 and an empty Results list.
                        if (GroupBy == "Hourly")
                        {
                            List<string> HoursInterval = new();

                            // The range is inclusive at both ends: a start at 10:00 and an end at
                            // 13:00 on the same day give 10:00, 11:00, 12:00 and 13:00, so Total
                            // is 4. A start later than the end gives no intervals.
                            while (RequestedStartDateTime <= RequestedEndDateTime)
                            {
                                // Each interval start is stored as text to minute precision, which
                                // drops seconds and milliseconds, so a start at 10:15:30.500 is
                                // kept as 10:15. The invariant culture keeps "/" and ":" literal,
                                // so ParseExact below reads the same string back.
                                HoursInterval.Add(RequestedStartDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                RequestedStartDateTime = RequestedStartDateTime.AddHours(1);
                            }
                            Total = HoursInterval.Count();

                            // Paging applies to intervals, not rows: 24 hourly intervals with skip
                            // 20 and take 10 leave only the last 4 to query.
                            IEnumerable<string> HoursIntervalResults = HoursInterval.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var Hour in HoursIntervalResults)
                            {
                                // Parsing the stored text back yields the interval start without
                                // seconds. Its calendar fields select the bucket, and it is also
                                // the time reported for every row of this interval.
                                DateTime RequestedHourDateTime = DateTime.ParseExact(Hour, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                int? RequestedHourYear = RequestedHourDateTime.Year;
                                int? RequestedHourMonth = RequestedHourDateTime.Month;
                                int? RequestedHourDay = RequestedHourDateTime.Day;
                                int? RequestedHourHour = RequestedHourDateTime.Hour;

                                IQueryable<CustomParameterHourly> iQueryable = CustomParamterHourlyCollection.AsQueryable();
                                // The four values come from a parsed DateTime and are never null,
                                // so the year-month-day-hour filter is applied on every pass.
                                if (RequestedHourYear is not null && RequestedHourMonth is not null && RequestedHourDay is not null && RequestedHourHour is not null)
                                {
                                    iQueryable = iQueryable.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour);
                                }

                                iQueryable = iQueryable.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                // Each interval's query returns at most take documents (10 by
                                // default), whatever the number of requested parameters.
                                iQueryable = iQueryable.Take(take ?? 10);

                                var List = iQueryable.ToList();

                                // Results are capped at take times the number of requested ids.
                                // With take 10 and 3 ids, once 30 rows are collected later
                                // intervals add nothing, though their queries still run.
                                if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                {
                                    foreach (var Mqtt in List)
                                    {
                                        // Each document costs two EF queries: one fetches the
                                        // owning device through the parameter's Devices
                                        // navigation, and the other fetches the parameter itself
                                        // with its Uoms loaded for the unit fields.
                                        Device? _Device = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                        DeviceCustomParameter? _DeviceCustomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();

                                        // Checking the cap again inside the loop stops a single
                                        // interval's documents from pushing Results past the
                                        // limit; with 29 rows already collected, only one more is
                                        // added.
                                        if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                        {
                                            // The parsed interval start has an unspecified kind,
                                            // and pairing it with a zero offset reads it back as
                                            // UTC. The reported DateTime therefore equals the
                                            // request's start advanced by whole intervals, minus
                                            // any seconds, and the statistics are copied from the
                                            // document unchanged.
                                            StatisticsForCustomParameters StatisticsForCustomParameters = new()
                                            {
                                                DateTime = new DateTimeOffset(RequestedHourDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                DeviceId = _Device!.Id,
                                                DeviceName = _Device.Name,
                                                DeviceCustomParameterId = _DeviceCustomParameter!.Id,
                                                DeviceCustomParameterName = _DeviceCustomParameter.Name,
                                                DeviceCustomParameterUomId = _DeviceCustomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = _DeviceCustomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = _DeviceCustomParameter.Uoms.Symbol,
                                                Count = Mqtt.Count,
                                                Sum = Mqtt.Sum,
                                                Average = Mqtt.Avg,
                                                Min = Mqtt.Min,
                                                Max = Mqtt.Max,
                                                Variance = Mqtt.Variance,
                                                StandardDeviation = Mqtt.StandardDeviation,
                                            };
                                            Results.Add(StatisticsForCustomParameters);
                                        }
                                    }
                                }
                            }
                        }
                        else if (GroupBy == "Daily")
                        {
                            // Daily intervals step by whole days from the start's own time of day:
                            // a start at 10:15 gives 10:15 on each day, and that time is what gets
                            // reported. The query below matches on year, month and day only.
                            List<string> DaysInterval = new();

                            while (RequestedStartDateTime <= RequestedEndDateTime)
                            {
                                DaysInterval.Add(RequestedStartDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                RequestedStartDateTime = RequestedStartDateTime.AddDays(1);
                            }
                            Total = DaysInterval.Count();

                            IEnumerable<string> DaysIntervalResults = DaysInterval.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var Day in DaysIntervalResults)
                            {
                                DateTime RequestedDayDateTime = DateTime.ParseExact(Day, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                int? RequestedHourYear = RequestedDayDateTime.Year;
                                int? RequestedHourMonth = RequestedDayDateTime.Month;
                                int? RequestedHourDay = RequestedDayDateTime.Day;

                                IQueryable<CustomParameterDaily> iQueryable = CustomParamterDailyCollection.AsQueryable();
                                if (RequestedHourYear is not null && RequestedHourMonth is not null && RequestedHourDay is not null)
                                {
                                    // There is no hour filter here, so the daily document for the
                                    // date matches regardless of the interval's time of day.
                                    iQueryable = iQueryable.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay);
                                }

                                iQueryable = iQueryable.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                iQueryable = iQueryable.Take(take ?? 10);

                                var List = iQueryable.ToList();

                                if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                {
                                    foreach (var Mqtt in List)
                                    {
                                        Device? _Device = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                        DeviceCustomParameter? _DeviceCustomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();

                                        if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                        {
                                            StatisticsForCustomParameters StatisticsForCustomParameters = new()
                                            {
                                                DateTime = new DateTimeOffset(RequestedDayDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                DeviceId = _Device!.Id,
                                                DeviceName = _Device.Name,
                                                DeviceCustomParameterId = _DeviceCustomParameter!.Id,
                                                DeviceCustomParameterName = _DeviceCustomParameter.Name,
                                                DeviceCustomParameterUomId = _DeviceCustomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = _DeviceCustomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = _DeviceCustomParameter.Uoms.Symbol,
                                                Count = Mqtt.Count,
                                                Sum = Mqtt.Sum,
                                                Average = Mqtt.Avg,
                                                Min = Mqtt.Min,
                                                Max = Mqtt.Max,
                                                Variance = Mqtt.Variance,
                                                StandardDeviation = Mqtt.StandardDeviation,
                                            };
                                            Results.Add(StatisticsForCustomParameters);
                                        }
                                    }
                                }
                            }
                        }
                        else if (GroupBy == "Monthly")
                        {
                            List<string> MonthsInterval = new();

                            // Months are compared as year times 12 plus month, ignoring day and
                            // time, so a start on the 15th and an end on the 2nd of the month two
                            // later still yield three intervals. The raw millisecond check ends
                            // the loop at once when the start is later than the end.
                            while (StartDateTime <= EndDateTime && RequestedStartDateTime.Year * 12 + RequestedStartDateTime.Month <= RequestedEndDateTime.Year * 12 + RequestedEndDateTime.Month)
                            {
                                MonthsInterval.Add(RequestedStartDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                // AddMonths clamps to the last day of a shorter month, so a start
                                // on the 31st moves to that shorter month's last day and keeps it
                                // afterwards. Only year and month are used for the query, so the
                                // day shift does not change which documents match.
                                RequestedStartDateTime = RequestedStartDateTime.AddMonths(1);
                            }
                            Total = MonthsInterval.Count();

                            IEnumerable<string> MonthsIntervalResults = MonthsInterval.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var Month in MonthsIntervalResults)
                            {
                                DateTime RequestedMonthDateTime = DateTime.ParseExact(Month, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                int? RequestedHourYear = RequestedMonthDateTime.Year;
                                int? RequestedHourMonth = RequestedMonthDateTime.Month;

                                IQueryable<CustomParameterMonthly> iQueryable = CustomParamterMonthlyCollection.AsQueryable();
                                if (RequestedHourYear is not null && RequestedHourMonth is not null)
                                {
                                    // Monthly documents are matched on year and month only,
                                    // together with the id filter below.
                                    iQueryable = iQueryable.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth);
                                }

                                iQueryable = iQueryable.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                iQueryable = iQueryable.Take(take ?? 10);

                                var List = iQueryable.ToList();

                                if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                {
                                    foreach (var Mqtt in List)
                                    {
                                        Device? _Device = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                        DeviceCustomParameter? _DeviceCustomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();

                                        if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                        {
                                            StatisticsForCustomParameters StatisticsForCustomParameters = new()
                                            {
                                                DateTime = new DateTimeOffset(RequestedMonthDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                DeviceId = _Device!.Id,
                                                DeviceName = _Device.Name,
                                                DeviceCustomParameterId = _DeviceCustomParameter!.Id,
                                                DeviceCustomParameterName = _DeviceCustomParameter.Name,
                                                DeviceCustomParameterUomId = _DeviceCustomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = _DeviceCustomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = _DeviceCustomParameter.Uoms.Symbol,
                                                Count = Mqtt.Count,
                                                Sum = Mqtt.Sum,
                                                Average = Mqtt.Avg,
                                                Min = Mqtt.Min,
                                                Max = Mqtt.Max,
                                                Variance = Mqtt.Variance,
                                                StandardDeviation = Mqtt.StandardDeviation,
                                            };
                                            Results.Add(StatisticsForCustomParameters);
                                        }
                                    }
                                }
                            }
                        }
                        else if (GroupBy == "Yearly")
                        {
                            List<string> YearsInterval = new();

                            // Years are compared by number alone, so any start and end within the
                            // same calendar year give exactly one interval, and a start in one
                            // year with an end in the next give two.
                            while (StartDateTime <= EndDateTime && RequestedStartDateTime.Year <= RequestedEndDateTime.Year)
                            {
                                YearsInterval.Add(RequestedStartDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                // AddYears from a leap day lands one day earlier in a non-leap
                                // year; the query uses only the year, so that shift has no effect
                                // on matching.
                                RequestedStartDateTime = RequestedStartDateTime.AddYears(1);
                            }
                            Total = YearsInterval.Count();

                            IEnumerable<string> YearsIntervalResults = YearsInterval.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var Year in YearsIntervalResults)
                            {
                                DateTime RequestedYearDateTime = DateTime.ParseExact(Year, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                int? RequestedHourYear = RequestedYearDateTime.Year;

                                IQueryable<CustomParameterYearly> iQueryable = CustomParamterYearlyCollection.AsQueryable();
                                if (RequestedHourYear is not null)
                                {
                                    // Yearly documents are matched on the year alone, together
                                    // with the id filter below.
                                    iQueryable = iQueryable.Where(x => x.Year == RequestedHourYear);
                                }

                                iQueryable = iQueryable.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                iQueryable = iQueryable.Take(take ?? 10);

                                var List = iQueryable.ToList();

                                if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                {
                                    foreach (var Mqtt in List)
                                    {
                                        Device? _Device = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                        DeviceCustomParameter? _DeviceCustomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();

                                        if (Results.Count < (take ?? 10) * ReportDeviceCustomParameterIds?.Length)
                                        {
                                            StatisticsForCustomParameters StatisticsForCustomParameters = new()
                                            {
                                                DateTime = new DateTimeOffset(RequestedYearDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                DeviceId = _Device!.Id,
                                                DeviceName = _Device.Name,
                                                DeviceCustomParameterId = _DeviceCustomParameter!.Id,
                                                DeviceCustomParameterName = _DeviceCustomParameter.Name,
                                                DeviceCustomParameterUomId = _DeviceCustomParameter.Uoms.Id,
                                                DeviceCustomParameterUomName = _DeviceCustomParameter.Uoms.Name,
                                                DeviceCustomParameterUomSymbol = _DeviceCustomParameter.Uoms.Symbol,
                                                Count = Mqtt.Count,
                                                Sum = Mqtt.Sum,
                                                Average = Mqtt.Avg,
                                                Min = Mqtt.Min,
                                                Max = Mqtt.Max,
                                                Variance = Mqtt.Variance,
                                                StandardDeviation = Mqtt.StandardDeviation,
                                            };
                                            Results.Add(StatisticsForCustomParameters);
                                        }
                                    }
                                }
                            }
                        }

                        // On success ReasonDesc carries Total, the interval count used for paging,
                        // instead of a message text, and Results holds the rows for the requested
                        // page.
                        var rtn = new { ReasonCode = "1", ReasonDesc = Total, Results };
                        var json = JsonConvert.SerializeObject(rtn);
                        return Ok(json);
                    }
                    else
                    {
                        // A permitted role without action id 11 ends here.
                        var rtn = new { ReasonCode = "0", ReasonDesc = "You Don't Have Permission" };
                        var json = JsonConvert.SerializeObject(rtn);
                        return BadRequest(json);
                    }
                }
                else
                {
                    // Any non-null role outside the three accepted names ends here.
                    var rtn = new { ReasonCode = "0", ReasonDesc = "You Don't Have The Right To Access" };
                    var json = JsonConvert.SerializeObject(rtn);
                    return BadRequest(json);
                }
            }
            catch (System.Exception)
            {
                // The exception itself is discarded; the caller only ever sees this fixed message
                // with ReasonCode "0".
                var rtn = new { ReasonCode = "0", ReasonDesc = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(rtn);
                return BadRequest(json);
            }
        }
    }
}
