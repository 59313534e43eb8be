/*
 * Serves a paged chart of stored averages for the custom parameters of every device in one
 * analytical report, over a requested time range. The caller's role and action ids are read from
 * the bearer token's subject. The report, its devices, their parameters and each parameter's unit
 * are loaded through Entity Framework. The range is then cut into hourly, daily, monthly or yearly
 * slots, and skip and take pick a window of those slots. For each device, parameter and slot, one
 * MongoDB collection matching the grouping is asked for an average. The reply nests values per
 * parameter inside a list per device, alongside the total slot count before paging.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.Setting;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// StartDateTime and EndDateTime are Unix milliseconds, and GroupBy picks the slot size.
        /// Skip and take page through time slots, not devices or parameters, so every series in one
        /// reply covers the same window of slots.
        /// </summary>
        [HttpGet("GetAnalyticalReportCustomParameterGraph/{AnalyticalReportId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalyticalReportCustomParameterGraph(long AnalyticalReportId,
            [FromQuery] long? StartDateTime,
            [FromQuery] long? EndDateTime,
            [FromQuery] string? GroupBy,
            [FromQuery] int? skip,
            [FromQuery] int? take
            )
        {
            // Every step below runs inside this try, so a thrown exception of any kind, from token
            // parsing to a MongoDB call, ends in the generic reply at the bottom.
            try
            {
                // The token stays empty unless the header starts with the exact, case-sensitive
                // prefix "Bearer " (with the trailing space).
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }
                // Find a unique identifier from the token (e.g. user id , username )
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token and does not check its signature or
                // lifetime. An empty or malformed token makes it throw, which leads to the catch
                // block.
                var tokenS = handler.ReadJwtToken(token);
                // Userid is null when the token has no "sub" claim, and that null is passed to
                // both lookups below as it is.
                string Userid = tokenS.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role and the action id list are both looked up by user id. The list is only
                // consulted for users who are not SuperAdmin.
                var Role = UserCustomRoleIdsGetService.GetRole(Userid);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(Userid);
                // A user with no role is refused here, before any input checks, so even a bad
                // request from such a user gets "Not Authorized".
                if (Role == null)
                {
                    var Response1 = new
                    {
                        status = "0",
                        message = "Not Authorized"
                    };
                    var resMessage1 = JsonConvert.SerializeObject(Response1);
                    return BadRequest(resMessage1);
                }
                else
                {
                    // Only these two role names, compared exactly, pass. Any other role gets the
                    // "Right To Access" reply near the end.
                    if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin skips the action check entirely. The other allowed role must
                        // also hold action id 12, or the request gets the "You Don't Have
                        // Permission" reply.
                        if (Role == "SuperAdmin" || Actions.Contains(12))
                        {


                            // All four inputs are required for every GroupBy value. This outer
                            // test sends any missing input into the branch below that names it.
                            if (AnalyticalReportId <= 0 || ( 1==1 && (StartDateTime == null || EndDateTime == null ||  GroupBy == null) ))
                            {
                                // Only the first missing input is reported, checked in this order:
                                // report id, start, end, then GroupBy. For example, a request with
                                // neither an end nor a GroupBy is told only that the end is
                                // required.
                                if(AnalyticalReportId <= 0)
                                {
                                    var Response = new
                                    {
                                        status = "0",
                                        message = "Analytical Report Id Id Is Required"
                                    };
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return BadRequest(resMessage);

                                }
                                else if (StartDateTime == null)
                                {
                                    var Response = new
                                    {
                                        status = "0",
                                        message = "Start Date Time Is Required"
                                    };
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return BadRequest(resMessage);
                                }
                                else if (EndDateTime == null)
                                {
                                    var Response = new
                                    {
                                        status = "0",
                                        message = "End Date Time Is Required"
                                    };
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return BadRequest(resMessage);
                                }
                                else if (GroupBy == null)
                                {
                                    var Response = new
                                    {
                                        status = "0",
                                        message = "Group By Is Required"
                                    };
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return BadRequest(resMessage);
                                }
                                else
                                {
                                    var Response = new
                                    {
                                        status = "0",
                                        message = "Invalid Credential"
                                    };
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return BadRequest(resMessage);
                                }
                            }
                            else
                            {
                                // A value outside the range DateTimeOffset accepts throws here and
                                // ends in the generic reply. The resulting DateTime has
                                // unspecified kind but holds UTC clock time, which the x values
                                // later rely on.
                                var StartDateTimeConverted = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
                                var EndDateTimeConverted = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;

                                // Count keeps 0 when GroupBy matches none of the four names, so
                                // such a request still succeeds, with count 0 and an empty list.
                                int? Count = 0;

                                // The first Include path loads each report device's Devices
                                // record, and the second loads its parameter links, their
                                // parameter records and units. The series built below read names
                                // and unit fields through exactly these navigations.
                                var AnalyticalReport = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId)
                                    .Include(x => x.AnalyticalReportDevices)
                                    .ThenInclude(x => x.Devices)
                                    .Include(x => x.AnalyticalReportDevices)
                                    .ThenInclude(x => x.AnalyticalReportDeviceCustomParameters)
                                    .ThenInclude(x => x.DeviceCustomParameters)
                                    .ThenInclude(x => x.Uoms)
                                    .FirstOrDefault();

                                // An unknown report id gives the same "Invalid Credential" message
                                // used elsewhere, not a not-found message.
                                if (AnalyticalReport == null)
                                {
                                    var Response = new
                                    {
                                        status = "0",
                                        message = "Invalid Credential"
                                    };
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return BadRequest(resMessage);
                                }
                                else
                                {
                                    // Holds one entry per report device, in the order the devices
                                    // were loaded. Each entry carries that device's list of
                                    // parameter series.
                                    var AnalyticalReportGraphForDeviceCustomParametersList = new List<AnalyticalReportGraphForDeviceCustomParameters>();
                                    // GroupBy values are matched exactly and case-sensitively:
                                    // "Hourly", "Daily", "Monthly" and "Yearly".
                                    if (GroupBy == "Hourly")
                                    {
                                        // Counts whole hours between the two instants, plus one
                                        // for the starting slot; a start after the end gives 0
                                        // slots. For example, a start at 10:00 and an end at 13:30
                                        // give 3.5 hours, truncated to 3 by integer division, plus
                                        // 1, so 4 slots: 10:00, 11:00, 12:00 and 13:00.
                                        var HourCount = StartDateTimeConverted <= EndDateTimeConverted
                                            ? (EndDateTimeConverted - StartDateTimeConverted).Ticks / TimeSpan.TicksPerHour + 1
                                            : 0;
                                        // Count is the total number of slots before paging, so the
                                        // client can work out how many pages exist.
                                        Count = (int)HourCount;
                                        // A negative skip is clamped to 0 by the Math.Max.
                                        long FirstHour = Math.Max((int)(skip.HasValue ? skip : 0), 0); // Apply skip
                                        // A negative take is clamped to 0, which yields no slots,
                                        // and the end never passes HourCount. With the 4 slots
                                        // above, skip 1 and take 2 give FirstHour 1 and LastHour
                                        // min(4, 3) = 3, so only 11:00 and 12:00 are kept.
                                        long LastHour = Math.Min(HourCount, FirstHour + Math.Max((int)(take.HasValue ? take : 10), 0)); // Apply take (the next 10 rows);
                                        var Requesteds = new List<string>();
                                        // When skip is at or past the slot count, LastHour is
                                        // below FirstHour, so the loop adds nothing and every
                                        // series comes back empty while count stays the full
                                        // total.
                                        for (long i = FirstHour; i < LastHour; i++)
                                        {
                                            // Slots step from the exact start instant, so they
                                            // keep its minutes. A start at 10:15 gives slots
                                            // 10:15, 11:15 and so on. The format keeps only minute
                                            // precision, so any seconds or milliseconds of the
                                            // start are dropped here.
                                            Requesteds.Add(StartDateTimeConverted.AddHours(i).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        }
                                        // The reply nests three levels: per device, then per
                                        // parameter of that device, then per slot value.
                                        foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                        {
                                            var AnalyticalReportGraphDataForDeviceCustomParametersList = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();
                                            var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                            // A device with no linked parameters still adds a
                                            // wrapper below, but with an empty parameter list.
                                            foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                            {
                                                var AnalyticalReportGraphDataValueForDeviceCustomParametersList = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();
                                                foreach (var HourStart in Requesteds)
                                                {
                                                    // Reads the slot text back with the same exact
                                                    // format, so the two format strings must stay
                                                    // identical or ParseExact throws.
                                                    DateTime ParsedDateTime = DateTime.ParseExact(HourStart, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                                    var RequestedHourYear = ParsedDateTime.Year;
                                                    var RequestedHourMonth = ParsedDateTime.Month;
                                                    var RequestedHourDay = ParsedDateTime.Day;
                                                    // Only the calendar parts down to the hour are used
                                                    // for the lookup, so a slot starting at 10:15 reads
                                                    // the 10:00 hour's record. Its x, though, stays at
                                                    // 10:15.
                                                    var RequestedHourHour = ParsedDateTime.Hour;

                                                    // One awaited query runs per device, parameter and
                                                    // slot. For example, 2 devices with 3 parameters
                                                    // each and 10 slots make 60 sequential round trips.
                                                    // If several documents match, the first one returned
                                                    // supplies the average.
                                                    var value = await CustomParamterHourlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour)
                                                    .Project(x => x.Avg)  // Project only the Avg field
                                                    .FirstOrDefaultAsync();
                                                    var Newvalue = value;
                                                    // A missing average still emits a point with a null
                                                    // y, so every series in the reply has the same x
                                                    // values in the same order. The slot time is UTC
                                                    // clock time, so x is taken at offset zero.
                                                    var AnalyticalReportGraphDataValueForDeviceCustomParameters = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                                    {
                                                        x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                        y = Newvalue == null ? null : Newvalue
                                                    };
                                                    AnalyticalReportGraphDataValueForDeviceCustomParametersList.Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                                }
                                                // DeviceId takes the report-device row's own Id,
                                                // while the device name comes through its Devices
                                                // navigation. The parameter and unit fields come
                                                // through the loaded parameter record rather than
                                                // the link row.
                                                var AnalyticalReportGraphDataForDeviceCustomParameters = new AnalyticalReportGraphDataForDeviceCustomParameters
                                                {
                                                    DeviceId = AnalyticalReportDevice.Id,
                                                    DeviceName = AnalyticalReportDevice.Devices.Name,
                                                    DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                                    DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                                    DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                                    DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                                    DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                                    AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList

                                                };

                                                AnalyticalReportGraphDataForDeviceCustomParametersList.Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                            }
                                            // Wraps one device's parameter series, so the outer
                                            // list has exactly one entry per report device, even
                                            // when a device has no parameters.
                                            var AnalyticalReportGraphForDeviceCustomParameters = new AnalyticalReportGraphForDeviceCustomParameters
                                            {
                                                AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                            };
                                            AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);


                                        }

                                    }
                                    else if (GroupBy == "Daily")
                                    {
                                        // Same counting as the hourly branch, in whole days. For
                                        // example, a start at 08:00 and an end 2 days and 5 hours
                                        // later give 53 hours. That is 2 whole days plus 1, so 3
                                        // daily slots.
                                        var DayCount = StartDateTimeConverted <= EndDateTimeConverted
                                            ? (EndDateTimeConverted - StartDateTimeConverted).Ticks / TimeSpan.TicksPerDay + 1
                                            : 0;
                                        Count = (int)DayCount;
                                        // Skip and take are clamped and bounded exactly as in the
                                        // hourly branch.
                                        long FirstDay = Math.Max((int)(skip.HasValue ? skip : 0), 0); // Apply skip
                                        long LastDay = Math.Min(DayCount, FirstDay + Math.Max((int)(take.HasValue ? take : 10), 0)); // Apply take (the next 10 rows);
                                        var Requesteds = new List<string>();
                                        for (long i = FirstDay; i < LastDay; i++)
                                        {
                                            // AddDays keeps the start's time of day, so every
                                            // daily slot carries the start's hour and minute in
                                            // its x value.
                                            Requesteds.Add(StartDateTimeConverted.AddDays(i).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        }
                                        foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                        {

                                            var AnalyticalReportGraphDataForDeviceCustomParametersList = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                            var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                            foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                            {
                                                var AnalyticalReportGraphDataValueForDeviceCustomParametersList = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();


                                                foreach (var HourStart in Requesteds)
                                                {
                                                    DateTime ParsedDateTime = DateTime.ParseExact(HourStart, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                                    var RequestedHourYear = ParsedDateTime.Year;
                                                    var RequestedHourMonth = ParsedDateTime.Month;
                                                    // The daily lookup matches year, month and day only,
                                                    // so the time of day kept in the slot plays no part
                                                    // in which record is read.
                                                    var RequestedHourDay = ParsedDateTime.Day;

                                                    // Reads the daily collection, with one awaited query
                                                    // per device, parameter and day slot.
                                                    var value = await CustomParamterDailyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay)
                                                    .Project(x => x.Avg)  // Project only the Avg field
                                                    .FirstOrDefaultAsync();
                                                    var Newvalue = value;
                                                    // As in the hourly branch, a slot with no stored
                                                    // average still produces a point, so all daily
                                                    // series line up.
                                                    var AnalyticalReportGraphDataValueForDeviceCustomParameters = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                                    {
                                                        x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                        y = Newvalue == null ? null : Newvalue
                                                    };
                                                    AnalyticalReportGraphDataValueForDeviceCustomParametersList.Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                                }
                                                // Built the same way as the hourly series, so a
                                                // client can read every grouping with one shape.
                                                var AnalyticalReportGraphDataForDeviceCustomParameters = new AnalyticalReportGraphDataForDeviceCustomParameters
                                                {
                                                    DeviceId = AnalyticalReportDevice.Id,
                                                    DeviceName = AnalyticalReportDevice.Devices.Name,
                                                    DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                                    DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                                    DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                                    DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                                    DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                                    AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList

                                                };

                                                AnalyticalReportGraphDataForDeviceCustomParametersList.Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                            }
                                            // One wrapper per device, mirroring the hourly branch.
                                            var AnalyticalReportGraphForDeviceCustomParameters = new AnalyticalReportGraphForDeviceCustomParameters
                                            {
                                                AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                            };
                                            AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);


                                        }
                                    }
                                    else if (GroupBy == "Monthly")
                                    {
                                        // Unlike the hourly and daily branches, every monthly slot
                                        // is listed before paging, and the list is then cut with
                                        // Skip and Take.
                                        var RequestedHours = new List<string>();
                                        // The raw millisecond test never changes inside the loop,
                                        // so it only stops a reversed range from producing any
                                        // slot. The month-index test compares year times 12 plus
                                        // month, so the end's month is included even when its day
                                        // is earlier than the start's. For example, a start on the
                                        // 20th and an end on the 5th two months later give 3
                                        // slots.
                                        while (StartDateTime <= EndDateTime && StartDateTimeConverted.Year * 12 + StartDateTimeConverted.Month <= EndDateTimeConverted.Year * 12 + EndDateTimeConverted.Month)
                                        {
                                            RequestedHours.Add(StartDateTimeConverted.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                            // AddMonths clamps to the last valid day of the next
                                            // month. A start on the 31st therefore becomes the
                                            // 30th or shorter, and later slots keep that smaller
                                            // day, though the lookup only uses year and month.
                                            StartDateTimeConverted = StartDateTimeConverted.AddMonths(1);
                                        }
                                        // Count is taken from the full list before Skip and Take,
                                        // so it reports every month in the range.
                                        Count = RequestedHours.Count();
                                        // LINQ Skip treats a negative count as 0, and Take with a
                                        // negative count yields nothing. Requesteds is a lazy
                                        // query, so it is re-run for every parameter below;
                                        // RequestedHours is not changed after this point, so each
                                        // run gives the same slots.
                                        var Requesteds = RequestedHours
                                    .Skip((int)(skip.HasValue ? skip : 0)) // Apply skip
                                    .Take((int)(take.HasValue ? take : 10)); // Apply take (the next 10 rows);
                                        foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                        {
                                            var AnalyticalReportGraphDataForDeviceCustomParametersList = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                            var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                            foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                            {
                                                var AnalyticalReportGraphDataValueForDeviceCustomParametersList = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();

                                                // Each enumeration here re-applies the skip and take
                                                // to the full month list.
                                                foreach (var HourStart in Requesteds)
                                                {
                                                    DateTime ParsedDateTime = DateTime.ParseExact(HourStart, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                                    var RequestedHourYear = ParsedDateTime.Year;
                                                    // The monthly lookup keys on year and month only,
                                                    // while x keeps the day and time carried by the
                                                    // slot.
                                                    var RequestedHourMonth = ParsedDateTime.Month;

                                                    // Reads the monthly collection, with one awaited
                                                    // query per device, parameter and month slot.
                                                    var value = await CustomParamterMonthlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth)
                                                    .Project(x => x.Avg)  // Project only the Avg field
                                                    .FirstOrDefaultAsync();
                                                    var Newvalue = value;
                                                    // A missing monthly average gives a null y here too,
                                                    // so monthly series share the same x values.
                                                    var AnalyticalReportGraphDataValueForDeviceCustomParameters = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                                    {
                                                        x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                        y = Newvalue == null ? null : Newvalue
                                                    };
                                                    AnalyticalReportGraphDataValueForDeviceCustomParametersList.Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                                }
                                                // Same series shape as the other groupings, filled
                                                // from the same loaded navigations.
                                                var AnalyticalReportGraphDataForDeviceCustomParameters = new AnalyticalReportGraphDataForDeviceCustomParameters
                                                {
                                                    DeviceId = AnalyticalReportDevice.Id,
                                                    DeviceName = AnalyticalReportDevice.Devices.Name,
                                                    DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                                    DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                                    DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                                    DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                                    DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                                    AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList

                                                };

                                                AnalyticalReportGraphDataForDeviceCustomParametersList.Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                            }
                                            // One wrapper per device, as in the other branches.
                                            var AnalyticalReportGraphForDeviceCustomParameters = new AnalyticalReportGraphForDeviceCustomParameters
                                            {
                                                AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                            };
                                            AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);


                                        }
                                    }
                                    else if (GroupBy == "Yearly")
                                    {
                                        // Yearly slots are likewise listed in full first and then
                                        // paged.
                                        var RequestedHours = new List<string>();
                                        // Only years are compared, so a range from late in one
                                        // year to early in the next gives 2 slots. A reversed
                                        // range gives none, because of the millisecond test.
                                        while (StartDateTime <= EndDateTime && StartDateTimeConverted.Year <= EndDateTimeConverted.Year)
                                        {
                                            RequestedHours.Add(StartDateTimeConverted.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                            // AddYears keeps the month, day and time of the start,
                                            // so each yearly x value falls on the start's
                                            // anniversary rather than on the first of the year.
                                            StartDateTimeConverted = StartDateTimeConverted.AddYears(1);
                                        }
                                        // Count holds the number of years in the range, before
                                        // skip and take.
                                        Count = RequestedHours.Count();
                                        // Skip and take behave as in the monthly branch, including
                                        // the handling of negative values.
                                        var Requesteds = RequestedHours
                                    .Skip((int)(skip.HasValue ? skip : 0)) // Apply skip
                                    .Take((int)(take.HasValue ? take : 10)); // Apply take (the next 10 rows);
                                        foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                        {
                                            var AnalyticalReportGraphDataForDeviceCustomParametersList = new List<AnalyticalReportGraphDataForDeviceCustomParameters>();

                                            var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                            foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                            {
                                                var AnalyticalReportGraphDataValueForDeviceCustomParametersList = new List<AnalyticalReportGraphDataValueForDeviceCustomParameters>();

                                                foreach (var HourStart in Requesteds)
                                                {
                                                    DateTime ParsedDateTime = DateTime.ParseExact(HourStart, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                                    // The yearly lookup uses only the year of the slot.
                                                    var RequestedHourYear = ParsedDateTime.Year;

                                                    // Reads the yearly collection, with one awaited
                                                    // query per device, parameter and year slot.
                                                    var value = await CustomParamterYearlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear)
                                                    .Project(x => x.Avg)  // Project only the Avg field
                                                    .FirstOrDefaultAsync();
                                                    var Newvalue = value;
                                                    // As in the other branches, a missing yearly average
                                                    // still adds a point with a null y.
                                                    var AnalyticalReportGraphDataValueForDeviceCustomParameters = new AnalyticalReportGraphDataValueForDeviceCustomParameters
                                                    {
                                                        x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                        y = Newvalue == null ? null : Newvalue
                                                    };
                                                    AnalyticalReportGraphDataValueForDeviceCustomParametersList.Add(AnalyticalReportGraphDataValueForDeviceCustomParameters);
                                                }
                                                // The yearly series carries the same device,
                                                // parameter and unit fields as the other groupings.
                                                var AnalyticalReportGraphDataForDeviceCustomParameters = new AnalyticalReportGraphDataForDeviceCustomParameters
                                                {
                                                    DeviceId = AnalyticalReportDevice.Id,
                                                    DeviceName = AnalyticalReportDevice.Devices.Name,
                                                    DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                                    DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                                    DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                                    DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                                    DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                                    AnalyticalReportGraphDataValueForDeviceCustomParameters = AnalyticalReportGraphDataValueForDeviceCustomParametersList

                                                };

                                                AnalyticalReportGraphDataForDeviceCustomParametersList.Add(AnalyticalReportGraphDataForDeviceCustomParameters);
                                            }
                                            // One wrapper per device, so the reply shape does not
                                            // depend on GroupBy.
                                            var AnalyticalReportGraphForDeviceCustomParameters = new AnalyticalReportGraphForDeviceCustomParameters
                                            {
                                                AnalyticalReportGraphDataForDeviceCustomParameters = AnalyticalReportGraphDataForDeviceCustomParametersList
                                            };
                                            AnalyticalReportGraphForDeviceCustomParametersList.Add(AnalyticalReportGraphForDeviceCustomParameters);


                                        }
                                    }
                                    // On success, status is the string "1" and the nested list
                                    // travels in the message field. Error replies use status "0"
                                    // with a text message, so clients must check status before
                                    // reading message.
                                    var Response = new
                                    {
                                        status = "1",
                                        count=Count,
                                        message = AnalyticalReportGraphForDeviceCustomParametersList
                                    };
                                    // The object is serialized to a JSON string here, and that
                                    // string is what both Ok and BadRequest receive as the reply
                                    // body.
                                    var resMessage = JsonConvert.SerializeObject(Response);
                                    return Ok(resMessage);
                                }
                            }
                        }
                        else
                        {
                            // Reached by a "Digital Monitoring And Analytics" user whose action
                            // list lacks 12.
                            var response = new
                            {
                                status = "0",
                                message = "You Don't Have Permission"
                            };
                            var resMessage = JsonConvert.SerializeObject(response);
                            return BadRequest(resMessage);
                        }
                    }
                    else
                    {
                        // Reached by any non-null role other than the two allowed names.
                        var response = new
                        {
                            status = "0",
                            message = "You Don't Have The Right To Access"
                        };
                        var resMessage = JsonConvert.SerializeObject(response);
                        return BadRequest(resMessage);
                    }
                }


            }
            catch (Exception)
            {
                // The exception is discarded, so every failure, including a bad token, a bad
                // timestamp or a database error, gives this same message.
                var response = new
                {
                    status = "0",
                    message = "Something Went Wrong"
                };
                var resMessage = JsonConvert.SerializeObject(response);
                return BadRequest(resMessage);
            }
        }
    }
}
