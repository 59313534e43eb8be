/*
 * Serves a paged, time-bucketed report of averaged device parameter readings for one stored
 * analytical report. The handler reads the caller's subject claim from the bearer token, gates
 * access by role and action id, and validates the query. It then loads the report with its
 * devices, parameters and units through Entity Framework. For the chosen GroupBy it builds the
 * bucket start times, pages them with skip and take (default 10), and for each bucket, device and
 * parameter reads an average from the matching hourly, daily, monthly or yearly MongoDB
 * collection, converting it into the unit set on the report. Every outcome is a JSON string: Ok
 * carrying Status, Count and Data, or BadRequest carrying a message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using PharmaMqtt;
using System.Data;
using System.Globalization;
using static System.Net.Mime.MediaTypeNames;
using Device = PharmaCommon.Models.Setting.Device;
using DeviceParameter = PharmaCommon.Models.Setting.DeviceParameter;


namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// Timestamps arrive as Unix milliseconds in the query string. GroupBy must equal Hourly,
        /// Daily, Monthly or Yearly exactly, case included. Any other value skips all four branches
        /// and yields a successful reply with Count 0 and empty Data.
        /// </summary>
        [HttpGet("GetAnalyticalReportParameterData/{AnalyticalReportId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalyticalReportParameterData(long AnalyticalReportId, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Any exception ends in the catch at the bottom, which answers with a generic
            // BadRequest instead of rethrowing. This covers token reading, relational and MongoDB
            // queries, expression evaluation and date parsing.
            try
            {
                // Stays empty when the header is missing or lacks the "Bearer " prefix.
                // ReadJwtToken then throws on the empty string, and the catch answers.
                string Token = string.Empty;
                string Authorization = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(Authorization) && Authorization.StartsWith("Bearer "))
                {
                    // The prefix match is case-sensitive, so a lower-case "bearer " leaves Token
                    // empty.
                    Token = Authorization.Substring("Bearer ".Length).Trim();
                }
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(Token);
                // _id is null when the token carries no "sub" claim, and it is passed on unchanged
                // to both lookups.
                var _id = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(_id);
                // Actions is consulted only for the non-SuperAdmin role further down.
                var Actions = UserCustomRoleIdsGetService.GetActionIds(_id);
                // A missing role stops the request here, before any role name is compared.
                if (Role == null)
                {
                    var Failure = new { Sattus = "0", Message = "Not Authorized" };
                    var Serialized = JsonConvert.SerializeObject(Failure);
                    return BadRequest(Serialized);
                }
                // Only these two role names get past this point. Any other role falls through to
                // the "right to access" failure at the end of the try block.
                if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check. A Digital Monitoring And Analytics user
                    // needs action id 12 in Actions; otherwise control reaches the "You Don't Have
                    // Permission" reply.
                    if (Role == "SuperAdmin" || Actions.Contains(12L))
                    {
                        // Required inputs are checked in a fixed order: id, then start, then end,
                        // then GroupBy. A request missing several of them reports only the first.
                        // skip and take are optional and get their defaults later.
                        if (AnalyticalReportId <= 0 || StartDateTime == null || EndDateTime == null || GroupBy == null)
                        {
                            if (AnalyticalReportId <= 0)
                            {
                                var Failure = new { Sattus = "0", Message = "Analytical Report Id Id Is Required" };
                                var Serialized = JsonConvert.SerializeObject(Failure);
                                return BadRequest(Serialized);
                            }
                            if (StartDateTime == null)
                            {
                                var Failure = new { Sattus = "0", Message = "Start Date Time Is Required" };
                                var Serialized = JsonConvert.SerializeObject(Failure);
                                return BadRequest(Serialized);
                            }
                            if (EndDateTime == null)
                            {
                                var Failure = new { Sattus = "0", Message = "End Date Time Is Required" };
                                var Serialized = JsonConvert.SerializeObject(Failure);
                                return BadRequest(Serialized);
                            }
                            if (GroupBy == null)
                            {
                                var Failure = new { Sattus = "0", Message = "Group By Is Required" };
                                var Serialized = JsonConvert.SerializeObject(Failure);
                                return BadRequest(Serialized);
                            }
                            var Failure3 = new { Sattus = "0", Message = "Invalid Credential" };
                            var Serialized3 = JsonConvert.SerializeObject(Failure3);
                            return BadRequest(Serialized3);
                        }
                        // FromUnixTimeMilliseconds gives a UTC value, and .DateTime keeps its
                        // clock time without the offset. The timestamps returned later are rebuilt
                        // with a zero offset, so both stay in the same UTC frame. Example: 3600000
                        // ms becomes one hour after the Unix epoch.
                        DateTime StartDate = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
                        DateTime EndDate = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;
                        // Count holds the total number of buckets before paging, so a client can
                        // walk Data with skip and take. It stays 0 when GroupBy matches no branch.
                        int? Count = 0;
                        // Eager loading brings in each report device with its device, and each
                        // report parameter with its device parameter, that parameter's unit and
                        // the unit chosen on the report. The loops below read these navigations
                        // without further loading. FirstOrDefault gives null for an unknown id.
                        AnalyticalReport AnalyticalReport = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportId).Include(x => x.AnalyticalReportDevices).ThenInclude(x => x.Devices).Include(x => x.AnalyticalReportDevices).ThenInclude(x => x.AnalyticalReportDeviceParameters).ThenInclude(x => x.DeviceParameters).ThenInclude(x => x.Uoms).Include(x => x.AnalyticalReportDevices).ThenInclude(x => x.AnalyticalReportDeviceParameters).ThenInclude(x => x.Uoms).FirstOrDefault();
                        // An unknown report id reuses the generic "Invalid Credential" message
                        // rather than a not-found reply.
                        if (AnalyticalReport == null)
                        {
                            var Failure = new { Sattus = "0", Message = "Invalid Credential" };
                            var Serialized = JsonConvert.SerializeObject(Failure);
                            return BadRequest(Serialized);
                        }
                        // Receives one entry per bucket on the requested page, in chronological
                        // order. Each entry carries every device and parameter of the report.
                        List<AnalyticalReportDateForParameter> AnalyticalReportDateForParameterList = new List<AnalyticalReportDateForParameter>();
                        #region Hourly
                        // Hourly buckets start at StartDate itself, not at the top of the hour,
                        // and each is exactly one hour after the previous one.
                        if (GroupBy == "Hourly")
                        {
                            // Example: a start of 10:30 and an end of 13:15 are 2h45m apart. That
                            // is 2 whole hours, plus 1, so 3 buckets at 10:30, 11:30 and 12:30. An
                            // end of exactly 13:30 would add a fourth.
                            Count = CountSteps(StartDate, EndDate, TimeSpan.TicksPerHour);
                            // Only the requested page of bucket strings is generated. With no skip
                            // or take this is the first 10 buckets.
                            IEnumerable<string> Lst = PageSteps(StartDate, (int)Count, TimeSpan.TicksPerHour, skip, take);
                            foreach (var item in Lst)
                            {
                                List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>();
                                // The string round trip drops seconds and smaller units, so a
                                // start of 10:30:45 is queried and reported as 10:30:00.
                                DateTime ParsedDateTime = DateTime.ParseExact(item, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                // Only calendar parts key the hourly lookup, so minutes play no
                                // part there: a bucket starting at 10:30 reads the document for
                                // hour 10.
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                int? RequestedHourDay = ParsedDateTime.Day;
                                int? RequestedHourHour = ParsedDateTime.Hour;
                                // Every bucket repeats the full device and parameter tree, even
                                // when no reading exists for that slot.
                                foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDevice = Device;
                                    var DeviceParameterList = AnalyticalReportDevice.AnalyticalReportDeviceParameters;
                                    List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>();
                                    foreach (var DeviceParameter in DeviceParameterList)
                                    {
                                        // Takes Avg from the first matching pre-aggregated
                                        // document. When none matches, FirstOrDefaultAsync gives
                                        // the default of Avg's type, and that becomes Value. One
                                        // MongoDB round trip is made per parameter per bucket, so
                                        // the page size multiplies the query count.
                                        var avgvalue = await ParamterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync(); double? Value = avgvalue;
                                        // FromUom is the unit defined on the device parameter
                                        // itself, read again from the relational store. The
                                        // averaged readings are treated as being in this unit.
                                        var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                        // ToUom is the unit chosen for this parameter on the
                                        // report. If the report sets none, it stays a blank Uom,
                                        // and the reply carries that object's default values.
                                        var ToUom = new Uom();
                                        if (DeviceParameter.Uoms != null)
                                        {
                                            // Re-reads the unit by id instead of using the loaded
                                            // navigation. If no row matches, ToUom becomes null
                                            // and the conversion block is skipped.
                                            ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.Uoms.Id).FirstOrDefault();
                                        }
                                        // The value passes through unchanged unless all of these
                                        // hold: both units are present, their ids differ, and
                                        // exactly one of rate or expression is stored for the
                                        // pair.
                                        double? ConvertedValue = Value;
                                        if (FromUom != null && ToUom != null)
                                        {
                                            // Equal units need no conversion. A blank ToUom
                                            // carries its default id, so the comparison and the
                                            // lookups below use that id.
                                            if (FromUom?.Id != ToUom?.Id)
                                            {
                                                // Rate and expression come from two separate queries
                                                // on the same unit pair. If several rows exist for
                                                // the pair, each query takes whichever row the
                                                // database returns first.
                                                var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                // A rate is applied only when no expression exists;
                                                // a row holding both, or neither, leaves the value
                                                // as read. Example: rate 0.001 applied to 2500 gives
                                                // 2.5. A null value stays null through the
                                                // multiplication.
                                                if (ConversionRate != null && Expression == null)
                                                {
                                                    ConvertedValue = ConvertedValue * ConversionRate;
                                                }
                                                else if (ConversionRate == null && Expression != null && ConvertedValue != null)
                                                {
                                                    // Invariant culture keeps a decimal point in the
                                                    // substituted number, which the DataTable expression
                                                    // parser expects. Example: "(@Value - 32) * 5 / 9"
                                                    // with 212 becomes "(212 - 32) * 5 / 9".
                                                    string result = Expression.Replace("@Value", ConvertedValue.Value.ToString(CultureInfo.InvariantCulture));
                                                    DataTable dt = new DataTable();
                                                    // DataTable.Compute evaluates the text as a
                                                    // data-column expression with an empty filter; for
                                                    // the example above it returns 100. A malformed
                                                    // expression throws and ends in the outer catch.
                                                    double convertedValue = Convert.ToDouble(dt.Compute(result, string.Empty));
                                                    ConvertedValue = convertedValue;
                                                }
                                            }
                                        }
                                        // The unit block always describes ToUom. When a conversion
                                        // ran, value and label agree. When none ran, the label is
                                        // still ToUom's even though the value is as read.
                                        var DeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                        {
                                            DeviceParameterUomId = ToUom.Id,
                                            DeviceParameterUomName = ToUom.Name,
                                            DeviceParameterUomSymbol = ToUom.Symbol,
                                            Value = ConvertedValue,

                                        };
                                        // Id and name come from the eagerly loaded device
                                        // parameter, not from the report parameter's own id field.
                                        var AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                        {
                                            DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                            DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                            AnalyticalReportDeviceParameterUom = DeviceParameterUom
                                        };
                                        AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                    }
                                    // A device with no parameters still appears, with an empty
                                    // parameter list.
                                    var AnalyticalReportDeviceForParameter = new AnalyticalReportDevicesForParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList,
                                    };
                                    AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDeviceForParameter);
                                }
                                // The bucket start is read as UTC, matching how StartDateTime was
                                // converted. The returned milliseconds therefore equal the
                                // request's start plus whole steps, minus any seconds dropped in
                                // parsing.
                                var AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                };
                                // Entries are appended in bucket order, which PageSteps yields
                                // ascending.
                                AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                            }
                        }
                        #endregion
                        #region Daily
                        // Daily buckets also start at the start's time of day, not at midnight,
                        // and step by exactly 24 hours.
                        if (GroupBy == "Daily")
                        {
                            // Example: a start on day 1 at 18:00 and an end on day 3 at 06:00 are
                            // 36 hours apart. That is 1 whole day, plus 1, so buckets for days 1
                            // and 2 only. Day 3 is left out because the end's time of day is
                            // earlier than the start's.
                            Count = CountSteps(StartDate, EndDate, TimeSpan.TicksPerDay);
                            IEnumerable<string> Lst = PageSteps(StartDate, (int)Count, TimeSpan.TicksPerDay, skip, take);
                            foreach (var item in Lst)
                            {
                                List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>();
                                DateTime ParsedDateTime = DateTime.ParseExact(item, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                // The daily lookup keys on year, month and day, so the time of day
                                // in the bucket affects only the returned timestamp.
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                int? RequestedHourDay = ParsedDateTime.Day;
                                foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDevice = Device;
                                    var DeviceParameterList = AnalyticalReportDevice.AnalyticalReportDeviceParameters;
                                    List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>();
                                    foreach (var DeviceParameter in DeviceParameterList)
                                    {
                                        // Same lookup as the hourly branch, against the daily
                                        // collection and without an hour filter.
                                        var avgvalue = await ParamterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync(); double? Value = avgvalue;
                                        // From here the unit conversion repeats the hourly branch
                                        // step for step. A change to it must be made in all four
                                        // branches to keep them consistent.
                                        var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                        var ToUom = new Uom();
                                        if (DeviceParameter.Uoms != null)
                                        {
                                            ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.Uoms.Id).FirstOrDefault();
                                        }
                                        double? ConvertedValue = Value;
                                        if (FromUom != null && ToUom != null)
                                        {
                                            if (FromUom?.Id != ToUom?.Id)
                                            {
                                                var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                if (ConversionRate != null && Expression == null)
                                                {
                                                    ConvertedValue = ConvertedValue * ConversionRate;
                                                }
                                                else if (ConversionRate == null && Expression != null && ConvertedValue != null)
                                                {
                                                    string result = Expression.Replace("@Value", ConvertedValue.Value.ToString(CultureInfo.InvariantCulture));
                                                    DataTable dt = new DataTable();
                                                    double convertedValue = Convert.ToDouble(dt.Compute(result, string.Empty));
                                                    ConvertedValue = convertedValue;
                                                }
                                            }
                                        }
                                        var DeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                        {
                                            DeviceParameterUomId = ToUom.Id,
                                            DeviceParameterUomName = ToUom.Name,
                                            DeviceParameterUomSymbol = ToUom.Symbol,
                                            Value = ConvertedValue,

                                        };
                                        var AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                        {
                                            DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                            DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                            AnalyticalReportDeviceParameterUom = DeviceParameterUom
                                        };
                                        AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                    }
                                    var AnalyticalReportDeviceForParameter = new AnalyticalReportDevicesForParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList,
                                    };
                                    AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDeviceForParameter);
                                }
                                // Each daily entry is stamped with its bucket start, time of day
                                // included.
                                var AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                };
                                AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                            }
                        }
                        #endregion
                        #region Monthly
                        // Months and years have no fixed length in ticks, so this branch and the
                        // yearly one build buckets by calendar loops instead of CountSteps and
                        // PageSteps.
                        if (GroupBy == "Monthly")
                        {
                            List<string> hourlyList = new List<string>();
                            // Both raw timestamps are non-null here, and a start after the end
                            // yields no buckets. Year*12+Month compares whole months. Example: a
                            // start in November and an end in the following February give Y*12+11
                            // and Y*12+14, so four buckets.
                            while (StartDateTime <= EndDateTime && StartDate.Year * 12 + StartDate.Month <= EndDate.Year * 12 + EndDate.Month)
                            {
                                hourlyList.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                // AddMonths clamps the day to the target month's length, and the
                                // clamped day then carries on: a start on the 31st steps to the
                                // 30th or 28th and stays there. Only year and month reach the
                                // query, so this shifts just the returned timestamps.
                                StartDate = StartDate.AddMonths(1);
                            }
                            // The whole month list is built before paging, so Count is the full
                            // number of months.
                            Count = hourlyList.Count();
                            // Uses the same defaults as PageSteps, skip 0 and take 10. Skip treats
                            // a negative count as 0, and Take returns nothing for a count of zero
                            // or less.
                            IEnumerable<string> Lst = hourlyList.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var item in Lst)
                            {
                                List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>();
                                DateTime ParsedDateTime = DateTime.ParseExact(item, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                // Day and time of the bucket are not used for the lookup, only
                                // year and month.
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDevice = Device;
                                    var DeviceParameterList = AnalyticalReportDevice.AnalyticalReportDeviceParameters;
                                    List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>();
                                    foreach (var DeviceParameter in DeviceParameterList)
                                    {
                                        // Monthly averages are matched on year and month alone.
                                        var avgvalue = await ParamterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync(); double? Value = avgvalue;
                                        var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                        var ToUom = new Uom();
                                        if (DeviceParameter.Uoms != null)
                                        {
                                            ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.Uoms.Id).FirstOrDefault();
                                        }
                                        double? ConvertedValue = Value;
                                        if (FromUom != null && ToUom != null)
                                        {
                                            if (FromUom?.Id != ToUom?.Id)
                                            {
                                                var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                if (ConversionRate != null && Expression == null)
                                                {
                                                    ConvertedValue = ConvertedValue * ConversionRate;
                                                }
                                                else if (ConversionRate == null && Expression != null && ConvertedValue != null)
                                                {
                                                    string result = Expression.Replace("@Value", ConvertedValue.Value.ToString(CultureInfo.InvariantCulture));
                                                    DataTable dt = new DataTable();
                                                    double convertedValue = Convert.ToDouble(dt.Compute(result, string.Empty));
                                                    ConvertedValue = convertedValue;
                                                }
                                            }
                                        }
                                        var DeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                        {
                                            DeviceParameterUomId = ToUom.Id,
                                            DeviceParameterUomName = ToUom.Name,
                                            DeviceParameterUomSymbol = ToUom.Symbol,
                                            Value = ConvertedValue,

                                        };
                                        var AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                        {
                                            DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                            DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                            AnalyticalReportDeviceParameterUom = DeviceParameterUom
                                        };
                                        AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                    }
                                    var AnalyticalReportDeviceForParameter = new AnalyticalReportDevicesForParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList,
                                    };
                                    AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDeviceForParameter);
                                }
                                // Stamped with the bucket start, which may have a clamped day, at
                                // the original time of day.
                                var AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                };
                                AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                            }
                        }
                        #endregion
                        #region Yearly
                        // Yearly buckets keep the start's month, day and time of day; only the
                        // year advances.
                        if (GroupBy == "Yearly")
                        {
                            List<string> hourlyList = new List<string>();
                            // Counts calendar years inclusively. Example: a start in any month of
                            // year Y and an end in any month of Y+2 give three buckets, even when
                            // the end falls before the start's anniversary in that year.
                            while (StartDateTime <= EndDateTime && StartDate.Year <= EndDate.Year)
                            {
                                hourlyList.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                // AddYears moves a leap-day start to the 28th of February, and
                                // later steps keep day 28.
                                StartDate = StartDate.AddYears(1);
                            }
                            Count = hourlyList.Count();
                            IEnumerable<string> Lst = hourlyList.Skip(skip ?? 0).Take(take ?? 10);
                            foreach (var item in Lst)
                            {
                                List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>();
                                DateTime ParsedDateTime = DateTime.ParseExact(item, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;
                                foreach (var Device in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDevice = Device;
                                    var DeviceParameterList = AnalyticalReportDevice.AnalyticalReportDeviceParameters;
                                    List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>();
                                    foreach (var DeviceParameter in DeviceParameterList)
                                    {
                                        // Yearly averages are matched on year alone.
                                        var avgvalue = await ParamterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync(); double? Value = avgvalue;
                                        var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                        var ToUom = new Uom();
                                        if (DeviceParameter.Uoms != null)
                                        {
                                            ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.Uoms.Id).FirstOrDefault();
                                        }
                                        double? ConvertedValue = Value;
                                        if (FromUom != null && ToUom != null)
                                        {
                                            if (FromUom?.Id != ToUom?.Id)
                                            {
                                                var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                if (ConversionRate != null && Expression == null)
                                                {
                                                    ConvertedValue = ConvertedValue * ConversionRate;
                                                }
                                                else if (ConversionRate == null && Expression != null && ConvertedValue != null)
                                                {
                                                    string result = Expression.Replace("@Value", ConvertedValue.Value.ToString(CultureInfo.InvariantCulture));
                                                    DataTable dt = new DataTable();
                                                    double convertedValue = Convert.ToDouble(dt.Compute(result, string.Empty));
                                                    ConvertedValue = convertedValue;
                                                }
                                            }
                                        }
                                        var DeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                        {
                                            DeviceParameterUomId = ToUom.Id,
                                            DeviceParameterUomName = ToUom.Name,
                                            DeviceParameterUomSymbol = ToUom.Symbol,
                                            Value = ConvertedValue,

                                        };
                                        var AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                        {
                                            DeviceParameterId = DeviceParameter.DeviceParameters.Id,
                                            DeviceParameterName = DeviceParameter.DeviceParameters.Name,
                                            AnalyticalReportDeviceParameterUom = DeviceParameterUom
                                        };
                                        AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                    }
                                    var AnalyticalReportDeviceForParameter = new AnalyticalReportDevicesForParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList,
                                    };
                                    AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDeviceForParameter);
                                }
                                var AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                };
                                AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                            }
                        }
                        #endregion
                        // Count is the total before paging, while Data holds only the current
                        // page. Both are serialized into one JSON string and sent with 200 OK.
                        var Response = new { Status = "1", Count = Count, Data = AnalyticalReportDateForParameterList };
                        var SerializedResponse = JsonConvert.SerializeObject(Response);
                        return Ok(SerializedResponse);
                    }
                    // Reached only by a Digital Monitoring And Analytics user whose actions lack
                    // id 12.
                    var Failure2 = new { Sattus = "0", Message = "You Don't Have Permission" };
                    var Serialized2 = JsonConvert.SerializeObject(Failure2);
                    return BadRequest(Serialized2);
                }
                // Reached by any role other than the two accepted above.
                var Failure1 = new { Sattus = "0", Message = "You Don't Have The Right To Access" };
                var Serialized1 = JsonConvert.SerializeObject(Failure1);
                return BadRequest(Serialized1);
            }
            catch (Exception)
            {
                // The exception detail is discarded, so the client sees only this message.
                var Failure = new { Sattus = "0", Message = "Something Went Wrong" };
                var Serialized = JsonConvert.SerializeObject(Failure);
                return BadRequest(Serialized);
            }
        }

        /// <summary>
        /// Returns how many steps of StepTicks fit from Start to End, counting Start itself, so an
        /// End landing exactly on a step is included. A Start after End gives 0. Example: 10:00 to
        /// 13:00 in hours gives 3 + 1 = 4. The integer division drops any partial final step.
        /// </summary>
        private static int CountSteps(DateTime Start, DateTime End, long StepTicks)
        {
            return Start <= End ? (int)((End - Start).Ticks / StepTicks + 1) : 0;
        }

        /// <summary>
        /// Lazily yields only the page's bucket starts as "dd/MM/yyyy HH:mm" strings, which the
        /// caller parses back with the same format, so the two must change together. A negative
        /// skip or take is clamped to 0, and the page never runs past Total. Example: Total 30,
        /// skip 25 and take 10 give First 25 and Last 30, so five strings.
        /// </summary>
        private static IEnumerable<string> PageSteps(DateTime Start, int Total, long StepTicks, int? skip, int? take)
        {
            long First = Math.Max(skip ?? 0, 0);
            long Last = Math.Min(Total, First + Math.Max(take ?? 10, 0));
            for (long i = First; i < Last; i++)
            {
                // Each start is computed from Start as i * StepTicks, not by repeated addition.
                // The counter is a long, so the product is 64-bit.
                yield return Start.AddTicks(i * StepTicks).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            }
        }
    }
}
