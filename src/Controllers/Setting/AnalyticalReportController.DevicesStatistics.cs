/*
 * Serves a POST endpoint that returns paged per-period statistics for the custom parameters
 * attached to one analytical report's devices. The caller's role and action ids are looked up from
 * the sub claim of the bearer token, then the report id, time range and grouping are checked in a
 * fixed order. The range is cut into hourly, daily, monthly or yearly steps, the list of steps is
 * paged with skip and take, and each step on the page is matched against the MongoDB collection
 * for that grouping. Each matched document is joined with device, parameter and unit data from the
 * relational context into one result record. Replies are pre-serialized JSON text carrying Code 1
 * on success or Code 0 with a message on failure.
 */
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.Setting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers.Setting;

public partial class AnalyticalReportController : ControllerBase
{
    /// <summary>
    /// StartDateTime and EndDateTime are Unix epoch milliseconds read as UTC, and both bounds are
    /// inclusive. GroupBy must be exactly Hourly, Daily, Monthly or Yearly, compared
    /// case-sensitively. skip and take page the list of periods, not the records, and default to 0
    /// and 10. Any other GroupBy value passes validation but runs no branch, so the reply is Code 1
    /// with Count 0 and an empty ResultList.
    /// </summary>
    [Authorize(Policy = "ApiUser")]
    [HttpPost("GetAnalyticalReportDevicesStatistics")]
    public async Task<IActionResult> GetAnalyticalReportDevicesStatistics(long AnalyticalReportId, long? StartDateTime, long? EndDateTime, string GroupBy, int? skip, int? take)
    {
        // Any exception thrown inside this block, whether from token parsing, date parsing, a
        // database call or a null lookup result, is caught at the end and turned into the generic
        // Something Went Wrong reply, so no error detail reaches the client.
        try
        {
            // Only a header that begins with exactly "Bearer " yields a token. A missing header,
            // another scheme or a different casing leaves token empty, and ReadJwtToken throws on
            // an empty string, which ends in the catch block rather than in Not Authorized.
            var authHeader = Request.Headers["Authorization"].ToString();
            var token = "";
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
            {
                token = authHeader.Substring("Bearer ".Length).Trim();
            }
            var handler = new JwtSecurityTokenHandler();

            // ReadJwtToken parses the token's segments into a JwtSecurityToken so its claims can
            // be read; here it is used only to find the sub claim.
            var jwtSecurityToken = handler.ReadJwtToken(token);

            // The sub claim value is the key passed to both service lookups. If the token has no
            // sub claim, null is passed on to them.
            var result = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            // The role comes back as a plain name string and is compared by exact text below; a
            // null role stops the request with Not Authorized before any permission or input
            // check.
            var UserRole = UserCustomRoleIdsGetService.GetRole(result);

            // Action ids are fetched before the null role check, so this lookup runs even for
            // callers who are rejected next. The collection is consulted below only when the role
            // is not SuperAdmin.
            var permissionIds = UserCustomRoleIdsGetService.GetActionIds(result);

            if (UserRole == null)
            {
                var model1 = new
                {
                    Code = "0",
                    Message = "Not Authorized",
                };
                // Every failure reply in this method uses Code "0" and a Message, serialized to a
                // string and sent with a 400 status.
                var modelJson1 = JsonConvert.SerializeObject(model1);
                return BadRequest(modelJson1);
            }
            else
            {
                // Only these two role names may use the endpoint; any other non-null role skips to
                // the outer else and receives You Don't Have The Right To Access.
                if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without any action check. The other role must hold action
                    // id 12 among its permission ids, otherwise the reply is You Don't Have
                    // Permission.
                    if (UserRole == "SuperAdmin" || permissionIds.Contains(12))
                    {
                        // All four inputs are checked in one condition, and the nested chain below
                        // reports only the first failing one, in the order report id, start, end,
                        // grouping. A report id of 0 or below counts as missing, and an
                        // unrecognised GroupBy string is not rejected here.
                        if (AnalyticalReportId <= 0 || !StartDateTime.HasValue || !EndDateTime.HasValue || GroupBy == null)
                        {
                            if (AnalyticalReportId <= 0)
                            {
                                var model = new
                                {
                                    Code = "0",
                                    Message = "Analytical Report Id Is Required",
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                return BadRequest(modelJson);
                            }
                            else if (!StartDateTime.HasValue)
                            {
                                var model = new
                                {
                                    Code = "0",
                                    Message = " Start Date Time Is Required",
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                return BadRequest(modelJson);
                            }
                            else if (!EndDateTime.HasValue)
                            {
                                var model = new
                                {
                                    Code = "0",
                                    Message = "End Date Time Is Required",
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                return BadRequest(modelJson);
                            }
                            else if (GroupBy == null)
                            {
                                var model = new
                                {
                                    Code = "0",
                                    Message = "Duration Parameter Is Required",
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                return BadRequest(modelJson);
                            }
                            else
                            {
                                var model = new
                                {
                                    Code = "0",
                                    Message = "Invalid Credential",
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                return BadRequest(modelJson);
                            }
                        }
                        else
                        {
                            // Both bounds are converted to the UTC wall-clock time they encode,
                            // with DateTimeKind Unspecified; for example 1704067200000 becomes
                            // 01/01/2024 00:00. StartTime is advanced in place by whichever
                            // grouping loop runs.
                            var StartTime = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                            var EndTime = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;
                            // Count ends up as the total number of periods in the whole range
                            // before paging, so a client can compute how many pages exist. It
                            // stays 0 when GroupBy matches no branch or the range yields no step.
                            int? Count = 0;
                            // The report is loaded only to reject unknown ids with Invalid
                            // Credential; none of its fields are read afterward, and the parameter
                            // ids are fetched by a second query.
                            var requestedReport = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId).FirstOrDefault();
                            if (requestedReport == null)
                            {
                                var model = new
                                {
                                    Code = "0",
                                    Message = "Invalid Credential",
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                return BadRequest(modelJson);
                            }
                            else
                            {
                                // Collects result records for the current page of periods; exactly
                                // one grouping branch adds to it, and it is returned as
                                // ResultList.
                                var AllReportMqtt = new List<StatisticsForCustomParameters>();
                                // Walks from the report to its devices and from each device to its
                                // linked custom parameters, flattening their ids into one array.
                                // Every MongoDB query below captures this array to restrict
                                // documents to the report's parameters, so an empty array makes
                                // every query return nothing.
                                var ReportDeviceCustomParameterIds = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId).SelectMany(a => a.AnalyticalReportDevices).SelectMany(a => a.AnalyticalReportDeviceCustomParameters).Select(x => x.DeviceCustomParameters.Id).Where(x => x != null).ToArray();

                                // Hourly steps start at the exact start time rather than the top
                                // of the hour. With a start of 10:30 and an end of 12:00 the list
                                // is 10:30 and 11:30; 12:30 passes the end and stops the loop. A
                                // start after the end produces no steps.
                                if (GroupBy == "Hourly")
                                {
                                    var Timestamp = new List<string>();
                                    while (StartTime <= EndTime)
                                    {
                                        // Steps are stored as invariant-culture strings with
                                        // minute precision, so any seconds or milliseconds in the
                                        // start are lost once each string is parsed back.
                                        Timestamp.Add(StartTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        StartTime = StartTime.AddHours(1);
                                    }
                                    // The full list is built before paging, so Count covers the
                                    // whole range while only take steps are queried. With 48
                                    // hourly steps, skip 20 and take 10, Count is 48 and steps 21
                                    // to 30 are fetched.
                                    Count = Timestamp.Count();
                                    var PaginatedTimestamps = Timestamp.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Time in PaginatedTimestamps)
                                    {
                                        // Parsing the string back gives the step's start time,
                                        // truncated to the minute; its calendar parts pick the
                                        // stored documents and the value itself becomes the record
                                        // timestamp.
                                        var RequestedHour = DateTime.ParseExact(Time, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = RequestedHour.Year;
                                        int? RequestedHourMonth = RequestedHour.Month;
                                        int? RequestedHourDay = RequestedHour.Day;
                                        int? RequestedHourHour = RequestedHour.Hour;
                                        // Matching on the Year, Month, Day and Hour fields means a
                                        // step at 10:30 selects documents whose Hour is 10,
                                        // whatever the minutes of the step.
                                        var CustomParamterHourly = CustomParamterHourlyCollection.AsQueryable();
                                        if (RequestedHourYear != null && RequestedHourMonth != null && RequestedHourDay != null && RequestedHourHour != null)
                                        {
                                            CustomParamterHourly = CustomParamterHourly.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour);
                                        }
                                        // Keeps only documents whose DeviceCustomParameterId is
                                        // one of the report's parameter ids collected above.
                                        CustomParamterHourly = CustomParamterHourly.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                        // At most take documents are read for one period, or 10
                                        // when take is absent, regardless of how many parameters
                                        // the report has.
                                        CustomParamterHourly = CustomParamterHourly.Take(take ?? 10);
                                        var CustomParamterHourlyMqtt = CustomParamterHourly.ToList();
                                        // Records stop being added once the list already holds
                                        // take times the number of report parameters. With take 5
                                        // and 3 parameters the whole page is capped at 15 records,
                                        // shared across all of its periods.
                                        if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                        {
                                            foreach (var Mqtt in CustomParamterHourlyMqtt)
                                            {
                                                // Each MongoDB document costs two relational
                                                // queries, one for its owning device and one for the
                                                // parameter with its unit loaded through Include, so
                                                // the page size sets the number of database round
                                                // trips.
                                                var Devices = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                                var DeviceCustomParameters = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();
                                                // Checked again per document because a single period
                                                // can reach the cap partway through its documents.
                                                if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                                {
                                                    var record = new StatisticsForCustomParameters();
                                                    // The record time is the step's start read as UTC
                                                    // and returned as epoch milliseconds, the same scale
                                                    // the client sent; for the 10:30 example it is
                                                    // 10:30, not 10:00.
                                                    record.DateTime = new DateTimeOffset(RequestedHour, TimeSpan.Zero).ToUnixTimeMilliseconds(); ;
                                                    record.DeviceId = Devices.Id;
                                                    record.DeviceName = Devices.Name;
                                                    record.DeviceCustomParameterId = DeviceCustomParameters.Id;
                                                    record.DeviceCustomParameterName = DeviceCustomParameters.Name;
                                                    record.DeviceCustomParameterUomId = DeviceCustomParameters.Uoms.Id;
                                                    record.DeviceCustomParameterUomName = DeviceCustomParameters.Uoms.Name;
                                                    record.DeviceCustomParameterUomSymbol = DeviceCustomParameters.Uoms.Symbol;
                                                    // The statistics are copied from the stored document
                                                    // as they are; no aggregation happens in this
                                                    // method, and the stored Avg field becomes Average.
                                                    record.Count = Mqtt.Count;
                                                    record.Sum = Mqtt.Sum;
                                                    record.Average = Mqtt.Avg;
                                                    record.Min = Mqtt.Min;
                                                    record.Max = Mqtt.Max;
                                                    record.Variance = Mqtt.Variance;
                                                    record.StandardDeviation = Mqtt.StandardDeviation;
                                                    AllReportMqtt.Add(record);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Daily steps advance by whole days from the start time and keep
                                // its clock time. A start on 1 March at 18:00 with an end on 3
                                // March at 12:00 yields 1 and 2 March, because 3 March at 18:00
                                // passes the end.
                                if (GroupBy == "Daily")
                                {
                                    var Timestamp = new List<string>();
                                    while (StartTime <= EndTime)
                                    {
                                        Timestamp.Add(StartTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        StartTime = StartTime.AddDays(1);
                                    }
                                    // As in the hourly branch, Count is the number of day steps in
                                    // the whole range, while only the paged steps are queried.
                                    Count = Timestamp.Count();
                                    var PaginatedTimestamps = Timestamp.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Time in PaginatedTimestamps)
                                    {
                                        // Only Year, Month and Day are used to match the daily
                                        // collection, so the clock time carried in the step string
                                        // has no effect on which documents are found.
                                        var RequestedHour = DateTime.ParseExact(Time, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = RequestedHour.Year;
                                        int? RequestedHourMonth = RequestedHour.Month;
                                        int? RequestedHourDay = RequestedHour.Day;
                                        var CustomParamterDaily = CustomParamterDailyCollection.AsQueryable();
                                        if (RequestedHourYear != null && RequestedHourMonth != null && RequestedHourDay != null)
                                        {
                                            CustomParamterDaily = CustomParamterDaily.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay);
                                        }
                                        // Same parameter filter and per-period limit of take
                                        // documents as the hourly branch, applied to the daily
                                        // collection.
                                        CustomParamterDaily = CustomParamterDaily.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                        CustomParamterDaily = CustomParamterDaily.Take(take ?? 10);
                                        var CustomParamterHourlyMqtt = CustomParamterDaily.ToList();
                                        // Same cap of take times the parameter count as the hourly
                                        // branch, counted across all days on the page.
                                        if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                        {
                                            foreach (var Mqtt in CustomParamterHourlyMqtt)
                                            {
                                                var Devices = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                                var DeviceCustomParameters = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();
                                                if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                                {
                                                    var record = new StatisticsForCustomParameters();
                                                    // The timestamp is the day step's start including
                                                    // the start's clock time, so with an 18:00 start
                                                    // each record carries 18:00 of its day rather than
                                                    // midnight.
                                                    record.DateTime = new DateTimeOffset(RequestedHour, TimeSpan.Zero).ToUnixTimeMilliseconds(); ;
                                                    record.DeviceId = Devices.Id;
                                                    record.DeviceName = Devices.Name;
                                                    record.DeviceCustomParameterId = DeviceCustomParameters.Id;
                                                    record.DeviceCustomParameterName = DeviceCustomParameters.Name;
                                                    record.DeviceCustomParameterUomId = DeviceCustomParameters.Uoms.Id;
                                                    record.DeviceCustomParameterUomName = DeviceCustomParameters.Uoms.Name;
                                                    record.DeviceCustomParameterUomSymbol = DeviceCustomParameters.Uoms.Symbol;
                                                    record.Count = Mqtt.Count;
                                                    record.Sum = Mqtt.Sum;
                                                    record.Average = Mqtt.Avg;
                                                    record.Min = Mqtt.Min;
                                                    record.Max = Mqtt.Max;
                                                    record.Variance = Mqtt.Variance;
                                                    record.StandardDeviation = Mqtt.StandardDeviation;
                                                    AllReportMqtt.Add(record);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Months are compared through a running index Year*12+Month so the
                                // day of month cannot end the loop early. A start of 31 Jan 2024
                                // and an end of 1 Mar 2024 give indices 24289 to 24291; AddMonths
                                // clamps the day to 29 Feb and then 29 Mar, so three steps are
                                // listed. The epoch-millisecond check keeps a reversed range
                                // within one month from producing a step.
                                if (GroupBy == "Monthly")
                                {
                                    var Timestamp = new List<string>();
                                    while (StartDateTime <= EndDateTime && StartTime.Year * 12 + StartTime.Month <= EndTime.Year * 12 + EndTime.Month)
                                    {
                                        Timestamp.Add(StartTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        StartTime = StartTime.AddMonths(1);
                                    }
                                    // Count is the number of month steps in the range, before skip
                                    // and take are applied.
                                    Count = Timestamp.Count();
                                    var PaginatedTimestamps = Timestamp.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Time in PaginatedTimestamps)
                                    {
                                        // Only Year and Month pick the monthly document, so a day
                                        // clamped by AddMonths does not change the match.
                                        var RequestedHour = DateTime.ParseExact(Time, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = RequestedHour.Year;
                                        int? RequestedHourMonth = RequestedHour.Month;
                                        var CustomParamterMonthly = CustomParamterMonthlyCollection.AsQueryable();
                                        if (RequestedHourYear != null && RequestedHourMonth != null)
                                        {
                                            CustomParamterMonthly = CustomParamterMonthly.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth);
                                        }
                                        // The same parameter filter and per-period limit of take
                                        // documents apply to the monthly collection.
                                        CustomParamterMonthly = CustomParamterMonthly.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                        CustomParamterMonthly = CustomParamterMonthly.Take(take ?? 10);
                                        var CustomParamterMonthlyMqtt = CustomParamterMonthly.ToList();
                                        // The same page-wide cap of take times the parameter count
                                        // decides whether this month's documents are added.
                                        if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                        {
                                            foreach (var Mqtt in CustomParamterMonthlyMqtt)
                                            {
                                                var Devices = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                                var DeviceCustomParameters = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();
                                                if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                                {
                                                    var record = new StatisticsForCustomParameters();
                                                    // The returned time follows the stepped start, so in
                                                    // the example above the third record carries 29 Mar
                                                    // 2024 at the start's clock time rather than the
                                                    // first of the month.
                                                    record.DateTime = new DateTimeOffset(RequestedHour, TimeSpan.Zero).ToUnixTimeMilliseconds(); ;
                                                    record.DeviceId = Devices.Id;
                                                    record.DeviceName = Devices.Name;
                                                    record.DeviceCustomParameterId = DeviceCustomParameters.Id;
                                                    record.DeviceCustomParameterName = DeviceCustomParameters.Name;
                                                    record.DeviceCustomParameterUomId = DeviceCustomParameters.Uoms.Id;
                                                    record.DeviceCustomParameterUomName = DeviceCustomParameters.Uoms.Name;
                                                    record.DeviceCustomParameterUomSymbol = DeviceCustomParameters.Uoms.Symbol;
                                                    record.Count = Mqtt.Count;
                                                    record.Sum = Mqtt.Sum;
                                                    record.Average = Mqtt.Avg;
                                                    record.Min = Mqtt.Min;
                                                    record.Max = Mqtt.Max;
                                                    record.Variance = Mqtt.Variance;
                                                    record.StandardDeviation = Mqtt.StandardDeviation;
                                                    AllReportMqtt.Add(record);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Years are compared by number alone, so one step is made per
                                // calendar year touched by the range; 15 June 2022 to 1 January
                                // 2024 gives 2022, 2023 and 2024. The epoch-millisecond check
                                // again keeps a reversed range within the same year empty.
                                if (GroupBy == "Yearly")
                                {
                                    var Timestamp = new List<string>();
                                    while (StartDateTime <= EndDateTime && StartTime.Year <= EndTime.Year)
                                    {
                                        Timestamp.Add(StartTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        StartTime = StartTime.AddYears(1);
                                    }
                                    // Count is the number of year steps in the range, before
                                    // paging.
                                    Count = Timestamp.Count();
                                    var PaginatedTimestamps = Timestamp.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Time in PaginatedTimestamps)
                                    {
                                        // The yearly document is chosen by its Year field alone;
                                        // the month and day of the step only appear in the
                                        // returned timestamp.
                                        var RequestedHour = DateTime.ParseExact(Time, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = RequestedHour.Year;
                                        var CustomParamterYearly = CustomParamterYearlyCollection.AsQueryable();
                                        if (RequestedHourYear != null)
                                        {
                                            CustomParamterYearly = CustomParamterYearly.Where(x => x.Year == RequestedHourYear);
                                        }
                                        // The same parameter filter and per-period limit of take
                                        // documents apply to the yearly collection.
                                        CustomParamterYearly = CustomParamterYearly.Where(x => ReportDeviceCustomParameterIds.Any(Id => Id == x.DeviceCustomParameterId));
                                        CustomParamterYearly = CustomParamterYearly.Take(take ?? 10);
                                        var CustomParamterYearlyMqtt = CustomParamterYearly.ToList();
                                        // The same page-wide cap of take times the parameter count
                                        // decides whether this year's documents are added.
                                        if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                        {
                                            foreach (var Mqtt in CustomParamterYearlyMqtt)
                                            {
                                                var Devices = context.DeviceCustomParameters.Where(x => x.Id == Mqtt.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                                var DeviceCustomParameters = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceCustomParameterId).FirstOrDefault();
                                                if (!(AllReportMqtt.Count >= take * ReportDeviceCustomParameterIds.Length))
                                                {
                                                    var record = new StatisticsForCustomParameters();
                                                    // The record time is the yearly step's start, so for
                                                    // the example above each record carries 15 June of
                                                    // its year at the start's clock time.
                                                    record.DateTime = new DateTimeOffset(RequestedHour, TimeSpan.Zero).ToUnixTimeMilliseconds(); ;
                                                    record.DeviceId = Devices.Id;
                                                    record.DeviceName = Devices.Name;
                                                    record.DeviceCustomParameterId = DeviceCustomParameters.Id;
                                                    record.DeviceCustomParameterName = DeviceCustomParameters.Name;
                                                    record.DeviceCustomParameterUomId = DeviceCustomParameters.Uoms.Id;
                                                    record.DeviceCustomParameterUomName = DeviceCustomParameters.Uoms.Name;
                                                    record.DeviceCustomParameterUomSymbol = DeviceCustomParameters.Uoms.Symbol;
                                                    record.Count = Mqtt.Count;
                                                    record.Sum = Mqtt.Sum;
                                                    record.Average = Mqtt.Avg;
                                                    record.Min = Mqtt.Min;
                                                    record.Max = Mqtt.Max;
                                                    record.Variance = Mqtt.Variance;
                                                    record.StandardDeviation = Mqtt.StandardDeviation;
                                                    AllReportMqtt.Add(record);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Count gives all periods in the range, while ResultList holds
                                // only records for the paged periods; a period with no stored
                                // document for some parameter simply contributes fewer records.
                                var model = new
                                {
                                    Code = "1",
                                    Count,
                                    ResultList = AllReportMqtt
                                };
                                var modelJson = JsonConvert.SerializeObject(model);
                                // Success is the only 200 reply; its body is the serialized JSON
                                // text, with Code "1" marking success.
                                return Ok(modelJson);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the role is Digital Monitoring And Analytics but its
                        // permission ids do not contain action id 12.
                        var model = new
                        {
                            Code = "0",
                            Message = "You Don't Have Permission",
                        };
                        var modelJson = JsonConvert.SerializeObject(model);
                        return BadRequest(modelJson);
                    }
                }
                else
                {
                    // Any non-null role other than the two allowed names lands here, before any
                    // input is validated.
                    var model2 = new
                    {
                        Code = "0",
                        Message = "You Don't Have The Right To Access",
                    };
                    var modelJson2 = JsonConvert.SerializeObject(model2);
                    return BadRequest(modelJson2);
                }
            }
        }
        catch (Exception)
        {
            // The caught exception is discarded, so every failure inside the try block yields the
            // same 400 reply and the cause is not visible to the client.
            var model = new
            {
                Code = "0",
                Message = "Something Went Wrong",
            };
            var modelJson = JsonConvert.SerializeObject(model);
            return BadRequest(modelJson);
        }
    }
}
