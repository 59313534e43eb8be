/*
 * Serves a GET endpoint that returns stored statistics (count, sum, average, minimum, maximum,
 * variance, standard deviation) for every device parameter linked to one analytical report,
 * grouped by hour, day, month or year. The caller is identified from the sub claim of the bearer
 * token, and the role and action Ids that UserCustomRoleIdsGetService returns for that user decide
 * access before any data is read. The requested range is expanded into a list of slot start times,
 * which is paged with skip and take; each paged slot queries the matching MongoDB collection, and
 * each returned document is joined to device, parameter and unit rows through the Entity Framework
 * context, optionally converted to another unit, and appended to one shared result list. Every
 * outcome, success or error, is a Newtonsoft-serialized object carrying Code "1" or "0".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaApi.Services;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using System.Data;
using System.IdentityModel.Tokens.Jwt;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// Beyond the ApiUser policy, the method repeats its own role check from the raw token, so
        /// passing the policy alone is not enough; StartDateTime and EndDateTime are Unix
        /// milliseconds, GroupBy selects the bucket size, and skip and take page the time slots,
        /// not the result rows.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("ReadStatistics/")]
        public async Task<IActionResult> ReadStatistics(long AnalyticalReportId, long? StartDateTime, long? EndDateTime, string? GroupBy, int? skip,int? take)
        {
            // Any exception thrown below, from token parsing to database lookups or expression
            // evaluation, is caught at the end and turned into the generic "Something Went Wrong"
            // 400 response.
            try
            {
                // Stays empty when the header is missing or lacks the "Bearer " prefix; the empty
                // string then fails to parse as a JWT and ends in the catch block.
                string token = string.Empty;
                //Jwt Token
                string authorizationHeader = Request.Headers["Authorization"].ToString();
                // The prefix test is case-sensitive and includes the trailing space, so "bearer
                // xyz" or "Bearer" alone leave the token empty.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    // Trim removes stray whitespace after the scheme so the remaining text is the
                    // compact JWT only.
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                JwtSecurityTokenHandler handler = new();
                // ReadJwtToken parses the token into its header and claims; a malformed string
                // throws here and is handled by the catch block.
                JwtSecurityToken jwt = handler.ReadJwtToken(token);
                // The user Id is the sub claim; if the token has no such claim, UserId is null and
                // is passed on as null to both service calls.
                string? UserId = jwt.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                //Check Users Role
                string? MyRoleNameResult = UserCustomRoleIdsGetService.GetRole(UserId);
                // Fetched before the null-role test, so the action list is requested even for
                // users who are then rejected.
                List<long> ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                // A null role means the service found no role for this user, which is reported as
                // "Not Authorized" before any role name is compared.
                if (MyRoleNameResult == null)
                {
                    var BadResponse = new { Code = "0", Message = "Not Authorized" };
                    string Bad = JsonConvert.SerializeObject(BadResponse);
                    return BadRequest(Bad);
                }
                // Only these two exact role names, compared case-sensitively, can proceed; every
                // other role falls to the "Right To Access" response at the end.
                if (MyRoleNameResult == "SuperAdmin" || MyRoleNameResult == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without any action check, while the other permitted role
                    // must also hold action Id 12 in its action list.
                    if (MyRoleNameResult == "SuperAdmin" || ActionIds.Contains(12))
                    {
                        // All four values are required together; skip and take are optional and
                        // default to 0 and 10 wherever they are read with the null-coalescing
                        // operator.
                        if ((AnalyticalReportId > 0) && StartDateTime.HasValue && EndDateTime.HasValue && GroupBy != null)
                        {
                            // The milliseconds are read as UTC wall-clock time; taking .DateTime
                            // drops the offset, so From and To are plain DateTime values of
                            // unspecified kind that later code treats as UTC again.
                            DateTime From = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                            DateTime To = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;
                            // Declare totalcount in controllers method
                            int? totalcount = 0;
                            // Only confirms that the report exists; its parameters are loaded by
                            // the separate projection query below.
                            AnalyticalReport ExistingReport = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId).FirstOrDefault();
                            if (ExistingReport != null)
                            {
                                //Hydrate the Structure with values of the requested Parameters using the Start and End Date Time
                                List<StatisticsForParameters> ListOfStatisticsForParameters = new List<StatisticsForParameters>();
                                // Flattens report, devices and device-parameter links into one
                                // array of parameter Ids, materialized once so every Mongo filter
                                // and every page-size check reuses it; a parameter linked through
                                // two report devices appears twice and so raises the row cap
                                // computed from Length.
                                var ReportDeviceParameterIds = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId).SelectMany(report => report.AnalyticalReportDevices).SelectMany(device => device.AnalyticalReportDeviceParameters).Select(x => x.DeviceParameters.Id).Where(x => x != null).ToArray();
                                // Hourly slots step one hour from From and read the hourly
                                // collection; the comparison with GroupBy is exact, so "hourly"
                                // matches no branch.
                                if (GroupBy == "Hourly")
                                {
                                    // Holds slot start times as strings; the format keeps only
                                    // minutes, so seconds and milliseconds of the start time are
                                    // dropped from every slot.
                                    List<string> ListOfDays = new List<string>();
                                    // The end is inclusive: a range from 10:15 to 12:15 yields
                                    // 10:15, 11:15 and 12:15, three slots, and a start after the
                                    // end yields none.
                                    while (From <= To)
                                    {
                                        ListOfDays.Add(From.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        // Each slot keeps the minute of the start time, but the
                                        // Mongo filter below uses only the hour, so 10:15 still
                                        // selects the 10:00 hourly bucket.
                                        From = From.AddHours(1);
                                    }
                                    // The total counts every slot in the range before paging, so
                                    // the caller can compute the number of pages from it.
                                    totalcount = ListOfDays.Count();
                                    // Paging applies to slots: with 48 hourly slots, skip 24 and
                                    // take 10 select slots 25 through 34 in range order.
                                    var FilteredDays = ListOfDays.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Day in FilteredDays)
                                    {
                                        // Parses the slot string back with the same format and
                                        // culture it was written with, so the round trip cannot
                                        // fail for values produced above.
                                        DateTime Current = DateTime.ParseExact(Day, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        // The calendar parts of the slot are the keys of the
                                        // hourly bucket documents.
                                        int? RequestedHourYear = Current.Year;
                                        int? RequestedHourMonth = Current.Month;
                                        int? RequestedHourDay = Current.Day;
                                        int? RequestedHourHour = Current.Hour;
                                        //Fetch Existing Data from MongoDB
                                        var MongoQuery = ParamterHourlyCollection.AsQueryable();
                                        if (RequestedHourYear.HasValue && RequestedHourMonth.HasValue && RequestedHourDay.HasValue && RequestedHourHour.HasValue)
                                        {
                                            // Narrows the query to the documents of exactly this
                                            // calendar hour.
                                            MongoQuery = MongoQuery.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour);
                                        }
                                        // Keeps only documents whose DeviceParameterId belongs to
                                        // the report, comparing against the array loaded earlier.
                                        MongoQuery = MongoQuery.Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId));
                                        // Limits the documents per slot to take (or 10),
                                        // independent of how many parameters the report has.
                                        MongoQuery = MongoQuery.Take(take ?? 10);
                                        // ToList runs the Mongo query now; everything after this
                                        // works on the materialized documents.
                                        var MongoDbDateHydrated = MongoQuery.ToList();
                                        // Stops adding rows once the list holds take times the
                                        // parameter count, e.g. take 10 and three parameter Ids
                                        // give a cap of 30; if take is null the product is null,
                                        // the comparison is false and no cap applies.
                                        if (ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length)
                                        {
                                            continue;
                                        }
                                        // Each Mongo document yields at most one row, and a
                                        // document whose parameter has no matching device or
                                        // parameter row throws when its fields are read and ends
                                        // in the catch block.
                                        foreach (var Mqtt in MongoDbDateHydrated)
                                        {
                                            // Loads the device that owns this parameter through
                                            // the Devices navigation, used only for the row's
                                            // device Id and name.
                                            var Device = context.DeviceParameters.Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                            // Loads the parameter with its unit included so the
                                            // target unit can be taken from it.
                                            var DeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).FirstOrDefault();
                                            // The source unit of the stored values, read as a
                                            // projection of the same parameter's unit navigation.
                                            Uom FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            // Defaults to an empty Uom so the row can still be
                                            // built when the parameter has no unit; the row then
                                            // carries that object's default Id, Name and Symbol.
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.Uoms != null)
                                            {
                                                ToUom = DeviceParameter.Uoms;
                                            }
                                            //Necessary Variable assignment
                                            double? UpdateSum = Mqtt.Sum;
                                            double? UpdateAvg = Mqtt.Avg;
                                            double? UpdateMin = Mqtt.Min;
                                            double? UpdateMax = Mqtt.Max;
                                            double? UpdateVariance = Mqtt.Variance;
                                            double? UpdateStandardDeviation = Mqtt.StandardDeviation;
                                            //Needful Conversion of MQTT Values
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    //Conversion Rate
                                                    double? UomConversion = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    // A second lookup of the same unit pair, reading the
                                                    // expression column instead of the rate.
                                                    string? UomExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // Uses the plain rate only when the row has a rate
                                                    // and no expression; a row with both, or a missing
                                                    // row, leaves every value unconverted.
                                                    if (UomConversion != null && UomExpression == null)
                                                    {
                                                        // Linear scaling: with a rate of 1000, a sum of 12
                                                        // becomes 12000 and an average of 2.5 becomes 2500.
                                                        UpdateSum = (UpdateSum * UomConversion);
                                                        UpdateAvg = (UpdateAvg * UomConversion);
                                                        UpdateMin = (UpdateMin * UomConversion);
                                                        UpdateMax = (UpdateMax * UomConversion);
                                                        // Variance is in squared units, so it scales by the
                                                        // rate squared: a variance of 0.04 with rate 1000
                                                        // becomes 40000, while the standard deviation scales
                                                        // once.
                                                        UpdateVariance = (UpdateVariance * UomConversion * UomConversion);
                                                        UpdateStandardDeviation = (UpdateStandardDeviation * UomConversion);
                                                    }
                                                    else if (UomConversion == null && UomExpression != null)
                                                    {
                                                        // Every "@Value" in the expression is replaced by
                                                        // the number written with the invariant culture, so
                                                        // the decimal separator is always a dot; a null
                                                        // statistic is written as nothing and the
                                                        // placeholder simply disappears.
                                                        string UpdatedSum = UomExpression.Replace("@Value", UpdateSum?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedAvg = UomExpression.Replace("@Value", UpdateAvg?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMin = UomExpression.Replace("@Value", UpdateMin?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMax = UomExpression.Replace("@Value", UpdateMax?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedVariance = UomExpression.Replace("@Value", UpdateVariance?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedStandardDeviation = UomExpression.Replace("@Value", UpdateStandardDeviation?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        // DataTable.Compute evaluates the substituted text
                                                        // as a data-column expression, so "20 * 1.8 + 32"
                                                        // for an average of 20 evaluates to 68.
                                                        DataTable dataTable = new DataTable();
                                                        // Text that Compute cannot parse, such as an
                                                        // expression left incomplete by a null value, throws
                                                        // and ends in the catch block.
                                                        double Sum = Convert.ToDouble(dataTable.Compute(UpdatedSum, string.Empty));
                                                        double Avg = Convert.ToDouble(dataTable.Compute(UpdatedAvg, string.Empty));
                                                        double Min = Convert.ToDouble(dataTable.Compute(UpdatedMin, string.Empty));
                                                        double Max = Convert.ToDouble(dataTable.Compute(UpdatedMax, string.Empty));
                                                        double Variance = Convert.ToDouble(dataTable.Compute(UpdatedVariance, string.Empty));
                                                        double StandardDeviation = Convert.ToDouble(dataTable.Compute(UpdatedStandardDeviation, string.Empty));
                                                        // The computed doubles replace the working copies so
                                                        // the row below uses converted values whichever
                                                        // branch ran.
                                                        UpdateSum = Sum;
                                                        UpdateAvg = Avg;
                                                        UpdateMin = Min;
                                                        UpdateMax = Max;
                                                        UpdateVariance = Variance;
                                                        UpdateStandardDeviation = StandardDeviation;
                                                    }
                                                }
                                            }
                                            // Re-checked per document so the cap can stop
                                            // additions in the middle of a slot, not only between
                                            // slots.
                                            if (!(ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length))
                                            {
                                                // Rows are appended in slot order, and within a slot
                                                // in the order Mongo returned the documents.
                                                ListOfStatisticsForParameters.Add(new StatisticsForParameters()
                                                {
                                                    DateTime = new DateTimeOffset(Current, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    DeviceId = Device.Id,
                                                    DeviceName = Device.Name,
                                                    DeviceParameterId = DeviceParameter.Id,
                                                    DeviceParameterName = DeviceParameter.Name,
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Count = Mqtt.Count,
                                                    Sum = UpdateSum,
                                                    Average = UpdateAvg,
                                                    Min = UpdateMin,
                                                    Max = UpdateMax,
                                                    Variance = UpdateVariance,
                                                    StandardDeviation = UpdateStandardDeviation,
                                                });
                                            }
                                        }
                                    }
                                }
                                else if (GroupBy == "Daily")
                                {
                                    // Daily slots step one day from From and read the daily
                                    // collection; the string format and paging work exactly as in
                                    // the hourly branch.
                                    List<string> ListOfDays = new List<string>();
                                    // A range from 08:00 on one day to 07:00 three days later
                                    // yields three slots, because the fourth step, at 08:00, is
                                    // past the end.
                                    while (From <= To)
                                    {
                                        ListOfDays.Add(From.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        // The time of day of the start is kept in every slot, and
                                        // it ends up in the row timestamp although the filter
                                        // below ignores it.
                                        From = From.AddDays(1);
                                    }
                                    // Counts all daily slots before paging, as the total for the
                                    // caller's pager.
                                    totalcount = ListOfDays.Count();
                                    // Skip and take again page whole days, not returned rows.
                                    var FilteredDays = ListOfDays.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Day in FilteredDays)
                                    {
                                        // The hour and minute parsed here are not used in the
                                        // filter, only the calendar day.
                                        DateTime Current = DateTime.ParseExact(Day, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = Current.Year;
                                        int? RequestedHourMonth = Current.Month;
                                        int? RequestedHourDay = Current.Day;
                                        //Fetch Existing Data from MongoDB
                                        var MongoQuery = ParamterDailyCollection.AsQueryable();
                                        if (RequestedHourYear.HasValue && RequestedHourMonth.HasValue && RequestedHourDay.HasValue)
                                        {
                                            // Matches the whole calendar day of the slot, with no
                                            // hour component.
                                            MongoQuery = MongoQuery.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay);
                                        }
                                        // Restricts the day's documents to the report's parameter
                                        // Ids.
                                        MongoQuery = MongoQuery.Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId));
                                        // At most take documents are read for each day.
                                        MongoQuery = MongoQuery.Take(take ?? 10);
                                        var MongoDbDateHydrated = MongoQuery.ToList();
                                        // Same cap as the hourly branch: take times the length of
                                        // the Id array, never reached when take is null.
                                        if (ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length)
                                        {
                                            continue;
                                        }
                                        // Each daily document is resolved against the relational
                                        // tables one by one, three queries per document before any
                                        // conversion lookup.
                                        foreach (var Mqtt in MongoDbDateHydrated)
                                        {
                                            // The owning device is found through the parameter
                                            // row, not through the report's device list.
                                            var Device = context.DeviceParameters.Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                            var DeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).FirstOrDefault();
                                            Uom FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            // Keeps an empty unit when the parameter has none, so
                                            // unit fields in the row fall back to the defaults of
                                            // a new Uom.
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.Uoms != null)
                                            {
                                                ToUom = DeviceParameter.Uoms;
                                            }
                                            //Necessary Variable assignment
                                            double? UpdateSum = Mqtt.Sum;
                                            double? UpdateAvg = Mqtt.Avg;
                                            double? UpdateMin = Mqtt.Min;
                                            double? UpdateMax = Mqtt.Max;
                                            double? UpdateVariance = Mqtt.Variance;
                                            double? UpdateStandardDeviation = Mqtt.StandardDeviation;
                                            //Needful Conversion of MQTT Values
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    //Conversion Rate
                                                    double? UomConversion = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    string? UomExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // A rate without an expression selects the
                                                    // multiplicative path.
                                                    if (UomConversion != null && UomExpression == null)
                                                    {
                                                        UpdateSum = (UpdateSum * UomConversion);
                                                        UpdateAvg = (UpdateAvg * UomConversion);
                                                        UpdateMin = (UpdateMin * UomConversion);
                                                        UpdateMax = (UpdateMax * UomConversion);
                                                        // Squaring the rate keeps the variance consistent
                                                        // with the scaled standard deviation, whose square
                                                        // it is.
                                                        UpdateVariance = (UpdateVariance * UomConversion * UomConversion);
                                                        UpdateStandardDeviation = (UpdateStandardDeviation * UomConversion);
                                                    }
                                                    else if (UomConversion == null && UomExpression != null)
                                                    {
                                                        // The same expression text is reused for all six
                                                        // statistics, each substituted independently.
                                                        string UpdatedSum = UomExpression.Replace("@Value", UpdateSum?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedAvg = UomExpression.Replace("@Value", UpdateAvg?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMin = UomExpression.Replace("@Value", UpdateMin?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMax = UomExpression.Replace("@Value", UpdateMax?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedVariance = UomExpression.Replace("@Value", UpdateVariance?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedStandardDeviation = UomExpression.Replace("@Value", UpdateStandardDeviation?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        // One empty DataTable serves only as the evaluator
                                                        // for the six Compute calls.
                                                        DataTable dataTable = new DataTable();
                                                        double Sum = Convert.ToDouble(dataTable.Compute(UpdatedSum, string.Empty));
                                                        double Avg = Convert.ToDouble(dataTable.Compute(UpdatedAvg, string.Empty));
                                                        double Min = Convert.ToDouble(dataTable.Compute(UpdatedMin, string.Empty));
                                                        double Max = Convert.ToDouble(dataTable.Compute(UpdatedMax, string.Empty));
                                                        double Variance = Convert.ToDouble(dataTable.Compute(UpdatedVariance, string.Empty));
                                                        double StandardDeviation = Convert.ToDouble(dataTable.Compute(UpdatedStandardDeviation, string.Empty));
                                                        // The evaluated results overwrite the working copies
                                                        // before the row is built.
                                                        UpdateSum = Sum;
                                                        UpdateAvg = Avg;
                                                        UpdateMin = Min;
                                                        UpdateMax = Max;
                                                        UpdateVariance = Variance;
                                                        UpdateStandardDeviation = StandardDeviation;
                                                    }
                                                }
                                            }
                                            // Rows stop being added once the cap is reached, even
                                            // for documents already read for this day.
                                            if (!(ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length))
                                            {
                                                ListOfStatisticsForParameters.Add(new StatisticsForParameters()
                                                {
                                                    DateTime = new DateTimeOffset(Current, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    DeviceId = Device.Id,
                                                    DeviceName = Device.Name,
                                                    DeviceParameterId = DeviceParameter.Id,
                                                    DeviceParameterName = DeviceParameter.Name,
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Count = Mqtt.Count,
                                                    Sum = UpdateSum,
                                                    Average = UpdateAvg,
                                                    Min = UpdateMin,
                                                    Max = UpdateMax,
                                                    Variance = UpdateVariance,
                                                    StandardDeviation = UpdateStandardDeviation,
                                                });
                                            }
                                        }
                                    }
                                }
                                else if (GroupBy == "Monthly")
                                {
                                    // Monthly slots step one month and read the monthly
                                    // collection.
                                    List<string> ListOfDays = new List<string>();
                                    // Months are compared as year times 12 plus month, so a range
                                    // from a mid-month start to an end in the second month after
                                    // it gives three slots, and the end's month is included
                                    // whatever its day; the millisecond test stops a start later
                                    // in the same month than the end from producing a slot.
                                    while (StartDateTime <= EndDateTime && From.Year * 12 + From.Month <= To.Year * 12 + To.Month)
                                    {
                                        ListOfDays.Add(From.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        // AddMonths clamps to the last day of shorter months, so a
                                        // start on day 31 moves to that shorter month's last day
                                        // and keeps the smaller day for every later step.
                                        From = From.AddMonths(1);
                                    }
                                    // The total is the number of calendar months in the range,
                                    // before paging.
                                    totalcount = ListOfDays.Count();
                                    // Paging here selects whole months.
                                    var FilteredDays = ListOfDays.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Day in FilteredDays)
                                    {
                                        // Only year and month of the parsed slot are used for the
                                        // query.
                                        DateTime Current = DateTime.ParseExact(Day, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = Current.Year;
                                        int? RequestedHourMonth = Current.Month;
                                        //Fetch Existing Data from MongoDB
                                        var MongoQuery = ParamterMonthlyCollection.AsQueryable();
                                        if (RequestedHourYear.HasValue && RequestedHourMonth.HasValue)
                                        {
                                            // Matches every document of the slot's calendar month.
                                            MongoQuery = MongoQuery.Where(x => x.Year == RequestedHourYear && x.Month == RequestedHourMonth);
                                        }
                                        // Limits the month's documents to the report's parameter
                                        // Ids.
                                        MongoQuery = MongoQuery.Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId));
                                        // At most take documents per month are read from Mongo.
                                        MongoQuery = MongoQuery.Take(take ?? 10);
                                        var MongoDbDateHydrated = MongoQuery.ToList();
                                        // The same cap of take times the Id count applies across
                                        // all months.
                                        if (ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length)
                                        {
                                            continue;
                                        }
                                        foreach (var Mqtt in MongoDbDateHydrated)
                                        {
                                            // The device row is fetched per document, so a month
                                            // with many documents runs many lookups.
                                            var Device = context.DeviceParameters.Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                            var DeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).FirstOrDefault();
                                            Uom FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            // The empty unit is the fallback only when the
                                            // parameter has no unit at all.
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.Uoms != null)
                                            {
                                                // Unlike the hourly and daily branches, the target
                                                // unit is reloaded from the Uoms table by Id; if
                                                // that query finds nothing, ToUom becomes null, the
                                                // conversion check below is skipped and reading the
                                                // unit fields for the row throws into the catch
                                                // block.
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.Uoms.Id).FirstOrDefault();
                                            }
                                            //Necessary Variable assignment
                                            double? UpdateSum = Mqtt.Sum;
                                            double? UpdateAvg = Mqtt.Avg;
                                            double? UpdateMin = Mqtt.Min;
                                            double? UpdateMax = Mqtt.Max;
                                            double? UpdateVariance = Mqtt.Variance;
                                            double? UpdateStandardDeviation = Mqtt.StandardDeviation;
                                            //Needful Conversion of MQTT Values
                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    //Conversion Rate
                                                    double? UomConversion = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    string? UomExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // Rate only, with no expression, means plain
                                                    // multiplication.
                                                    if (UomConversion != null && UomExpression == null)
                                                    {
                                                        UpdateSum = (UpdateSum * UomConversion);
                                                        UpdateAvg = (UpdateAvg * UomConversion);
                                                        UpdateMin = (UpdateMin * UomConversion);
                                                        UpdateMax = (UpdateMax * UomConversion);
                                                        // Variance takes the rate twice because it is
                                                        // measured in the square of the unit.
                                                        UpdateVariance = (UpdateVariance * UomConversion * UomConversion);
                                                        UpdateStandardDeviation = (UpdateStandardDeviation * UomConversion);
                                                    }
                                                    else if (UomConversion == null && UomExpression != null)
                                                    {
                                                        // Placeholder substitution uses invariant formatting
                                                        // so a value such as 0.5 is never written with a
                                                        // comma.
                                                        string UpdatedSum = UomExpression.Replace("@Value", UpdateSum?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedAvg = UomExpression.Replace("@Value", UpdateAvg?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMin = UomExpression.Replace("@Value", UpdateMin?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMax = UomExpression.Replace("@Value", UpdateMax?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedVariance = UomExpression.Replace("@Value", UpdateVariance?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedStandardDeviation = UomExpression.Replace("@Value", UpdateStandardDeviation?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        // The expression evaluator is the DataTable's
                                                        // built-in calculator, not a database call.
                                                        DataTable dataTable = new DataTable();
                                                        double Sum = Convert.ToDouble(dataTable.Compute(UpdatedSum, string.Empty));
                                                        double Avg = Convert.ToDouble(dataTable.Compute(UpdatedAvg, string.Empty));
                                                        double Min = Convert.ToDouble(dataTable.Compute(UpdatedMin, string.Empty));
                                                        double Max = Convert.ToDouble(dataTable.Compute(UpdatedMax, string.Empty));
                                                        double Variance = Convert.ToDouble(dataTable.Compute(UpdatedVariance, string.Empty));
                                                        double StandardDeviation = Convert.ToDouble(dataTable.Compute(UpdatedStandardDeviation, string.Empty));
                                                        // Converted results replace the working values.
                                                        UpdateSum = Sum;
                                                        UpdateAvg = Avg;
                                                        UpdateMin = Min;
                                                        UpdateMax = Max;
                                                        UpdateVariance = Variance;
                                                        UpdateStandardDeviation = StandardDeviation;
                                                    }
                                                }
                                            }
                                            // The per-document cap check prevents a month from
                                            // pushing the list past take times the Id count.
                                            if (!(ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length))
                                            {
                                                ListOfStatisticsForParameters.Add(new StatisticsForParameters()
                                                {
                                                    DateTime = new DateTimeOffset(Current, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    DeviceId = Device.Id,
                                                    DeviceName = Device.Name,
                                                    DeviceParameterId = DeviceParameter.Id,
                                                    DeviceParameterName = DeviceParameter.Name,
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Count = Mqtt.Count,
                                                    Sum = UpdateSum,
                                                    Average = UpdateAvg,
                                                    Min = UpdateMin,
                                                    Max = UpdateMax,
                                                    Variance = UpdateVariance,
                                                    StandardDeviation = UpdateStandardDeviation,
                                                });
                                            }
                                        }
                                    }
                                }
                                else if (GroupBy == "Yearly")
                                {
                                    // Yearly slots step one year and read the yearly collection.
                                    List<string> ListOfDays = new List<string>();
                                    // Years are compared by number only, so a range from any day
                                    // of one year to any day of the next gives two slots, and the
                                    // millisecond test again blocks reversed ranges within one
                                    // year.
                                    while (StartDateTime <= EndDateTime && From.Year <= To.Year)
                                    {
                                        ListOfDays.Add(From.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        // Each slot keeps the start's month, day and time, shifted
                                        // by whole years.
                                        From = From.AddYears(1);
                                    }
                                    // The total is the count of calendar years spanned, before
                                    // paging.
                                    totalcount = ListOfDays.Count();
                                    // Skip and take page years here.
                                    var FilteredDays = ListOfDays.Skip(skip ?? 0).Take(take ?? 10);
                                    foreach (var Day in FilteredDays)
                                    {
                                        // Only the year of the parsed slot feeds the filter.
                                        DateTime Current = DateTime.ParseExact(Day, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                        int? RequestedHourYear = Current.Year;
                                        //Fetch Existing Data from MongoDB
                                        var MongoQuery = ParamterYearlyCollection.AsQueryable();
                                        if (RequestedHourYear.HasValue)
                                        {
                                            // Matches every document whose year equals the slot's
                                            // year.
                                            MongoQuery = MongoQuery.Where(x => x.Year == RequestedHourYear);
                                        }
                                        // Keeps only the report's parameters for this year.
                                        MongoQuery = MongoQuery.Where(x => ReportDeviceParameterIds.Any(Id => Id == x.DeviceParameterId));
                                        // Reads at most take documents for the year.
                                        MongoQuery = MongoQuery.Take(take ?? 10);
                                        var MongoDbDateHydrated = MongoQuery.ToList();
                                        // Same row cap as the other branches.
                                        if (ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length)
                                        {
                                            continue;
                                        }
                                        foreach (var Mqtt in MongoDbDateHydrated)
                                        {
                                            // Resolves the owning device per document through the
                                            // parameter's navigation.
                                            var Device = context.DeviceParameters.Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                            var DeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).FirstOrDefault();
                                            Uom FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == Mqtt.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            // Fallback target unit for parameters without one.
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.Uoms != null)
                                            {
                                                // As in the monthly branch, the target unit comes
                                                // from a separate Uoms query, and a missing row
                                                // leaves ToUom null.
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.Uoms.Id).FirstOrDefault();
                                            }
                                            //Necessary Variable assignment
                                            double? UpdateSum = Mqtt.Sum;
                                            double? UpdateAvg = Mqtt.Avg;
                                            double? UpdateMin = Mqtt.Min;
                                            double? UpdateMax = Mqtt.Max;
                                            double? UpdateVariance = Mqtt.Variance;
                                            double? UpdateStandardDeviation = Mqtt.StandardDeviation;
                                            //Needful Conversion of MQTT Values
                                            if (FromUom != null && ToUom != null)
                                            {
                                                // Equal unit Ids mean the values are already in the
                                                // target unit and are left as stored.
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    //Conversion Rate
                                                    double? UomConversion = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    // Expression lookup for the same directional unit
                                                    // pair as the rate.
                                                    string? UomExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // Multiplicative conversion is chosen only when the
                                                    // rate is present and the expression absent.
                                                    if (UomConversion != null && UomExpression == null)
                                                    {
                                                        UpdateSum = (UpdateSum * UomConversion);
                                                        UpdateAvg = (UpdateAvg * UomConversion);
                                                        UpdateMin = (UpdateMin * UomConversion);
                                                        UpdateMax = (UpdateMax * UomConversion);
                                                        // Rate applied twice to the variance, e.g. rate
                                                        // 0.001 turns 4000000 into 4.
                                                        UpdateVariance = (UpdateVariance * UomConversion * UomConversion);
                                                        UpdateStandardDeviation = (UpdateStandardDeviation * UomConversion);
                                                    }
                                                    else if (UomConversion == null && UomExpression != null)
                                                    {
                                                        // Each statistic gets its own substituted copy of
                                                        // the expression.
                                                        string UpdatedSum = UomExpression.Replace("@Value", UpdateSum?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedAvg = UomExpression.Replace("@Value", UpdateAvg?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMin = UomExpression.Replace("@Value", UpdateMin?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedMax = UomExpression.Replace("@Value", UpdateMax?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedVariance = UomExpression.Replace("@Value", UpdateVariance?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        string UpdatedStandardDeviation = UomExpression.Replace("@Value", UpdateStandardDeviation?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        // Evaluation relies on the DataTable expression
                                                        // syntax, so the stored expression must be valid in
                                                        // that syntax.
                                                        DataTable dataTable = new DataTable();
                                                        double Sum = Convert.ToDouble(dataTable.Compute(UpdatedSum, string.Empty));
                                                        double Avg = Convert.ToDouble(dataTable.Compute(UpdatedAvg, string.Empty));
                                                        double Min = Convert.ToDouble(dataTable.Compute(UpdatedMin, string.Empty));
                                                        double Max = Convert.ToDouble(dataTable.Compute(UpdatedMax, string.Empty));
                                                        double Variance = Convert.ToDouble(dataTable.Compute(UpdatedVariance, string.Empty));
                                                        double StandardDeviation = Convert.ToDouble(dataTable.Compute(UpdatedStandardDeviation, string.Empty));
                                                        // Evaluated values replace the working copies.
                                                        UpdateSum = Sum;
                                                        UpdateAvg = Avg;
                                                        UpdateMin = Min;
                                                        UpdateMax = Max;
                                                        UpdateVariance = Variance;
                                                        UpdateStandardDeviation = StandardDeviation;
                                                    }
                                                }
                                            }
                                            // The cap check runs once more before each yearly row
                                            // is added.
                                            if (!(ListOfStatisticsForParameters.Count >= take * ReportDeviceParameterIds.Length))
                                            {
                                                ListOfStatisticsForParameters.Add(new StatisticsForParameters()
                                                {
                                                    DateTime = new DateTimeOffset(Current, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    DeviceId = Device.Id,
                                                    DeviceName = Device.Name,
                                                    DeviceParameterId = DeviceParameter.Id,
                                                    DeviceParameterName = DeviceParameter.Name,
                                                    DeviceParameterUomId = ToUom.Id,
                                                    DeviceParameterUomName = ToUom.Name,
                                                    DeviceParameterUomSymbol = ToUom.Symbol,
                                                    Count = Mqtt.Count,
                                                    Sum = UpdateSum,
                                                    Average = UpdateAvg,
                                                    Min = UpdateMin,
                                                    Max = UpdateMax,
                                                    Variance = UpdateVariance,
                                                    StandardDeviation = UpdateStandardDeviation,
                                                });
                                            }
                                        }
                                    }
                                }
                                //End of Hydration of the Structure

                                var okResponse = new { Code = "1", totalcount = totalcount, StatisticsForParameters = ListOfStatisticsForParameters };
                                // On success the object carries Code "1", the unpaged slot total
                                // and the rows gathered across all paged slots; the object is
                                // serialized with Newtonsoft first and that string is what is
                                // returned.
                                string ok = JsonConvert.SerializeObject(okResponse);
                                // Success is always a 200 response, even when no documents matched
                                // and the list is empty.
                                return Ok(ok);
                            }
                            else
                            {
                                // A positive report Id with no matching report is answered with
                                // this message rather than a not-found response.
                                var BadResponse = new { Code = "0", Message = "Invalid Credential" };
                                string Bad = JsonConvert.SerializeObject(BadResponse);
                                return BadRequest(Bad);
                            }
                        }
                        else
                        {
                            // Missing inputs are reported one at a time in a fixed order: report
                            // Id first, then start, end and grouping, so only the first failing
                            // check is named.
                            if (AnalyticalReportId <= 0)
                            {
                                var BadResponse = new { Code = "0", Message = "Analytical Report Id Is Required" };
                                string Bad = JsonConvert.SerializeObject(BadResponse);
                                return BadRequest(Bad);
                            }
                            else if (!StartDateTime.HasValue)
                            {
                                // Reached only when the report Id is positive but the start time
                                // is missing.
                                var BadResponse = new { Code = "0", Message = "Start Date Time Is Required" };
                                string Bad = JsonConvert.SerializeObject(BadResponse);
                                return BadRequest(Bad);
                            }
                            else if (!EndDateTime.HasValue)
                            {
                                // Reached when report Id and start are valid but no end time was
                                // sent.
                                var BadResponse = new { Code = "0", Message = "End Date Time Is Required" };
                                string Bad = JsonConvert.SerializeObject(BadResponse);
                                return BadRequest(Bad);
                            }
                            else if (GroupBy == null)
                            {
                                // Reached when only the grouping is missing; an unknown grouping
                                // value is not rejected here.
                                var BadResponse = new { Code = "0", Message = "Duration Parameter Is Required" };
                                string Bad = JsonConvert.SerializeObject(BadResponse);
                                return BadRequest(Bad);
                            }
                            else
                            {
                                // Fallback message for the validation branch when none of the
                                // specific checks above matches.
                                var BadResponse = new { Code = "0", Message = "Invalid Credential" };
                                string Bad = JsonConvert.SerializeObject(BadResponse);
                                return BadRequest(Bad);
                            }
                        }
                    }
                    else
                    {
                        // The role itself is permitted but the user lacks action 12, so the
                        // request is refused before any data is read.
                        var BadResponse = new { Code = "0", Message = "You Don't Have Permission" };
                        string Bad = JsonConvert.SerializeObject(BadResponse);
                        return BadRequest(Bad);
                    }
                }
                else
                {
                    // Any role other than the two named ones is refused here, with no action
                    // check.
                    var BadResponse = new { Code = "0", Message = "You Don't Have The Right To Access" };
                    string Bad = JsonConvert.SerializeObject(BadResponse);
                    return BadRequest(Bad);
                }
            }
            catch (Exception)
            {
                // Every exception, whatever its source, produces the same 400 response, so the
                // cause is not exposed to the caller.
                var BadResponse = new { Code = "0", Message = "Something Went Wrong" };
                string Bad = JsonConvert.SerializeObject(BadResponse);
                return BadRequest(Bad);
            }
        }
    }
}
