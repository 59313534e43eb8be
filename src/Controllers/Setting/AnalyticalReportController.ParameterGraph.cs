/*
 * Serves a paged time series for each device parameter in an analytical report. Values are read
 * from hourly, daily, monthly or yearly aggregate collections in MongoDB and converted into the
 * unit chosen on the report. The action decodes the caller's bearer token, looks up the role and
 * action ids for its subject, checks the query, and loads the report with its devices, parameters
 * and units through Entity Framework. It then builds the bucket timestamps for the chosen
 * grouping, pages them with skip and take, and for every device, parameter and timestamp on the
 * page fetches the stored average, converts it through the unit conversion table and emits an x/y
 * point. Every reply is a pre-serialized JSON string with Status "1" or "0", and any exception
 * becomes one generic failure reply.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using PharmaCommon.Models.Setting;
using PharmaMqtt;
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.AnalyticalReporting;
using static PharmaApi.Controllers.Setting.AnalyticalReportController;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// StartDateTime and EndDateTime are Unix epoch milliseconds. GroupBy is matched
        /// case-sensitively against "Hourly", "Daily", "Monthly" and "Yearly"; any other value
        /// passes validation but matches no branch, so the reply is a success with Count 0 and an
        /// empty list. skip and take page the bucket timestamps, not the devices or parameters, and
        /// default to 0 and 10.
        /// </summary>
        [HttpGet("GetAnalyticalReportParameterGraph/{AnalyticalReportId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalyticalReportParameterGraph(long AnalyticalReportId, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string? GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {

                // get token
                string Token = string.Empty;
                // The prefix test is case-sensitive and needs the trailing space, so a header such
                // as "bearer x" leaves Token empty and the decode below throws into the catch
                // block.
                var authorization = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                {
                    Token = authorization.Substring("Bearer ".Length).Trim();
                }

                // get role logged in
                var tokenHandler = new JwtSecurityTokenHandler();
                // The token is only decoded here to reach its payload claims; a malformed or empty
                // token throws and surfaces as the generic "Something Went Wrong" reply.
                var jsonToken = tokenHandler.ReadJwtToken(Token);
                // id is null when the token carries no "sub" claim, and it is passed to both
                // service calls as it is.
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role string alone picks which of the branches below runs, and actionIds is
                // consulted only for the non-SuperAdmin role.
                string? role = UserCustomRoleIdsGetService.GetRole(id);
                List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(id);

                // A user with no role gets "Not Authorized" before any of the query parameters are
                // looked at.
                if (role is null)
                {
                    var Response3 = new { Status = "0", Message = "Not Authorized" };
                    string JsonResponse3 = JsonConvert.SerializeObject(Response3);
                    return BadRequest(JsonResponse3);
                }

                // Only these two exact role strings can reach the report; every other role gets
                // the "Right To Access" reply at the end.
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check, while the other role must have 12 in its
                    // action id list or it receives "You Don't Have Permission".
                    if (role == "SuperAdmin" || actionIds.Contains(12))
                    {

                        // The missing-value checks run in a fixed order (report id, start, end,
                        // group) and only the first failure is reported; a request that lacks both
                        // start and end gets "Start Date Time Is Required".
                        if (AnalyticalReportId <= 0 || StartDateTime is null || EndDateTime is null || GroupBy is null)
                        {

                            if (AnalyticalReportId <= 0)
                            {
                                var Response10 = new { Status = "0", Message = "Analytical Report Id Id Is Required" };
                                string JsonResponse10 = JsonConvert.SerializeObject(Response10);
                                return BadRequest(JsonResponse10);
                            }

                            if (StartDateTime is null)
                            {
                                var Response10 = new { Status = "0", Message = "Start Date Time Is Required" };
                                string JsonResponse10 = JsonConvert.SerializeObject(Response10);
                                return BadRequest(JsonResponse10);
                            }

                            if (EndDateTime is null)
                            {
                                var Response10 = new { Status = "0", Message = "End Date Time Is Required" };
                                string JsonResponse10 = JsonConvert.SerializeObject(Response10);
                                return BadRequest(JsonResponse10);
                            }
                            if (GroupBy is null)
                            {
                                var Response10 = new { Status = "0", Message = "Group By Is Required" };
                                string JsonResponse10 = JsonConvert.SerializeObject(Response10);
                                return BadRequest(JsonResponse10);
                            }
                            var Response1 = new { Status = "0", Message = "Invalid Credential" };
                            string JsonResponse1 = JsonConvert.SerializeObject(Response1);
                            return BadRequest(JsonResponse1);
                        }

                        // The epoch values are read as UTC, and the resulting DateTime holds UTC
                        // clock time with Kind Unspecified. A value outside the range
                        // DateTimeOffset supports throws ArgumentOutOfRangeException, which ends
                        // in the catch block.
                        DateTime StartDate = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
                        DateTime EndDate = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;

                        // Count carries the total number of buckets in the whole range before
                        // paging, so a client can work out how many pages exist; it stays 0 when
                        // GroupBy matches no branch.
                        int? Count = 0;

                        // check if analytical report exist
                        AnalyticalReport AnalyticalReport = context.AnalyticalReports
                          .Include(x => x.AnalyticalReportDevices)
                            .ThenInclude(x => x.Devices)
                          .Include(x => x.AnalyticalReportDevices)
                            .ThenInclude(x => x.AnalyticalReportDeviceParameters)
                            .ThenInclude(x => x.DeviceParameters)
                            .ThenInclude(x => x.Uoms)
                          .Include(x => x.AnalyticalReportDevices)
                            .ThenInclude(x => x.AnalyticalReportDeviceParameters)
                            .ThenInclude(x => x.Uoms)
                            .Where(x => x.Id == AnalyticalReportId).FirstOrDefault();

                        // An unknown report id gets the same "Invalid Credential" reply as the
                        // validation fallback above, not a not-found status.
                        if (AnalyticalReport is null)
                        {
                            var Response1 = new { Status = "0", Message = "Invalid Credential" };
                            string JsonResponse1 = JsonConvert.SerializeObject(Response1);
                            return BadRequest(JsonResponse1);
                        }

                        // Receives one entry per device linked to the report, in the order the
                        // report's device collection yields them.
                        List<AnalyticalReportGraphForDeviceParameters> AnalyticalReportGraphForDeviceParametersList = new List<AnalyticalReportGraphForDeviceParameters>();

                        // The four branches run the same per-parameter pipeline. They differ only
                        // in the step between buckets, in how the timestamps are generated, and in
                        // which date fields are matched against the aggregate documents.
                        if (GroupBy == "Hourly")
                        {
                            // Only the requested page of hourly timestamps is built. Example: a
                            // range from 00:00 to 05:30 gives 6 buckets (00:00 to 05:00), and skip
                            // 2 with take 3 yields 02:00, 03:00 and 04:00 while Count becomes 6.
                            List<string>? GeneratedTimestamps = GetPagedTimestamps(StartDate, EndDate, TimeSpan.TicksPerHour, skip ?? 0, take ?? 10, out int TotalTimestamps);
                            Count = TotalTimestamps;

                            // A device with no linked parameters still produces a graph entry,
                            // with an empty parameter list.
                            foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                            {
                                List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                // These are the report's links from this device to its parameters;
                                // each link carries the device parameter id and the unit the
                                // report wants that parameter shown in.
                                var DeviceParameters = Device.AnalyticalReportDeviceParameters;

                                foreach (var DeviceParameter in DeviceParameters)
                                {
                                    // Collects the points for one parameter; each parameter gets
                                    // one point per timestamp on the page, whether or not any data
                                    // exists for it.
                                    List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                    // Retrieve the conversion expression based on FromUomId and ToUomId
                                    var FromUom = context.DeviceParameters
                                                        .Include(x => x.Uoms)
                                                        .Where(x => x.Id == DeviceParameter.DeviceParameterId)
                                                        .Select(x => x.Uoms)
                                                        .FirstOrDefault();

                                    // FromUom is the unit attached to the device parameter record
                                    // itself, so it is the unit of the stored averages. ToUom is
                                    // the report parameter's unit, reloaded from the Uoms table by
                                    // id. When the report parameter has no unit, ToUom stays this
                                    // newly constructed Uom rather than null.
                                    var ToUom = new Uom();

                                    // If the id does not match a Uoms row, FirstOrDefault sets
                                    // ToUom to null, which skips conversion below and leaves the
                                    // unit fields of the output null.
                                    if (DeviceParameter.Uoms is not null)
                                    {
                                        // Step 1: Retrieve the Uom record from the "uom" table based on ToUomId
                                        ToUom = context.Uoms
                                                        .Where(x => x.Id == DeviceParameter.Uoms.Id)
                                                        .FirstOrDefault();
                                    }
                                    // Timestamps travel as "dd/MM/yyyy HH:mm" strings and are
                                    // parsed back for every parameter, so every parameter of every
                                    // device shares the same x values.
                                    foreach (var Requested in GeneratedTimestamps)
                                    {
                                        // AssumeUniversal with AdjustToUniversal gives a DateTime
                                        // of Kind Utc with the clock time unchanged. Because the
                                        // format stops at minutes, the seconds of the start are
                                        // lost: a start of 10:15:42 yields points at 10:15, 11:15
                                        // and so on.
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

                                        // Only year, month, day and hour are matched, so the
                                        // minute part of the timestamp does not move the bucket;
                                        // 10:15 still reads the document for hour 10.
                                        int? RequestedHourYear = ParsedDateTime.Year;
                                        int? RequestedHourMonth = ParsedDateTime.Month;
                                        int? RequestedHourDay = ParsedDateTime.Day;
                                        int? RequestedHourHour = ParsedDateTime.Hour;

                                        // Each point is a separate MongoDB query for the first
                                        // matching hourly document, projected to its average. When
                                        // nothing matches, the projected type's default comes back
                                        // as the value.
                                        double? ParamterValue = await ParamterHourlyCollection.Find(
                                                x => x.DeviceParameterId == DeviceParameter.DeviceParameterId
                                                && x.Year == RequestedHourYear
                                                && x.Month == RequestedHourMonth
                                                && x.Day == RequestedHourDay
                                                && x.Hour == RequestedHourHour)
                                                .Project(x => x.Avg)
                                                .FirstOrDefaultAsync();

                                        // The raw average is kept when no conversion applies, so
                                        // the y value can still be in the stored unit while the
                                        // unit fields name ToUom.
                                        double? ConvertedValue = ParamterValue;

                                        // Conversion runs only when both units are known and their
                                        // ids differ; when the report asks for the parameter's own
                                        // unit, the raw average is used.
                                        if (FromUom is not null && ToUom is not null && FromUom?.Id != ToUom?.Id)
                                        {
                                            // The rate and the expression are read by two separate
                                            // queries on the same unit pair. With no matching row
                                            // both are null, and with both filled in neither
                                            // branch below applies; in either case the value stays
                                            // unconverted.
                                            double? ConversionRate = context.UomConversions
                                                                        .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                        .Select(x => x.ConversionRate)
                                                                        .FirstOrDefault();
                                            string? ConversionExpression = context.UomConversions
                                                                                .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                                .Select(x => x.Expression)
                                                                                .FirstOrDefault();

                                            // If ConversionRate is not null and ConversionExpression is null, perform basic conversion
                                            if (ConversionRate != null && ConversionExpression == null)
                                            {
                                                // Nullable arithmetic keeps a missing average as
                                                // null. Example: an average of 25 with a rate of 1.8
                                                // gives 45.
                                                ConvertedValue = ConvertedValue * ConversionRate;
                                            }

                                            // If ConversionRate is null and ConversionExpression is not null, perform expression-based conversion
                                            else if (ConversionRate == null && ConversionExpression != null && ConvertedValue != null)
                                            {
                                                // Replace the variable in the expression with the actual value
                                                string? ParsedConversionExpression = ConversionExpression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                                // Evaluate the expression
                                                DataTable? DataTable = new DataTable();
                                                // Every "@Value" in the stored expression is
                                                // replaced with the average, written in invariant
                                                // culture so the decimal separator is always a
                                                // point, and the text is evaluated by
                                                // DataTable.Compute. Example: "@Value * 9 / 5 + 32"
                                                // with 25 becomes "25 * 9 / 5 + 32" and evaluates to
                                                // 77. An expression that fails to parse or does not
                                                // give a number throws, and the whole request
                                                // returns the generic failure.
                                                double Result = Convert.ToDouble(DataTable.Compute(ParsedConversionExpression, ""));

                                                // Return the result
                                                ConvertedValue = Result;
                                            }
                                        }

                                        // x is the bucket time as UTC epoch milliseconds, because
                                        // ParsedDateTime has Kind Utc and so the offset is zero; y
                                        // is the converted value or null.
                                        AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameter = new AnalyticalReportGraphDataValueForDeviceParameters
                                        {
                                            x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                            y = ConvertedValue
                                        };

                                        AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameter);
                                    }

                                    // DeviceId is the Id of the report-device link row being
                                    // iterated, while DeviceName comes from its Devices
                                    // navigation; the parameter id and name come from the
                                    // DeviceParameters navigation. The unit fields describe ToUom,
                                    // the target unit, and use null-conditional access so a null
                                    // ToUom gives null fields.
                                    AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameter = new AnalyticalReportGraphDataForDeviceParameters
                                    {
                                        DeviceId = Device.Id,
                                        DeviceName = Device.Devices.Name,
                                        DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                        DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                        DeviceParameterUomId = ToUom?.Id,
                                        DeviceParameterUomName = ToUom?.Name,
                                        DeviceParameterUomSymbol = ToUom?.Symbol,
                                        AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList
                                    };

                                    // The entries follow the order of the device's parameter
                                    // links.
                                    AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameter);
                                }

                                // The wrapper holds only the parameter list, so the device
                                // identity reaches the client through the fields repeated in each
                                // parameter entry.
                                AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameter = new AnalyticalReportGraphForDeviceParameters
                                {
                                    AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                };

                                AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameter);
                            }
                        }
                        else if (GroupBy == "Daily")
                        {
                            // Daily steps are whole 24-hour spans from the start time. Example: a
                            // start at 10:00 on day one and an end at 09:00 on day three span 47
                            // hours, so 47 / 24 rounds down to 1, plus 1, gives 2 buckets; day
                            // three is left out.
                            List<string>? GeneratedTimestamps = GetPagedTimestamps(StartDate, EndDate, TimeSpan.TicksPerDay, skip ?? 0, take ?? 10, out int TotalTimestamps);
                            Count = TotalTimestamps;

                            foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                            {
                                // Holds this device's parameter series for the daily grouping,
                                // built in the same way as in the hourly branch.
                                List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                var DeviceParameters = Device.AnalyticalReportDeviceParameters;

                                foreach (var DeviceParameter in DeviceParameters)
                                {
                                    List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                    // Retrieve the conversion expression based on FromUomId and ToUomId
                                    var FromUom = context.DeviceParameters
                                                        .Include(x => x.Uoms)
                                                        .Where(x => x.Id == DeviceParameter.DeviceParameterId)
                                                        .Select(x => x.Uoms)
                                                        .FirstOrDefault();

                                    // As in the hourly branch, ToUom starts as a newly constructed
                                    // Uom and is replaced only when the report parameter names a
                                    // unit.
                                    var ToUom = new Uom();

                                    if (DeviceParameter.Uoms is not null)
                                    {
                                        // Step 1: Retrieve the Uom record from the "uom" table based on ToUomId
                                        ToUom = context.Uoms
                                                        .Where(x => x.Id == DeviceParameter.Uoms.Id)
                                                        .FirstOrDefault();
                                    }
                                    // The daily timestamps keep the start's time of day, so every
                                    // x value falls at that same clock time.
                                    foreach (var Requested in GeneratedTimestamps)
                                    {
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

                                        // The hour is not matched for daily buckets, so a start at
                                        // 10:00 or at 00:00 reads the same document and only the x
                                        // value differs.
                                        int? RequestedHourYear = ParsedDateTime.Year;
                                        int? RequestedHourMonth = ParsedDateTime.Month;
                                        int? RequestedHourDay = ParsedDateTime.Day;

                                        // Reads the daily aggregate document for the parameter and
                                        // the calendar day, projected to its average.
                                        double? ParamterValue = await ParamterDailyCollection.Find(
                                                x => x.DeviceParameterId == DeviceParameter.DeviceParameterId
                                                && x.Year == RequestedHourYear
                                                && x.Month == RequestedHourMonth
                                                && x.Day == RequestedHourDay)
                                                .Project(x => x.Avg)
                                                .FirstOrDefaultAsync();

                                        double? ConvertedValue = ParamterValue;


                                        // The same conversion rules as the hourly branch apply per
                                        // point, including the two lookups per point when the
                                        // units differ.
                                        if (FromUom is not null && ToUom is not null && FromUom?.Id != ToUom?.Id)
                                        {
                                            double? ConversionRate = context.UomConversions
                                                                        .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                        .Select(x => x.ConversionRate)
                                                                        .FirstOrDefault();
                                            string? ConversionExpression = context.UomConversions
                                                                                .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                                .Select(x => x.Expression)
                                                                                .FirstOrDefault();

                                            // If ConversionRate is not null and ConversionExpression is null, perform basic conversion
                                            if (ConversionRate != null && ConversionExpression == null)
                                            {
                                                // A null daily average stays null after multiplying
                                                // by the rate.
                                                ConvertedValue = ConvertedValue * ConversionRate;
                                            }

                                            // If ConversionRate is null and ConversionExpression is not null, perform expression-based conversion
                                            else if (ConversionRate == null && ConversionExpression != null && ConvertedValue != null)
                                            {
                                                // Replace the variable in the expression with the actual value
                                                string? ParsedConversionExpression = ConversionExpression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                                // Evaluate the expression
                                                DataTable? DataTable = new DataTable();
                                                // An evaluation failure here also ends the whole
                                                // request in the catch block, discarding the points
                                                // already built.
                                                double Result = Convert.ToDouble(DataTable.Compute(ParsedConversionExpression, ""));

                                                // Return the result
                                                ConvertedValue = Result;
                                            }
                                        }

                                        AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameter = new AnalyticalReportGraphDataValueForDeviceParameters
                                        {
                                            x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                            y = ConvertedValue
                                        };

                                        AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameter);
                                    }

                                    AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameter = new AnalyticalReportGraphDataForDeviceParameters
                                    {
                                        DeviceId = Device.Id,
                                        DeviceName = Device.Devices.Name,
                                        DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                        DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                        DeviceParameterUomId = ToUom.Id,
                                        DeviceParameterUomName = ToUom.Name,
                                        DeviceParameterUomSymbol = ToUom.Symbol,
                                        AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList
                                    };

                                    AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameter);
                                }

                                AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameter = new AnalyticalReportGraphForDeviceParameters
                                {
                                    AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                };

                                AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameter);
                            }
                        }
                        else if (GroupBy == "Monthly")
                        {
                            // Monthly and yearly ranges are built in full first and paged
                            // afterwards, because their steps are calendar months and years rather
                            // than fixed tick counts.
                            List<string>? GeneratedTimestamps = new List<string>();
                            // The loop compares month indexes (year × 12 + month), so days are
                            // ignored. Example: a start in month 11 of one year and an end in
                            // month 2 of the next give 4 entries. The check on the raw epoch
                            // values makes an inverted range produce no entries.
                            for (DateTime CurrentDate = StartDate;
                                    StartDateTime <= EndDateTime && CurrentDate.Year * 12 + CurrentDate.Month <= EndDate.Year * 12 + EndDate.Month;
                                    CurrentDate = CurrentDate.AddMonths(1))
                            {
                                // AddMonths moves to the last day when the start day does not
                                // exist in the next month, and later steps keep that clamped day.
                                // The lookup below ignores the day, so only the x values are
                                // affected.
                                GeneratedTimestamps.Add(CurrentDate.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            // Count is the number of months in the whole range, not the page size.
                            Count = GeneratedTimestamps.Count();

                            // Skip and Take are lazy and are enumerated again for each parameter,
                            // giving the same page each time. A negative skip acts as 0 and a
                            // negative take yields no timestamps.
                            IEnumerable<string>? Requesteds = GeneratedTimestamps
                                            .Skip(skip ?? 0)
                                            .Take(take ?? 10);

                            foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                            {
                                List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                // The parameter links for this device, looped over the same way as
                                // in the other groupings.
                                var DeviceParameters = Device.AnalyticalReportDeviceParameters!;

                                foreach (var DeviceParameter in DeviceParameters)
                                {
                                    List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                    // Retrieve the conversion expression based on FromUomId and ToUomId
                                    var FromUom = context.DeviceParameters
                                                        .Include(x => x.Uoms)
                                                        .Where(x => x.Id == DeviceParameter.DeviceParameterId)
                                                        .Select(x => x.Uoms)
                                                        .FirstOrDefault();

                                    var ToUom = new Uom();

                                    if (DeviceParameter.Uoms is not null)
                                    {
                                        // Step 1: Retrieve the Uom record from the "uom" table based on ToUomId
                                        ToUom = context.Uoms
                                                        .Where(x => x.Id == DeviceParameter.Uoms.Id)
                                                        .FirstOrDefault();
                                    }
                                    // Only the paged subset of months is queried; the earlier
                                    // months still count toward Count.
                                    foreach (var Requested in Requesteds)
                                    {
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

                                        // Monthly buckets match on year and month alone, so the
                                        // day and time in the timestamp only shape the x value.
                                        int? RequestedHourYear = ParsedDateTime.Year;
                                        int? RequestedHourMonth = ParsedDateTime.Month;

                                        // Reads the monthly aggregate document for the parameter
                                        // and the month, projected to its average.
                                        double? ParamterValue = await ParamterMonthlyCollection.Find(
                                                x => x.DeviceParameterId == DeviceParameter.DeviceParameterId
                                                && x.Year == RequestedHourYear
                                                && x.Month == RequestedHourMonth)
                                                .Project(x => x.Avg)
                                                .FirstOrDefaultAsync();

                                        double? ConvertedValue = ParamterValue;
                                        // Same unit guard as the other groupings: no conversion
                                        // when either unit is missing or both ids are equal.
                                        if (FromUom is not null && ToUom is not null && FromUom?.Id != ToUom?.Id)
                                        {
                                            double? ConversionRate = context.UomConversions
                                                                        .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                        .Select(x => x.ConversionRate)
                                                                        .FirstOrDefault();
                                            string? ConversionExpression = context.UomConversions
                                                                                .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                                .Select(x => x.Expression)
                                                                                .FirstOrDefault();

                                            // If ConversionRate is not null and ConversionExpression is null, perform basic conversion
                                            if (ConversionRate != null && ConversionExpression == null)
                                            {
                                                // The rate is applied only when no expression is
                                                // stored for this unit pair.
                                                ConvertedValue = ConvertedValue * ConversionRate;
                                            }

                                            // If ConversionRate is null and ConversionExpression is not null, perform expression-based conversion
                                            else if (ConversionRate == null && ConversionExpression != null && ConvertedValue != null)
                                            {
                                                // Replace the variable in the expression with the actual value
                                                string? ParsedConversionExpression = ConversionExpression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                                // Evaluate the expression
                                                DataTable? DataTable = new DataTable();
                                                // The expression result is converted to double,
                                                // replacing the raw monthly average.
                                                double Result = Convert.ToDouble(DataTable.Compute(ParsedConversionExpression, ""));

                                                // Return the result
                                                ConvertedValue = Result;
                                            }
                                        }

                                        // The x value keeps the start's day and time within each
                                        // month, as generated above.
                                        AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameter = new AnalyticalReportGraphDataValueForDeviceParameters
                                        {
                                            x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                            y = ConvertedValue
                                        };

                                        AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameter);
                                    }

                                    AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameter = new AnalyticalReportGraphDataForDeviceParameters
                                    {
                                        DeviceId = Device.Id,
                                        DeviceName = Device.Devices.Name,
                                        DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                        DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                        DeviceParameterUomId = ToUom.Id,
                                        DeviceParameterUomName = ToUom.Name,
                                        DeviceParameterUomSymbol = ToUom.Symbol,
                                        AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList
                                    };

                                    AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameter);
                                }

                                AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameter = new AnalyticalReportGraphForDeviceParameters
                                {
                                    AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                };

                                AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameter);
                            }
                        }
                        else if (GroupBy == "Yearly")
                        {
                            // Yearly buckets are generated in full and then paged, like the
                            // monthly ones.
                            List<string>? GeneratedTimestamps = new List<string>();
                            // Only the years are compared. Example: a start in month 6 of year Y
                            // and an end in month 1 of year Y+2 give 3 entries, covering Y, Y+1
                            // and Y+2.
                            for (DateTime CurrentDate = StartDate;
                                    StartDateTime <= EndDateTime && CurrentDate.Year <= EndDate.Year;
                                    CurrentDate = CurrentDate.AddYears(1))
                            {
                                // AddYears keeps the start's month, day and time, so every yearly
                                // x value falls on that same point in its year.
                                GeneratedTimestamps.Add(CurrentDate.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            // For an ordered range Count equals the end year minus the start year
                            // plus one.
                            Count = GeneratedTimestamps.Count();

                            // Negative skip and take are handled as in the monthly branch; the
                            // page is enumerated again for each parameter.
                            IEnumerable<string>? Requesteds = GeneratedTimestamps
                                            .Skip(skip ?? 0)
                                            .Take(take ?? 10);

                            foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                            {
                                List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                var DeviceParameters = Device.AnalyticalReportDeviceParameters!;

                                foreach (var DeviceParameter in DeviceParameters)
                                {
                                    List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();
                                    // Retrieve the conversion expression based on FromUomId and ToUomId
                                    var FromUom = context.DeviceParameters
                                                        .Include(x => x.Uoms)
                                                        .Where(x => x.Id == DeviceParameter.DeviceParameterId)
                                                        .Select(x => x.Uoms)
                                                        .FirstOrDefault();

                                    // ToUom is replaced only when the report parameter carries a
                                    // unit; otherwise it stays this constructed object.
                                    var ToUom = new Uom();

                                    if (DeviceParameter.Uoms is not null)
                                    {
                                        // Step 1: Retrieve the Uom record from the "uom" table based on ToUomId
                                        ToUom = context.Uoms
                                                        .Where(x => x.Id == DeviceParameter.Uoms.Id)
                                                        .FirstOrDefault();
                                    }

                                    // Each year on the page produces one point for this parameter.
                                    foreach (var Requested in Requesteds)
                                    {
                                        DateTime ParsedDateTime = DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);

                                        // Yearly buckets match on the year alone.
                                        int? RequestedHourYear = ParsedDateTime.Year;

                                        // Reads the yearly aggregate document for the parameter
                                        // and the year, projected to its average.
                                        double? ParamterValue = await ParamterYearlyCollection.Find(
                                                x => x.DeviceParameterId == DeviceParameter.DeviceParameterId
                                                && x.Year == RequestedHourYear)
                                                .Project(x => x.Avg)
                                                .FirstOrDefaultAsync();

                                        double? ConvertedValue = ParamterValue;

                                        // The conversion lookup runs once per year on the page
                                        // when the units differ.
                                        if (FromUom is not null && ToUom is not null && FromUom?.Id != ToUom?.Id)
                                        {
                                            double? ConversionRate = context.UomConversions
                                                                        .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                        .Select(x => x.ConversionRate)
                                                                        .FirstOrDefault();
                                            string? ConversionExpression = context.UomConversions
                                                                                .Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id)
                                                                                .Select(x => x.Expression)
                                                                                .FirstOrDefault();

                                            // If ConversionRate is not null and ConversionExpression is null, perform basic conversion
                                            if (ConversionRate != null && ConversionExpression == null)
                                            {
                                                // A null yearly average stays null after multiplying
                                                // by the rate.
                                                ConvertedValue = ConvertedValue * ConversionRate;
                                            }

                                            // If ConversionRate is null and ConversionExpression is not null, perform expression-based conversion
                                            else if (ConversionRate == null && ConversionExpression != null && ConvertedValue != null)
                                            {
                                                // Replace the variable in the expression with the actual value
                                                string? ParsedConversionExpression = ConversionExpression.Replace("@Value", ConvertedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                                // Evaluate the expression
                                                DataTable? DataTable = new DataTable();
                                                // An expression error here also turns the whole
                                                // response into the generic failure.
                                                double Result = Convert.ToDouble(DataTable.Compute(ParsedConversionExpression, ""));

                                                // Return the result
                                                ConvertedValue = Result;
                                            }
                                        }

                                        // x is the UTC epoch milliseconds of the yearly timestamp.
                                        AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameter = new AnalyticalReportGraphDataValueForDeviceParameters
                                        {
                                            x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                            y = ConvertedValue
                                        };

                                        AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameter);
                                    }

                                    // The yearly series is labelled with the target unit, as in
                                    // the other groupings.
                                    AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameter = new AnalyticalReportGraphDataForDeviceParameters
                                    {
                                        DeviceId = Device.Id,
                                        DeviceName = Device.Devices.Name,
                                        DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                        DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                        DeviceParameterUomId = ToUom.Id,
                                        DeviceParameterUomName = ToUom.Name,
                                        DeviceParameterUomSymbol = ToUom.Symbol,
                                        AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList
                                    };

                                    AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameter);
                                }

                                AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameter = new AnalyticalReportGraphForDeviceParameters
                                {
                                    AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                };

                                AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameter);
                            }
                        }

                        // The payload carries Status "1", the total bucket count and one graph per
                        // report device, each holding one series per linked parameter.
                        var Response = new
                        {
                            Status = "1",
                            Count = Count,
                            AnalyticalReportGraphForDeviceParameters = AnalyticalReportGraphForDeviceParametersList
                        };
                        // The response is serialized here, so Ok receives a string that already
                        // contains the JSON text.
                        string Json = JsonConvert.SerializeObject(Response);
                        return Ok(Json);
                    }
                    else
                    {
                        // Reached by a "Digital Monitoring And Analytics" user whose action ids do
                        // not include 12.
                        var Response = new { Status = "0", Message = "You Don't Have Permission" };
                        string Json = JsonConvert.SerializeObject(Response);
                        return BadRequest(Json);
                    }
                }
                else
                {
                    // Reached by any non-null role other than the two accepted above.
                    var Response = new { Status = "0", Message = "You Don't Have The Right To Access" };
                    string Json = JsonConvert.SerializeObject(Response);
                    return BadRequest(Json);
                }
            }
            catch (Exception)
            {
                // Every exception, from token decoding to expression evaluation, ends here with
                // the same BadRequest reply, and its details are not returned.
                var Response = new { Status = "0", Message = "Something Went Wrong" };
                string Json = JsonConvert.SerializeObject(Response);
                return BadRequest(Json);
            }
        }

        /// <summary>
        /// Produces the formatted timestamps for one page of a fixed-step range without building
        /// the whole range; Total receives the number of steps in the full range. Both ends are
        /// included whenever the range divides evenly by the step.
        /// </summary>
        private static List<string> GetPagedTimestamps(DateTime StartDate, DateTime EndDate, long StepTicks, int Skip, int Take, out int Total)
        {
            // An inverted range gives 0 steps. Otherwise integer division drops any partial step
            // at the end. Example: start 00:00, end 02:59 with hourly ticks gives 179 minutes / 60
            // = 2, plus 1, so 3 steps: 00:00, 01:00 and 02:00.
            long TotalSteps = EndDate < StartDate ? 0 : (EndDate.Ticks - StartDate.Ticks) / StepTicks + 1;
            // checked throws OverflowException when the step count does not fit in an int, for
            // instance over a very long hourly range, and the caller's catch block turns that into
            // the generic failure.
            Total = checked((int)TotalSteps);

            List<string> Timestamps = new List<string>();
            // A negative skip is clamped to 0 instead of shifting the page before the start.
            long First = Math.Max(Skip, 0);
            // Last is capped at TotalSteps, so a page that runs past the end is cut short.
            // Example: 6 steps with skip 4 and take 10 gives indexes 4 and 5; a negative take
            // gives an empty page.
            long Last = Math.Min(TotalSteps, First + Math.Max(Take, 0));
            for (long Index = First; Index < Last; Index++)
            {
                // Each timestamp is computed straight from the start as Index × StepTicks, so no
                // error builds up from repeated adding. It uses the same "dd/MM/yyyy HH:mm" format
                // the caller parses back with ParseExact.
                Timestamps.Add(StartDate.AddTicks(Index * StepTicks).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            return Timestamps;
        }
    }
}
