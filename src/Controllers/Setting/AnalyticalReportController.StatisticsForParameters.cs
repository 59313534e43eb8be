/*
 * Serves a POST endpoint that reports per-interval statistics for requested device parameters,
 * converting each row into a unit the caller chooses. Access works as in the custom-parameter
 * report: the sub claim of the bearer token gives the user id, whose role must be one of three
 * names and, unless SuperAdmin, whose action ids must include 11. The start and end
 * Unix-millisecond times are split into hourly, daily, monthly or yearly interval starts, counted
 * into Count and paged with skip and take, and each interval in the page queries the matching
 * MongoDB collection by its calendar fields and the requested ids. Each document then gets its
 * device, parameter and stored unit from the EF context, plus the caller's target unit for that
 * parameter. When a UomConversions row links the two units, a linear rate or an expression is
 * applied to the document's statistics. Responses are already-serialized JSON text carrying either
 * ResponseCode "1" with Count and Records, or "0" with ResponseMSG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Models.Setting;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// The body's AnalyticalReportLiveDeviceParameters entries give both the parameter ids to
        /// report and, per parameter, the DeviceParameterUomId to convert into. StartDateTime and
        /// EndDateTime are Unix milliseconds, and GroupBy is "Hourly", "Daily", "Monthly" or
        /// "Yearly". Skip and take page over intervals, with defaults 0 and 10.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost("GetStatisticsForParameters")]
        public async Task<IActionResult> GetStatisticsForParameters(long? StartDateTime, long? EndDateTime, string? GroupBy, [FromBody] LiveStatisticsForDeviceParameters LiveStatisticsForDeviceParameters, int? skip, int? take)
        {
            // Anything thrown inside, including token parsing, database errors and expression
            // evaluation failures, is answered by the catch at the end with a fixed "Something
            // Went Wrong" message.
            try
            {
                string token = string.Empty;

                string authorizationHeader = Request.Headers["Authorization"].ToString();
                // The "Bearer " prefix is matched case-sensitively, together with its space; any
                // other header leaves token empty.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken parses without verifying the signature or expiry, and it throws on
                // an empty or malformed token, which sends a request without a bearer header to
                // the generic error.
                var jsonToken = handler.ReadJwtToken(token);
                // The first "sub" claim gives the user id; without one, userId is null and is
                // passed on as is.
                var userId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var UserRoleName = UserCustomRoleIdsGetService.GetRole(userId);
                // RoleIds holds what GetActionIds returns for the user, and the permission check
                // below looks for 11 in it.
                var RoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);


                // A user with no role is refused before any input is checked. Error bodies in this
                // endpoint use ResponseCode and ResponseMSG rather than the ReasonCode and
                // ReasonDesc keys of the custom-parameter report.
                if (UserRoleName == null)
                {
                    var InvalidErorr = new { ResponseCode = "0", ResponseMSG = "Not Authorized" };
                    string InvalidResponse = JsonConvert.SerializeObject(InvalidErorr);
                    return BadRequest(InvalidResponse);
                }
                else
                {
                    // Only these three role names continue; any other role gets "You Don't Have
                    // The Right To Access".
                    if (UserRoleName == "SuperAdmin" || UserRoleName == "Monitoring System" || UserRoleName == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin needs no action id; the other two roles need 11 among their
                        // action ids, otherwise they get "You Don't Have Permission".
                        if (UserRoleName == "SuperAdmin" || RoleIds.Contains(11L)) // Report View
                        {
                            // The first missing input wins, checked in the order start, end,
                            // GroupBy.
                            if (StartDateTime == null || EndDateTime == null || GroupBy == null)
                            {
                                if (StartDateTime == null)
                                {
                                    var ErorrParamer = new { ResponseCode = "0", ResponseMSG = "Start Date Time Is Required" };
                                    string ParamereErorrResponse = JsonConvert.SerializeObject(ErorrParamer);
                                    return BadRequest(ParamereErorrResponse);
                                }
                                else if (EndDateTime == null)
                                {
                                    var ErorrParamer = new { ResponseCode = "0", ResponseMSG = "End Date Time Is Required" };
                                    string ParamereErorrResponse = JsonConvert.SerializeObject(ErorrParamer);
                                    return BadRequest(ParamereErorrResponse);
                                }
                                else if (GroupBy == null)
                                {
                                    var ErorrParamer = new { ResponseCode = "0", ResponseMSG = "Duration Parameter Is Required" };
                                    string ParamereErorrResponse = JsonConvert.SerializeObject(ErorrParamer);
                                    return BadRequest(ParamereErorrResponse);
                                }
                                else
                                {
                                    var InvalidErorr = new { ResponseCode = "0", ResponseMSG = "Invalid Credential" };
                                    string InvalidResponse = JsonConvert.SerializeObject(InvalidErorr);
                                    return BadRequest(InvalidResponse);
                                }
                            }
                            else
                            {
                                // Both times become UTC clock values with an unspecified kind.
                                // StartDateTimes is then advanced in place by whichever interval
                                // loop runs, while the nullable originals stay unchanged for the
                                // millisecond comparison in the monthly and yearly loops.
                                DateTime StartDateTimes = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime, EndDateTimes = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;
                                // Count is the number of generated intervals, the total a client
                                // pages against, and it stays 0 for an unrecognised GroupBy.
                                var Count = 0;
                                var Records = new List<StatisticsForParameters>();


                                // The array is null when the body has no entries list; otherwise
                                // it holds the requested parameter ids in body order. The queries
                                // keep only documents whose DeviceParameterId appears here.
                                var ReportDeviceParameterIds = LiveStatisticsForDeviceParameters.AnalyticalReportLiveDeviceParameters?.Select(x => x.DeviceParameterId)?.ToArray();

                                // A GroupBy outside the four handled strings runs no branch and
                                // returns ResponseCode "1" with Count 0 and no records.
                                if (GroupBy == "Hourly")
                                {
                                    var Hours = new List<string>();
                                    // Hourly stepping is inclusive: 00:00 to 23:00 on one day
                                    // yields 24 interval starts, and an end earlier than the start
                                    // yields none.
                                    for (; StartDateTimes <= EndDateTimes; StartDateTimes = StartDateTimes.AddHours(1))
                                    {
                                        // Formatting to minutes drops seconds and milliseconds, so
                                        // a start at 08:20:45 becomes 08:20. The invariant culture
                                        // keeps the "/" and ":" separators literal for the exact
                                        // parse below.
                                        Hours.Add(StartDateTimes.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                    }
                                    Count = Hours.Count();
                                    // Skip and take slice the intervals, so 24 intervals with skip
                                    // 20 and take 10 leave 4 to query.
                                    var PagedDates = Hours.Skip(skip ?? 0).Take(take ?? 10);

                                    foreach (var ReqeuestedHourDate in PagedDates)
                                    {
                                        // The parsed start supplies the bucket's calendar fields
                                        // and the reported DateTime for every record of this
                                        // interval.
                                        DateTime dateTime = DateTime.ParseExact(ReqeuestedHourDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = dateTime.Year;
                                        int? RequestedHourMonth = dateTime.Month;
                                        int? RequestedHourDay = dateTime.Day;
                                        int? RequestedHourHour = dateTime.Hour;

                                        // The query matches the hourly documents for this UTC
                                        // year, month, day and hour whose parameter id was
                                        // requested, and returns at most take documents (10 by
                                        // default) per interval.
                                        var MqttRecords = ParamterHourlyCollection.AsQueryable()
                                                                                    .Where(
                                                                                               x => x.Year == RequestedHourYear
                                                                                            && x.Month == RequestedHourMonth
                                                                                            && x.Day == RequestedHourDay
                                                                                            && x.Hour == RequestedHourHour
                                                                                            )
                                                                                    .Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId))
                                                                                    .Take(take ?? 10)
                                                       .ToList();
                                        // With take given, once Records holds take times the
                                        // number of requested ids, each remaining interval is
                                        // skipped right after its query; take 5 with 2 ids stops
                                        // at 10 records.
                                        if (Records.Count >= take * ReportDeviceParameterIds?.Length) { continue; }

                                        foreach (var Mqtt in MqttRecords)
                                        {
                                            // The device owning the parameter, read through its
                                            // Devices navigation, supplies DeviceId and
                                            // DeviceName.
                                            var RequestedDevice = context.DeviceParameters
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Devices)
                                                                .FirstOrDefault();
                                            // The parameter row supplies the reported id and name;
                                            // its Uoms is loaded here, but the unit reported comes
                                            // from ToUom.
                                            var RequestedDeviceParameter = context.DeviceParameters
                                                                .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .FirstOrDefault();
                                            // The target unit is taken from the first body entry
                                            // for this parameter; if that entry carries no unit
                                            // id, ToUomId stays null and ToUom below keeps its
                                            // blank default.
                                            long? ToUomId = LiveStatisticsForDeviceParameters.AnalyticalReportLiveDeviceParameters.Where(x => x.DeviceParameterId == Mqtt.DeviceParameterId).Select(x => x.DeviceParameterUomId).FirstOrDefault();

                                            // FromUom is the unit the stored statistics are in,
                                            // the parameter's own Uoms, and it is null when the
                                            // parameter has none.
                                            var FromUom = context.DeviceParameters
                                                               .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Uoms)
                                                                .FirstOrDefault();

                                            // A fresh Uom stands for "no target requested". A
                                            // requested id with no Uoms row makes FirstOrDefault
                                            // return null, which skips the conversion below.
                                            Uom ToUom = new Uom();
                                            if (ToUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == ToUomId).FirstOrDefault();
                                            }

                                            // These are working copies of the document's
                                            // statistics; each is replaced only if a conversion
                                            // applies.
                                            double? sum = Mqtt.Sum ?? default;
                                            double? avg = Mqtt.Avg ?? default;
                                            double? min = Mqtt.Min ?? default;
                                            double? max = Mqtt.Max ?? default;
                                            double? var = Mqtt.Variance ?? default;
                                            double? std = Mqtt.StandardDeviation ?? default;
                                            // Conversion runs only when both units are known and
                                            // differ; the same unit on both sides passes the
                                            // values through.
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    // Both lookups read the same FromUomId-ToUomId row.
                                                    // With no such row both come back null, neither
                                                    // branch matches, and the values are reported
                                                    // unconverted, as they also are when a row sets both
                                                    // fields.
                                                    var conversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // A rate-only row scales linearly. With rate 1000,
                                                    // sum 12, avg 2.5, min 2, max 3, variance 0.04 and
                                                    // standard deviation 0.2 become 12000, 2500, 2000,
                                                    // 3000, 40000 and 200. Variance is in squared units,
                                                    // so it takes the rate twice.
                                                    if (conversionRate != null && Expression == null)
                                                    {
                                                        sum = sum * conversionRate;
                                                        avg = avg * conversionRate;
                                                        min = min * conversionRate;
                                                        max = max * conversionRate;
                                                        var = var * conversionRate * conversionRate;
                                                        std = std * conversionRate;
                                                    }

                                                    else if (conversionRate == null && Expression != null)
                                                    {
                                                        // An expression-only row is applied by text
                                                        // substitution: every "@Value" is replaced with the
                                                        // number printed in the invariant culture, so the
                                                        // decimal point is always ".", and the result is
                                                        // evaluated below.
                                                        string expressionfOrAverage = Expression.Replace("@Value", Convert.ToString(avg, CultureInfo.InvariantCulture));
                                                        string expressionfOrMin = Expression.Replace("@Value", Convert.ToString(min, CultureInfo.InvariantCulture));
                                                        string expressionfOrMax = Expression.Replace("@Value", Convert.ToString(max, CultureInfo.InvariantCulture));
                                                        // Sum, variance and standard deviation are not readings: the expression's offset goes
                                                        // into the sum once per reading and not into the spread, so only its scale applies.
                                                        string expressionfOrZero = Expression.Replace("@Value", "0");
                                                        string expressionfOrOne = Expression.Replace("@Value", "1");




                                                        var table = new System.Data.DataTable();
                                                        double AverageResult = Convert.ToDouble(table.Compute(expressionfOrAverage, string.Empty));
                                                        double MinResult = Convert.ToDouble(table.Compute(expressionfOrMin, string.Empty));
                                                        double MaxResult = Convert.ToDouble(table.Compute(expressionfOrMax, string.Empty));
                                                        double OffsetResult = Convert.ToDouble(table.Compute(expressionfOrZero, string.Empty));
                                                        // Evaluating at 0 and at 1 recovers the expression's
                                                        // straight-line form: for "@Value * 1.8 + 32" the
                                                        // offset is 32 and the scale is 33.8 - 32 = 1.8,
                                                        // which describes the expression exactly only when
                                                        // it is linear in @Value.
                                                        double ScaleResult = Convert.ToDouble(table.Compute(expressionfOrOne, string.Empty)) - OffsetResult;
                                                        // Sum gets the offset once per reading: with Count 5
                                                        // and sum 100 (average 20), 100 × 1.8 + 5 × 32 =
                                                        // 340, which equals five converted readings
                                                        // averaging 68.
                                                        sum = sum * ScaleResult + Mqtt.Count * OffsetResult;
                                                        avg = AverageResult;
                                                        min = MinResult;
                                                        max = MaxResult;
                                                        // Spread ignores the offset: variance 4 becomes 4 ×
                                                        // 1.8 × 1.8 = 12.96, and standard deviation 2
                                                        // becomes 3.6. Math.Abs keeps the deviation
                                                        // non-negative when the scale is negative.
                                                        var = var * ScaleResult * ScaleResult;
                                                        std = std * Math.Abs(ScaleResult);

                                                    }
                                                }


                                            }

                                            // This check runs again per document, so the last
                                            // interval fetched cannot push Records past take times
                                            // the id count; skipped documents have still had their
                                            // lookups and conversion run.
                                            if (Records.Count >= take * ReportDeviceParameterIds?.Length)
                                            {
                                                continue;
                                            }

                                            StatisticsForParameters Report = new StatisticsForParameters();
                                            // The unspecified-kind interval start is read as UTC,
                                            // so the reported time is the requested start advanced
                                            // by whole hours, minus seconds.
                                            Report.DateTime = new DateTimeOffset(dateTime, TimeSpan.Zero).ToUnixTimeMilliseconds();
                                            Report.DeviceId = RequestedDevice.Id;
                                            Report.DeviceName = RequestedDevice.Name;
                                            Report.DeviceParameterId = RequestedDeviceParameter.Id;
                                            Report.DeviceParameterName = RequestedDeviceParameter.Name;
                                            // The unit fields describe the target unit, not the
                                            // parameter's stored one; with a blank ToUom they
                                            // carry that default Uom's values.
                                            Report.DeviceParameterUomId = ToUom.Id;
                                            Report.DeviceParameterUomName = ToUom.Name;
                                            Report.DeviceParameterUomSymbol = ToUom.Symbol;
                                            // Count is copied as stored, since a unit conversion
                                            // does not change how many readings the bucket holds.
                                            Report.Count = Mqtt.Count;
                                            Report.Sum = sum;
                                            Report.Average = avg;
                                            Report.Min = min;
                                            Report.Max = max;
                                            Report.Variance = var;
                                            Report.StandardDeviation = std;
                                            Records.Add(Report);
                                        }

                                    }
                                }

                                else if (GroupBy == "Daily")
                                {
                                    // Daily intervals step a whole day at a time from the start's
                                    // own time of day, so a start at 06:30 lists 06:30 on each day
                                    // through the end.
                                    var Days = new List<string>();
                                    for (; StartDateTimes <= EndDateTimes; StartDateTimes = StartDateTimes.AddDays(1))
                                    {
                                        Days.Add(StartDateTimes.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                    }

                                    Count = Days.Count();
                                    // Count keeps every day in range, while only the slice chosen
                                    // by skip and take (default 0 and 10) is queried.
                                    var PagedDates = Days.Skip(skip ?? 0).Take(take ?? 10);

                                    foreach (var ReqeuestedHourDate in PagedDates)
                                    {
                                        DateTime dateTime = DateTime.ParseExact(ReqeuestedHourDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = dateTime.Year;
                                        int? RequestedHourMonth = dateTime.Month;
                                        int? RequestedHourDay = dateTime.Day;


                                        // Daily documents match on UTC year, month and day with no
                                        // hour, so the interval's time of day does not affect
                                        // which document is returned.
                                        var MqttRecords = ParamterDailyCollection.AsQueryable()
                                                                                            .Where(
                                                                                                       x => x.Year == RequestedHourYear
                                                                                                    && x.Month == RequestedHourMonth
                                                                                                    && x.Day == RequestedHourDay
                                                                                            )
                                                                                    .Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId))
                                                                                    .Take(take ?? 10)
                                                                                    .ToList();

                                        // This is the same take-times-ids cap as in the hourly
                                        // branch, tested before the documents are processed.
                                        if (Records.Count >= take * ReportDeviceParameterIds?.Length) { continue; }
                                        foreach (var Mqtt in MqttRecords)
                                        {
                                            var RequestedDevice = context.DeviceParameters
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Devices)
                                                                .FirstOrDefault();
                                            var RequestedDeviceParameter = context.DeviceParameters
                                                                .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .FirstOrDefault();
                                            // Each record looks up its own target unit, so
                                            // parameters in one request may be converted into
                                            // different units.
                                            long? ToUomId = LiveStatisticsForDeviceParameters.AnalyticalReportLiveDeviceParameters.Where(x => x.DeviceParameterId == Mqtt.DeviceParameterId).Select(x => x.DeviceParameterUomId).FirstOrDefault();

                                            var FromUom = context.DeviceParameters
                                                               .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Uoms)
                                                                .FirstOrDefault();

                                            // The blank default Uom is kept when the body gives no
                                            // target unit for this parameter.
                                            Uom ToUom = new Uom();
                                            if (ToUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == ToUomId).FirstOrDefault();
                                            }

                                            double? sum = Mqtt.Sum ?? default;
                                            double? avg = Mqtt.Avg ?? default;
                                            double? min = Mqtt.Min ?? default;
                                            double? max = Mqtt.Max ?? default;
                                            double? var = Mqtt.Variance ?? default;
                                            double? std = Mqtt.StandardDeviation ?? default;
                                            // This is the same guard as in the hourly branch: a
                                            // unit missing on either side leaves the statistics
                                            // unconverted.
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    var conversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // As another rate example, rate 0.001 turns avg 2500
                                                    // into 2.5 and variance 40000 into 0.04, the same
                                                    // factor applied twice.
                                                    if (conversionRate != null && Expression == null)
                                                    {
                                                        sum = sum * conversionRate;
                                                        avg = avg * conversionRate;
                                                        min = min * conversionRate;
                                                        max = max * conversionRate;
                                                        var = var * conversionRate * conversionRate;
                                                        std = std * conversionRate;
                                                    }

                                                    else if (conversionRate == null && Expression != null)
                                                    {
                                                        // Average, minimum and maximum are single values, so
                                                        // they pass through the expression directly.
                                                        string expressionfOrAverage = Expression.Replace("@Value", Convert.ToString(avg, CultureInfo.InvariantCulture));
                                                        string expressionfOrMin = Expression.Replace("@Value", Convert.ToString(min, CultureInfo.InvariantCulture));
                                                        string expressionfOrMax = Expression.Replace("@Value", Convert.ToString(max, CultureInfo.InvariantCulture));
                                                        // Sum, variance and standard deviation are not readings: the expression's offset goes
                                                        // into the sum once per reading and not into the spread, so only its scale applies.
                                                        string expressionfOrZero = Expression.Replace("@Value", "0");
                                                        string expressionfOrOne = Expression.Replace("@Value", "1");




                                                        var table = new System.Data.DataTable();
                                                        double AverageResult = Convert.ToDouble(table.Compute(expressionfOrAverage, string.Empty));
                                                        double MinResult = Convert.ToDouble(table.Compute(expressionfOrMin, string.Empty));
                                                        double MaxResult = Convert.ToDouble(table.Compute(expressionfOrMax, string.Empty));
                                                        // For "@Value * 2 - 5" the offset is -5 and the
                                                        // scale is -3 - (-5) = 2. With Count 4, sum 40 and
                                                        // avg 10, avg becomes 15 and sum becomes 40 × 2 + 4
                                                        // × (-5) = 60, which is 4 × 15.
                                                        double OffsetResult = Convert.ToDouble(table.Compute(expressionfOrZero, string.Empty));
                                                        double ScaleResult = Convert.ToDouble(table.Compute(expressionfOrOne, string.Empty)) - OffsetResult;
                                                        sum = sum * ScaleResult + Mqtt.Count * OffsetResult;
                                                        avg = AverageResult;
                                                        min = MinResult;
                                                        max = MaxResult;
                                                        // With scale 2, variance 9 becomes 36 and standard
                                                        // deviation 3 becomes 6. For "10 - @Value" the scale
                                                        // is -1, so variance 9 and standard deviation 3 stay
                                                        // as they are.
                                                        var = var * ScaleResult * ScaleResult;
                                                        std = std * Math.Abs(ScaleResult);

                                                    }
                                                }


                                            }

                                            // This per-document cap check works as in the hourly
                                            // branch, so Records never exceeds take times the
                                            // requested ids when take is given.
                                            if (Records.Count >= take * ReportDeviceParameterIds?.Length)
                                            {
                                                continue;
                                            }

                                            StatisticsForParameters Report = new StatisticsForParameters();
                                            // The reported time is the interval's start read as
                                            // UTC, including the start's time of day rather than
                                            // midnight.
                                            Report.DateTime = new DateTimeOffset(dateTime, TimeSpan.Zero).ToUnixTimeMilliseconds();
                                            Report.DeviceId = RequestedDevice.Id;
                                            Report.DeviceName = RequestedDevice.Name;
                                            Report.DeviceParameterId = RequestedDeviceParameter.Id;
                                            Report.DeviceParameterName = RequestedDeviceParameter.Name;
                                            Report.DeviceParameterUomId = ToUom.Id;
                                            Report.DeviceParameterUomName = ToUom.Name;
                                            Report.DeviceParameterUomSymbol = ToUom.Symbol;
                                            Report.Count = Mqtt.Count;
                                            Report.Sum = sum;
                                            Report.Average = avg;
                                            Report.Min = min;
                                            Report.Max = max;
                                            Report.Variance = var;
                                            Report.StandardDeviation = std;
                                            Records.Add(Report);
                                        }

                                    }
                                }
                                else if (GroupBy == "Monthly")
                                {
                                    var Months = new List<string>();
                                    // The loop runs while the raw millisecond start is not after
                                    // the end and the running month (year × 12 + month) has not
                                    // passed the end's month, so a start on the 20th and an end on
                                    // the 5th of the following month give two intervals.
                                    for (; StartDateTime <= EndDateTime && StartDateTimes.Year * 12 + StartDateTimes.Month <= EndDateTimes.Year * 12 + EndDateTimes.Month; StartDateTimes = StartDateTimes.AddMonths(1))
                                    {
                                        // AddMonths in the loop header keeps the day where
                                        // possible and clamps to a shorter month's last day, after
                                        // which the earlier day persists. The reported dates show
                                        // that day, while the query uses only year and month.
                                        Months.Add(StartDateTimes.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                    }

                                    Count = Months.Count();
                                    // Skip and take slice the months, so 14 months with skip 10
                                    // and the default take leave 4.
                                    var PagedDates = Months.Skip(skip ?? 0).Take(take ?? 10);

                                    foreach (var ReqeuestedHourDate in PagedDates)
                                    {
                                        DateTime dateTime = DateTime.ParseExact(ReqeuestedHourDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = dateTime.Year;
                                        int? RequestedHourMonth = dateTime.Month;


                                        // Monthly documents match on UTC year and month only, plus
                                        // the id filter, with at most take documents per month.
                                        var MqttRecords = ParamterMonthlyCollection.AsQueryable()
                                                                                          .Where(
                                                                                                     x => x.Year == RequestedHourYear
                                                                                                  && x.Month == RequestedHourMonth
                                                                                          )
                                                                                    .Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId))
                                                                                        .Take(take ?? 10)
                                                                                        .ToList();

                                        // Once the cap is reached, later months are still queried
                                        // but contribute nothing.
                                        if (Records.Count >= take * ReportDeviceParameterIds?.Length) { continue; }

                                        foreach (var Mqtt in MqttRecords)
                                        {
                                            var RequestedDevice = context.DeviceParameters
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Devices)
                                                                .FirstOrDefault();
                                            var RequestedDeviceParameter = context.DeviceParameters
                                                                .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .FirstOrDefault();
                                            // This is the target unit for this record's parameter,
                                            // taken from the first matching body entry.
                                            long? ToUomId = LiveStatisticsForDeviceParameters.AnalyticalReportLiveDeviceParameters.Where(x => x.DeviceParameterId == Mqtt.DeviceParameterId).Select(x => x.DeviceParameterUomId).FirstOrDefault();

                                            var FromUom = context.DeviceParameters
                                                               .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Uoms)
                                                                .FirstOrDefault();

                                            // The blank default unit is replaced only when the
                                            // body names a target.
                                            Uom ToUom = new Uom();
                                            if (ToUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == ToUomId).FirstOrDefault();
                                            }

                                            double? sum = Mqtt.Sum ?? default;
                                            double? avg = Mqtt.Avg ?? default;
                                            double? min = Mqtt.Min ?? default;
                                            double? max = Mqtt.Max ?? default;
                                            double? var = Mqtt.Variance ?? default;
                                            double? std = Mqtt.StandardDeviation ?? default;
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    var conversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // Rate-only rows scale avg, min, max, sum and
                                                    // deviation once and variance twice; rows with both
                                                    // or neither field leave the values as stored.
                                                    if (conversionRate != null && Expression == null)
                                                    {
                                                        sum = sum * conversionRate;
                                                        avg = avg * conversionRate;
                                                        min = min * conversionRate;
                                                        max = max * conversionRate;
                                                        var = var * conversionRate * conversionRate;
                                                        std = std * conversionRate;
                                                    }

                                                    else if (conversionRate == null && Expression != null)
                                                    {
                                                        // Substitution uses the invariant culture, so a
                                                        // value like 0.5 is written with "." whatever the
                                                        // server culture.
                                                        string expressionfOrAverage = Expression.Replace("@Value", Convert.ToString(avg, CultureInfo.InvariantCulture));
                                                        string expressionfOrMin = Expression.Replace("@Value", Convert.ToString(min, CultureInfo.InvariantCulture));
                                                        string expressionfOrMax = Expression.Replace("@Value", Convert.ToString(max, CultureInfo.InvariantCulture));
                                                        // Sum, variance and standard deviation are not readings: the expression's offset goes
                                                        // into the sum once per reading and not into the spread, so only its scale applies.
                                                        string expressionfOrZero = Expression.Replace("@Value", "0");
                                                        string expressionfOrOne = Expression.Replace("@Value", "1");




                                                        var table = new System.Data.DataTable();
                                                        double AverageResult = Convert.ToDouble(table.Compute(expressionfOrAverage, string.Empty));
                                                        double MinResult = Convert.ToDouble(table.Compute(expressionfOrMin, string.Empty));
                                                        double MaxResult = Convert.ToDouble(table.Compute(expressionfOrMax, string.Empty));
                                                        // Offset and scale come from evaluating the
                                                        // expression at 0 and at 1. For "@Value / 4 + 1"
                                                        // they are 1 and 0.25, so sum 80 over Count 8
                                                        // becomes 80 × 0.25 + 8 = 28, matching avg 10
                                                        // converted to 3.5 across 8 readings.
                                                        double OffsetResult = Convert.ToDouble(table.Compute(expressionfOrZero, string.Empty));
                                                        double ScaleResult = Convert.ToDouble(table.Compute(expressionfOrOne, string.Empty)) - OffsetResult;
                                                        sum = sum * ScaleResult + Mqtt.Count * OffsetResult;
                                                        avg = AverageResult;
                                                        min = MinResult;
                                                        max = MaxResult;
                                                        var = var * ScaleResult * ScaleResult;
                                                        std = std * Math.Abs(ScaleResult);

                                                    }
                                                }


                                            }

                                            // This is the per-document cap, as in the other
                                            // branches.
                                            if (Records.Count >= take * ReportDeviceParameterIds?.Length)
                                            {
                                                continue;
                                            }

                                            StatisticsForParameters Report = new StatisticsForParameters();
                                            // Monthly rows report the interval start, which
                                            // carries the day and time of the request's start, not
                                            // the first of the month.
                                            Report.DateTime = new DateTimeOffset(dateTime, TimeSpan.Zero).ToUnixTimeMilliseconds();
                                            Report.DeviceId = RequestedDevice.Id;
                                            Report.DeviceName = RequestedDevice.Name;
                                            Report.DeviceParameterId = RequestedDeviceParameter.Id;
                                            Report.DeviceParameterName = RequestedDeviceParameter.Name;
                                            Report.DeviceParameterUomId = ToUom.Id;
                                            Report.DeviceParameterUomName = ToUom.Name;
                                            Report.DeviceParameterUomSymbol = ToUom.Symbol;
                                            Report.Count = Mqtt.Count;
                                            Report.Sum = sum;
                                            Report.Average = avg;
                                            Report.Min = min;
                                            Report.Max = max;
                                            Report.Variance = var;
                                            Report.StandardDeviation = std;
                                            Records.Add(Report);
                                        }

                                    }
                                }
                                else if (GroupBy == "Yearly")
                                {
                                    var Years = new List<string>();
                                    // Only the year numbers are compared, so a start and end in
                                    // the same year give one interval and a span across three
                                    // calendar years gives three. A start after the end in
                                    // milliseconds gives none.
                                    for (; StartDateTime <= EndDateTime && StartDateTimes.Year <= EndDateTimes.Year; StartDateTimes = StartDateTimes.AddYears(1))
                                    {
                                        // AddYears keeps month, day and time, moving a leap-day
                                        // start back one day in non-leap years.
                                        Years.Add(StartDateTimes.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                    }

                                    Count = Years.Count();
                                    // Count is the number of years, and skip and take (default 0
                                    // and 10) choose which years are queried.
                                    var PagedDates = Years.Skip(skip ?? 0).Take(take ?? 10);


                                    foreach (var ReqeuestedYearDate in PagedDates)
                                    {
                                        DateTime dateTime = DateTime.ParseExact(ReqeuestedYearDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = dateTime.Year;


                                        // Yearly documents match on the UTC year and the requested
                                        // ids, at most take per year.
                                        var MqttRecords = ParamterYearlyCollection.AsQueryable()
                                                                                          .Where(
                                                                                                     x => x.Year == RequestedHourYear
                                                                                          )
                                                                                    .Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId))
                                                                                        .Take(take ?? 10)
                                                                                        .ToList();


                                        // The cap is checked before this year's documents are
                                        // processed.
                                        if (Records.Count >= take * ReportDeviceParameterIds?.Length) { continue; }

                                        foreach (var Mqtt in MqttRecords)
                                        {
                                            var RequestedDevice = context.DeviceParameters
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Devices)
                                                                .FirstOrDefault();
                                            var RequestedDeviceParameter = context.DeviceParameters
                                                                .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .FirstOrDefault();
                                            // The target unit is looked up per record, as in the
                                            // other branches.
                                            long? ToUomId = LiveStatisticsForDeviceParameters.AnalyticalReportLiveDeviceParameters.Where(x => x.DeviceParameterId == Mqtt.DeviceParameterId).Select(x => x.DeviceParameterUomId).FirstOrDefault();

                                            var FromUom = context.DeviceParameters
                                                               .Include(x => x.Uoms)
                                                                .Where(x => x.Id == Mqtt.DeviceParameterId)
                                                                .Select(x => x.Uoms)
                                                                .FirstOrDefault();

                                            // The blank default unit is kept when no target is
                                            // given.
                                            Uom ToUom = new Uom();
                                            if (ToUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == ToUomId).FirstOrDefault();
                                            }

                                            double? sum = Mqtt.Sum ?? default;
                                            double? avg = Mqtt.Avg ?? default;
                                            double? min = Mqtt.Min ?? default;
                                            double? max = Mqtt.Max ?? default;
                                            double? var = Mqtt.Variance ?? default;
                                            double? std = Mqtt.StandardDeviation ?? default;
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    var conversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // This is the same linear-rate path as in the other
                                                    // branches: the rate multiplies sum, average,
                                                    // extremes and deviation, and it enters the variance
                                                    // squared.
                                                    if (conversionRate != null && Expression == null)
                                                    {
                                                        sum = sum * conversionRate;
                                                        avg = avg * conversionRate;
                                                        min = min * conversionRate;
                                                        max = max * conversionRate;
                                                        var = var * conversionRate * conversionRate;
                                                        std = std * conversionRate;
                                                    }

                                                    else if (conversionRate == null && Expression != null)
                                                    {
                                                        // On the expression path for yearly rows, average,
                                                        // min and max are evaluated directly after
                                                        // substitution.
                                                        string expressionfOrAverage = Expression.Replace("@Value", Convert.ToString(avg, CultureInfo.InvariantCulture));
                                                        string expressionfOrMin = Expression.Replace("@Value", Convert.ToString(min, CultureInfo.InvariantCulture));
                                                        string expressionfOrMax = Expression.Replace("@Value", Convert.ToString(max, CultureInfo.InvariantCulture));
                                                        // Sum, variance and standard deviation are not readings: the expression's offset goes
                                                        // into the sum once per reading and not into the spread, so only its scale applies.
                                                        string expressionfOrZero = Expression.Replace("@Value", "0");
                                                        string expressionfOrOne = Expression.Replace("@Value", "1");




                                                        var table = new System.Data.DataTable();
                                                        double AverageResult = Convert.ToDouble(table.Compute(expressionfOrAverage, string.Empty));
                                                        double MinResult = Convert.ToDouble(table.Compute(expressionfOrMin, string.Empty));
                                                        double MaxResult = Convert.ToDouble(table.Compute(expressionfOrMax, string.Empty));
                                                        double OffsetResult = Convert.ToDouble(table.Compute(expressionfOrZero, string.Empty));
                                                        double ScaleResult = Convert.ToDouble(table.Compute(expressionfOrOne, string.Empty)) - OffsetResult;
                                                        // For "@Value + 273" the offset is 273 and the scale
                                                        // is 1, so sum 30 over Count 3 becomes 30 + 819 =
                                                        // 849, while variance and standard deviation are
                                                        // unchanged.
                                                        sum = sum * ScaleResult + Mqtt.Count * OffsetResult;
                                                        avg = AverageResult;
                                                        min = MinResult;
                                                        max = MaxResult;
                                                        var = var * ScaleResult * ScaleResult;
                                                        std = std * Math.Abs(ScaleResult);

                                                    }
                                                }


                                            }

                                            // This is the per-document cap check, as in the other
                                            // branches.
                                            if (Records.Count >= take * ReportDeviceParameterIds?.Length)
                                            {
                                                continue;
                                            }

                                            StatisticsForParameters Report = new StatisticsForParameters();
                                            // The reported time is the yearly interval start read
                                            // as UTC, which keeps the request's month, day and
                                            // time rather than the start of the year.
                                            Report.DateTime = new DateTimeOffset(dateTime, TimeSpan.Zero).ToUnixTimeMilliseconds();
                                            Report.DeviceId = RequestedDevice.Id;
                                            Report.DeviceName = RequestedDevice.Name;
                                            Report.DeviceParameterId = RequestedDeviceParameter.Id;
                                            Report.DeviceParameterName = RequestedDeviceParameter.Name;
                                            Report.DeviceParameterUomId = ToUom.Id;
                                            Report.DeviceParameterUomName = ToUom.Name;
                                            Report.DeviceParameterUomSymbol = ToUom.Symbol;
                                            Report.Count = Mqtt.Count;
                                            Report.Sum = sum;
                                            Report.Average = avg;
                                            Report.Min = min;
                                            Report.Max = max;
                                            Report.Variance = var;
                                            Report.StandardDeviation = std;
                                            Records.Add(Report);
                                        }

                                    }
                                }

                                // Records holds at most one page of converted rows, and Count lets
                                // the client work out how many pages of intervals exist.
                                var Result = new { ResponseCode = "1", Count = Count, Records = Records };
                                string Response = JsonConvert.SerializeObject(Result);
                                return Ok(Response);
                            }
                        }
                        else
                        {
                            // An allowed role lacking action id 11 ends here.
                            var InvalidErorr = new { ResponseCode = "0", ResponseMSG = "You Don't Have Permission" };
                            string InvalidResponse = JsonConvert.SerializeObject(InvalidErorr);
                            return BadRequest(InvalidResponse);
                        }
                    }
                    else
                    {
                        // A role outside the three accepted names ends here.
                        var InvalidErorr = new { ResponseCode = "0", ResponseMSG = "You Don't Have The Right To Access" };
                        string InvalidResponse = JsonConvert.SerializeObject(InvalidErorr);
                        return BadRequest(InvalidResponse);
                    }
                }
            }

            catch (Exception)
            {
                // The exception is discarded; only this fixed message with ResponseCode "0"
                // reaches the caller.
                var ErorrParamer = new { ResponseCode = "0", ResponseMSG = "Something Went Wrong" };
                string ParamereErorrResponse = JsonConvert.SerializeObject(ErorrParamer);
                return BadRequest(ParamereErorrResponse);
            }
        }
    }
}
