/*
 * Serves a POST endpoint that returns averaged readings of chosen device parameters between two
 * Unix-millisecond bounds, grouped into hourly, daily, monthly or yearly time slots and returned
 * one page of slots at a time. The caller's role and action ids are looked up from the token's
 * subject claim before any input or data is read. For each slot on the page, every requested
 * device and parameter is resolved from the relational context, and its average is read from the
 * MongoDB collection for that grouping. The value is then optionally converted to a requested unit
 * through a stored rate or expression. GetPeriodPage builds the hourly and daily slot pages, while
 * the monthly and yearly branches list every slot and page the list afterwards.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using FluentValidation;
using MongoDB.Driver;
using PharmaMqtt;
using PharmaCommon.Models;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.MongoDb;
using System.Data;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// The body lists devices and, for each device, parameters with an optional target unit id.
        /// The query string carries the range, the grouping and the paging. Data comes back nested
        /// as slot, then device, then parameter, each in the order the body gives them.
        /// </summary>
        [HttpPost]
        [Route("GetLiveAnalyticalReportParameterData")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetLiveAnalyticalReportParameterData([FromBody] AnalyticalReportLiveDataForParameter AnalyticalReportLiveDataForParameter, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Everything runs inside one try, so any exception ends in the same "Something Went
            // Wrong" response with Code "0". That covers token parsing, database and MongoDB
            // queries, slot parsing, null lookups and expression evaluation.
            try
            {
                //get user id from token
                string? Token = string.Empty;
                // The header value is taken as it is. Only a value that starts exactly with
                // "Bearer ", case-sensitive and with the trailing space, is cut down to a token;
                // otherwise Token stays empty.
                string? AuthorizationToken = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(AuthorizationToken) && AuthorizationToken.StartsWith("Bearer "))
                {
                    // Trim removes spaces left after the prefix, so "Bearer  abc " yields "abc".
                    Token = AuthorizationToken.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token to reach its claims. An empty or malformed
                // token makes it throw, which ends in the generic error response.
                var jwtSecurityToken = handler.ReadJwtToken(Token);
                // The "sub" claim is taken as the user id; when the claim is absent, Id is null
                // and is still passed to both lookups.
                var Id = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role is compared below as a plain string, and the action ids are searched
                // for one specific id, so these two lookups feed only the checks that follow.
                var Role = UserCustomRoleIdsGetService.GetRole(Id);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(Id);

                // A null role stops the request before any range or data check.
                if (Role == null)
                {
                    var data = new
                    {
                        Code = "0",
                        Message = "Not Authorized"
                    };
                    var jsonpak = JsonConvert.SerializeObject(data);
                    // Every error leaves as a 400 carrying Code "0" and a Message, and only the
                    // message tells the cases apart.
                    return BadRequest(jsonpak);
                }
                else
                {
                    // Only these three exact role names reach the data. Any other non-null role
                    // gets the "right to access" refusal at the bottom.
                    if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin skips the action check. The other two roles must also hold
                        // action id 11 or they get the permission refusal.
                        if (Role == "SuperAdmin" || Actions.Contains(11))
                        {
                            // The nested checks report only the first missing input, in the order
                            // start, end, group. Skip and take are optional and get defaults
                            // later.
                            if (StartDateTime == null || EndDateTime == null || GroupBy == null)
                            {
                                if (StartDateTime == null)
                                {
                                    var data = new
                                    {
                                        Code = "0",
                                        Message = "Start Date Time Is Required"
                                    };
                                    var jsonpak = JsonConvert.SerializeObject(data);
                                    return BadRequest(jsonpak);
                                }
                                else if (EndDateTime == null)
                                {
                                    var data = new
                                    {
                                        Code = "0",
                                        Message = "End Date Time Is Required"
                                    };
                                    var jsonpak = JsonConvert.SerializeObject(data);
                                    return BadRequest(jsonpak);
                                }
                                else if (GroupBy == null)
                                {
                                    var data = new
                                    {
                                        Code = "0",
                                        Message = "Group By Is Required"
                                    };
                                    var jsonpak = JsonConvert.SerializeObject(data);
                                    return BadRequest(jsonpak);
                                }
                                else
                                {
                                    var data = new
                                    {
                                        Code = "0",
                                        Message = "Invalid Credential"
                                    };
                                    var jsonpak = JsonConvert.SerializeObject(data);
                                    return BadRequest(jsonpak);
                                }
                            }

                            //Define StartDate and EndDate based on Milli Seconds
                            DateTime StartDate = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
                            // FromUnixTimeMilliseconds yields a UTC offset, and .DateTime drops
                            // it, so both bounds hold UTC clock time with an unspecified kind.
                            // Slots are later turned back into milliseconds with a zero offset, so
                            // no local time zone shifts them on the round trip.
                            DateTime EndDate = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;

                            //Count
                            int? Count = 0;
                            // Holds one entry per slot on the page. Count, by contrast, is the
                            // total number of slots in the range, so a client can page through
                            // them.
                            List<AnalyticalReportDateForParameter> AnalyticalReportDateForParameterList = new List<AnalyticalReportDateForParameter>() { };

                            #region Hourly Datas
                            // The hourly branch returns its own response here instead of falling
                            // through to the shared one at the end, though the body has the same
                            // shape.
                            if (GroupBy == "Hourly")
                            {
                                //Get Skip and Take page of HourPeriod
                                var DataList = GetPeriodPage(StartDate, EndDate, TimeSpan.FromHours(1), skip, take, out int HourPeriodCount);
                                // HourPeriodCount is the number of whole hours in the range plus
                                // one, not the size of DataList.
                                Count = HourPeriodCount;

                                // Each slot string comes from GetPeriodPage in "dd/MM/yyyy HH:mm",
                                // so it parses back with the same exact format. Seconds and
                                // fractions of the start time are lost on this round trip.
                                foreach (var item in DataList)
                                {
                                    List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>() { };
                                    // A start at 10:30:45 gives slots at 10:30, 11:30 and so on.
                                    // Those minutes reach the response, while the lookup uses only
                                    // the hour.
                                    DateTime ParsedDateTime = DateTime.ParseExact(item.ToString(), "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                    // The calendar parts are the keys of the hourly collection.
                                    // The minute plays no part, so a slot at 10:30 reads the
                                    // document for hour 10.
                                    int? RequestedHourYear = ParsedDateTime.Year;
                                    int? RequestedHourMonth = ParsedDateTime.Month;
                                    int? RequestedHourDay = ParsedDateTime.Day;
                                    int? RequestedHourHour = ParsedDateTime.Hour;

                                    // A device id listed twice in the body is processed twice and
                                    // appears twice under the slot.
                                    foreach (var Device in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {
                                        #region Current Device
                                        // This is one synchronous query per device per slot. A
                                        // DeviceId with no row leaves CurrentDevice null, and
                                        // reading its Id below then throws into the generic error
                                        // response.
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        // A device with an empty parameter list still appears,
                                        // with no parameters. A null list throws in the loop
                                        // below.
                                        var DeviceParameters = Device.AnalyticalReportLiveDeviceParameters;

                                        List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>() { };
                                        // Every query below runs once per parameter, per device,
                                        // per slot. A page of 10 hourly slots with 2 devices of 3
                                        // parameters each therefore makes 60 MongoDB reads and up
                                        // to 300 relational queries.
                                        foreach (var DeviceParameter in DeviceParameters)
                                        {
                                            #region Current Device Parameter
                                            // An unknown DeviceParameterId leaves this null, and
                                            // the request throws later when its Id and Name are
                                            // read.
                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();
                                            // Matches on parameter id, year, month, day and hour,
                                            // and takes only the Avg field of the first match.
                                            // When no document matches, FirstOrDefaultAsync yields
                                            // the default of that projection.
                                            double? RealtimeValue = await ParamterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();
                                            double? DeviceParameterValue = RealtimeValue;

                                            // The unit stored on the parameter row through its
                                            // Uoms navigation is the unit the average is in, and
                                            // the source of any conversion.
                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            // Without a requested unit id, ToUom stays a blank Uom
                                            // rather than null, so the response still gets a unit
                                            // object built from its default fields.
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                // A requested id that matches no unit sets ToUom to
                                                // null. The conversion is then skipped, and reading
                                                // ToUom.Id below throws into the generic error.
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            // Both units must be known for a conversion to happen;
                                            // a parameter with no stored unit keeps its raw
                                            // average.
                                            if (FromUom != null && ToUom != null)
                                            {
                                                // Equal ids mean the value is already in the
                                                // requested unit. With a blank ToUom the lookup runs
                                                // with its default id; when no conversion row
                                                // matches that pair, the value passes through
                                                // unchanged.
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    // Rate and Expression come from two separate queries
                                                    // on the same from/to pair. If several rows match,
                                                    // each query takes the first row the database
                                                    // returns.
                                                    var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    // A conversion happens only when exactly one of the
                                                    // two is set; both set or both null leaves the value
                                                    // as read. A null average stays null when
                                                    // multiplied, because arithmetic on double? is
                                                    // lifted.
                                                    if (Rate != null && Expression == null)
                                                    {
                                                        // For example, an average of 2.5 with a rate of 1000
                                                        // gives 2500.
                                                        DeviceParameterValue = DeviceParameterValue * Rate;
                                                    }
                                                    else if (Rate == null && Expression != null && DeviceParameterValue != null)
                                                    {
                                                        // The value is written with the invariant culture,
                                                        // so its decimal separator is a dot, which DataTable
                                                        // expressions expect. For example, "@Value * 1.8 +
                                                        // 32" with a value of 20 becomes "20 * 1.8 + 32".
                                                        var MathExpression = Expression.Replace("@Value", DeviceParameterValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        // DataTable.Compute parses and evaluates the text;
                                                        // the example above yields 68. An expression it
                                                        // can't parse or evaluate throws into the generic
                                                        // error response.
                                                        var MathResult = new System.Data.DataTable().Compute(MathExpression, string.Empty);
                                                        DeviceParameterValue = Convert.ToDouble(MathResult);
                                                    }
                                                }
                                            }

                                            // The unit block reports the target unit, or the blank
                                            // Uom's defaults when none was requested, together
                                            // with the value after any conversion.
                                            AnalyticalReportDeviceParameterUom AnalyticalReportDeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                            {
                                                DeviceParameterUomId = ToUom.Id,
                                                DeviceParameterUomName = ToUom.Name,
                                                DeviceParameterUomSymbol = ToUom.Symbol,
                                                Value = DeviceParameterValue
                                            };

                                            // The parameter's id and name come from the stored
                                            // row, not from the request body.
                                            AnalyticalReportDeviceParameters AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                            {
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                AnalyticalReportDeviceParameterUom = AnalyticalReportDeviceParameterUom
                                            };
                                            AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                            #endregion
                                        }

                                        AnalyticalReportDevicesForParameter AnalyticalReportDevicesForParameter = new AnalyticalReportDevicesForParameter()
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList
                                        };
                                        // Devices are appended in body order, so the response
                                        // order matches the request.
                                        AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDevicesForParameter);
                                        #endregion
                                    }

                                    // The slot instant is its parsed clock time read with a zero
                                    // offset. A slot at 10:30 therefore returns the milliseconds
                                    // of 10:30:00.000 UTC on that day.
                                    AnalyticalReportDateForParameter AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                    };
                                    // Slots are appended in page order, earliest first.
                                    AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                                }

                                // Data holds only this page, while Count gives the total for
                                // paging.
                                var data = new
                                {
                                    Code = "1",
                                    Count = Count,
                                    Data = AnalyticalReportDateForParameterList
                                };
                                var jsonpak = JsonConvert.SerializeObject(data);
                                return Ok(jsonpak);
                            }
                            #endregion

                            #region Daily Datas
                            // The daily branch repeats the hourly steps with day-long slots, but
                            // builds no response here; it falls through to the shared response
                            // after the yearly region.
                            if (GroupBy == "Daily")
                            {
                                //Get Skip and Take page of DayPeriod
                                var DataList = GetPeriodPage(StartDate, EndDate, TimeSpan.FromDays(1), skip, take, out int DayPeriodCount);
                                // For example, a start at 08:00 and an end at 07:59 three days
                                // later span 2 days and 23 hours 59 minutes. Integer division
                                // gives 2 whole days, so DayPeriodCount is 2 + 1 = 3.
                                Count = DayPeriodCount;

                                foreach (var item in DataList)
                                {
                                    List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>() { };
                                    // Each day slot keeps the start's time of day, such as 08:00.
                                    // That time goes into the returned milliseconds, while the
                                    // lookup below ignores it.
                                    DateTime ParsedDateTime = DateTime.ParseExact(item.ToString(), "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                    // Only year, month and day key the daily collection; the
                                    // variable names are carried over from the hourly branch.
                                    int? RequestedHourYear = ParsedDateTime.Year;
                                    int? RequestedHourMonth = ParsedDateTime.Month;
                                    int? RequestedHourDay = ParsedDateTime.Day;

                                    foreach (var Device in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {
                                        #region Current Device
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var DeviceParameters = Device.AnalyticalReportLiveDeviceParameters;

                                        List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>() { };
                                        foreach (var DeviceParameter in DeviceParameters)
                                        {
                                            #region Current Device Parameter
                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();
                                            // This is the same lookup against the daily
                                            // collection, without the hour condition.
                                            double? RealtimeValue = await ParamterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();
                                            double? DeviceParameterValue = RealtimeValue;

                                            // The unit conversion follows the hourly branch
                                            // exactly: a stored rate or expression from the
                                            // parameter's unit to the requested one.
                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    if (Rate != null && Expression == null)
                                                    {
                                                        DeviceParameterValue = DeviceParameterValue * Rate;
                                                    }
                                                    else if (Rate == null && Expression != null && DeviceParameterValue != null)
                                                    {
                                                        var MathExpression = Expression.Replace("@Value", DeviceParameterValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        var MathResult = new System.Data.DataTable().Compute(MathExpression, string.Empty);
                                                        DeviceParameterValue = Convert.ToDouble(MathResult);
                                                    }
                                                }
                                            }

                                            AnalyticalReportDeviceParameterUom AnalyticalReportDeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                            {
                                                DeviceParameterUomId = ToUom.Id,
                                                DeviceParameterUomName = ToUom.Name,
                                                DeviceParameterUomSymbol = ToUom.Symbol,
                                                Value = DeviceParameterValue
                                            };

                                            AnalyticalReportDeviceParameters AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                            {
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                AnalyticalReportDeviceParameterUom = AnalyticalReportDeviceParameterUom
                                            };
                                            AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                            #endregion
                                        }

                                        AnalyticalReportDevicesForParameter AnalyticalReportDevicesForParameter = new AnalyticalReportDevicesForParameter()
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList
                                        };
                                        AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDevicesForParameter);
                                        #endregion
                                    }

                                    AnalyticalReportDateForParameter AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                    };
                                    AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                                }
                            }
                            #endregion

                            #region Monthly Datas
                            // Monthly slots are listed in full first and then paged, unlike the
                            // hourly and daily pages, which GetPeriodPage builds directly.
                            if (GroupBy == "Monthly")
                            {
                                //Get List of MonthPeriod
                                var MonthPeriodList = new List<string>();
                                // Year*12+Month turns a month into one increasing number, so the
                                // loop runs while the slot's month is not past the end month,
                                // whatever the days. A start in month 11 and an end in month 2 of
                                // the next year gives 4 slots. The StartDateTime <= EndDateTime
                                // test makes a reversed range give no slots at all.
                                for (DateTime Date = StartDate; StartDateTime <= EndDateTime && Date.Year * 12 + Date.Month <= EndDate.Year * 12 + EndDate.Month; Date = Date.AddMonths(1))
                                {
                                    // AddMonths keeps the start's day where it can and clamps to
                                    // the month's last day otherwise. A start on the 31st becomes
                                    // the 30th in a 30-day month, and later slots stay on that
                                    // clamped day or earlier, because each step adds to the
                                    // previous date. Only the year and month are queried, so the
                                    // day affects only the returned instant.
                                    MonthPeriodList.Add(Date.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                }
                                // Count is the full number of month slots, taken before paging.
                                Count = MonthPeriodList.Count();

                                //Skip and Take to Data
                                var DataList = MonthPeriodList.Skip(skip != null ? (int)skip : 0).Take(take != null ? (int)take : 10);

                                // The page above defaults skip to 0 and take to 10.
                                // Enumerable.Skip treats a negative skip as 0, and a zero or
                                // negative take gives an empty page.
                                foreach (var item in DataList)
                                {
                                    List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>() { };
                                    // Only year and month key the monthly collection.
                                    DateTime ParsedDateTime = DateTime.ParseExact(item.ToString(), "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                    int? RequestedHourYear = ParsedDateTime.Year;
                                    int? RequestedHourMonth = ParsedDateTime.Month;

                                    foreach (var Device in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {
                                        #region Current Device
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var DeviceParameters = Device.AnalyticalReportLiveDeviceParameters;

                                        List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>() { };
                                        foreach (var DeviceParameter in DeviceParameters)
                                        {
                                            #region Current Device Parameter
                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();
                                            // Looks up the monthly average by parameter id, year
                                            // and month.
                                            double? RealtimeValue = await ParamterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();
                                            double? DeviceParameterValue = RealtimeValue;

                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    if (Rate != null && Expression == null)
                                                    {
                                                        DeviceParameterValue = DeviceParameterValue * Rate;
                                                    }
                                                    else if (Rate == null && Expression != null && DeviceParameterValue != null)
                                                    {
                                                        var MathExpression = Expression.Replace("@Value", DeviceParameterValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        var MathResult = new System.Data.DataTable().Compute(MathExpression, string.Empty);
                                                        DeviceParameterValue = Convert.ToDouble(MathResult);
                                                    }
                                                }
                                            }

                                            AnalyticalReportDeviceParameterUom AnalyticalReportDeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                            {
                                                DeviceParameterUomId = ToUom.Id,
                                                DeviceParameterUomName = ToUom.Name,
                                                DeviceParameterUomSymbol = ToUom.Symbol,
                                                Value = DeviceParameterValue
                                            };

                                            AnalyticalReportDeviceParameters AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                            {
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                AnalyticalReportDeviceParameterUom = AnalyticalReportDeviceParameterUom
                                            };
                                            AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                            #endregion
                                        }

                                        AnalyticalReportDevicesForParameter AnalyticalReportDevicesForParameter = new AnalyticalReportDevicesForParameter()
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList
                                        };
                                        AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDevicesForParameter);
                                        #endregion
                                    }

                                    AnalyticalReportDateForParameter AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                    };
                                    AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                                }
                            }
                            #endregion

                            #region Yearly Datas
                            // Yearly slots are listed and paged in the same way as the monthly
                            // ones.
                            if (GroupBy == "Yearly")
                            {
                                //Get List of YearPeriod
                                var YearPeriodList = new List<string>();
                                // The loop runs while the slot's year is not past the end year. A
                                // range within one year gives one slot, and a start in year Y with
                                // an end in Y+2 gives 3. AddYears from February 29 lands on
                                // February 28, and later slots keep that day.
                                for (DateTime Date = StartDate; StartDateTime <= EndDateTime && Date.Year <= EndDate.Year; Date = Date.AddYears(1))
                                {
                                    YearPeriodList.Add(Date.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                }
                                // Count is the full number of year slots, taken before paging.
                                Count = YearPeriodList.Count();

                                //Skip and Take to Data
                                var DataList = YearPeriodList.Skip(skip != null ? (int)skip : 0).Take(take != null ? (int)take : 10);

                                // Paging uses the same defaults as the monthly branch: skip 0 and
                                // take 10.
                                foreach (var item in DataList)
                                {
                                    List<AnalyticalReportDevicesForParameter> AnalyticalReportDevicesForParameterList = new List<AnalyticalReportDevicesForParameter>() { };
                                    DateTime ParsedDateTime = DateTime.ParseExact(item.ToString(), "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                    // Only the year keys the yearly collection.
                                    int? RequestedHourYear = ParsedDateTime.Year;

                                    foreach (var Device in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {
                                        #region Current Device
                                        var CurrentDevice = context.Devices.Where(x => x.Id == Device.DeviceId).FirstOrDefault();
                                        var DeviceParameters = Device.AnalyticalReportLiveDeviceParameters;

                                        List<AnalyticalReportDeviceParameters> AnalyticalReportDeviceParametersList = new List<AnalyticalReportDeviceParameters>() { };
                                        foreach (var DeviceParameter in DeviceParameters)
                                        {
                                            #region Current Device Parameter
                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();
                                            // Looks up the yearly average by parameter id and year
                                            // alone.
                                            double? RealtimeValue = await ParamterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();
                                            double? DeviceParameterValue = RealtimeValue;

                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            if (FromUom != null && ToUom != null)
                                            {
                                                if (FromUom?.Id != ToUom?.Id)
                                                {
                                                    var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                                    var Expression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();
                                                    if (Rate != null && Expression == null)
                                                    {
                                                        DeviceParameterValue = DeviceParameterValue * Rate;
                                                    }
                                                    else if (Rate == null && Expression != null && DeviceParameterValue != null)
                                                    {
                                                        var MathExpression = Expression.Replace("@Value", DeviceParameterValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                        var MathResult = new System.Data.DataTable().Compute(MathExpression, string.Empty);
                                                        DeviceParameterValue = Convert.ToDouble(MathResult);
                                                    }
                                                }
                                            }

                                            AnalyticalReportDeviceParameterUom AnalyticalReportDeviceParameterUom = new AnalyticalReportDeviceParameterUom()
                                            {
                                                DeviceParameterUomId = ToUom.Id,
                                                DeviceParameterUomName = ToUom.Name,
                                                DeviceParameterUomSymbol = ToUom.Symbol,
                                                Value = DeviceParameterValue
                                            };

                                            AnalyticalReportDeviceParameters AnalyticalReportDeviceParameters = new AnalyticalReportDeviceParameters()
                                            {
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                AnalyticalReportDeviceParameterUom = AnalyticalReportDeviceParameterUom
                                            };
                                            AnalyticalReportDeviceParametersList.Add(AnalyticalReportDeviceParameters);
                                            #endregion
                                        }

                                        AnalyticalReportDevicesForParameter AnalyticalReportDevicesForParameter = new AnalyticalReportDevicesForParameter()
                                        {
                                            DeviceId = CurrentDevice.Id,
                                            DeviceName = CurrentDevice.Name,
                                            AnalyticalReportDeviceParameters = AnalyticalReportDeviceParametersList
                                        };
                                        AnalyticalReportDevicesForParameterList.Add(AnalyticalReportDevicesForParameter);
                                        #endregion
                                    }

                                    AnalyticalReportDateForParameter AnalyticalReportDateForParameter = new AnalyticalReportDateForParameter()
                                    {
                                        DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                        AnalyticalReportDevicesForParameter = AnalyticalReportDevicesForParameterList
                                    };
                                    AnalyticalReportDateForParameterList.Add(AnalyticalReportDateForParameter);
                                }
                            }
                            #endregion

                            // This shared response serves the daily, monthly and yearly branches.
                            // A GroupBy that matches none of the four names, compared
                            // case-sensitively, skips every branch and returns Code "1" with Count
                            // 0 and an empty Data.
                            var RealtimeData = new
                            {
                                Code = "1",
                                Count = Count,
                                Data = AnalyticalReportDateForParameterList
                            };
                            // The object is serialized to a string here, so the client receives
                            // this JSON text as the body.
                            var RealtimeDatajsonpak = JsonConvert.SerializeObject(RealtimeData);
                            return Ok(RealtimeDatajsonpak);
                        }
                        else
                        {
                            // Reached by the two restricted roles when their actions lack id 11.
                            var data = new
                            {
                                Code = "0",
                                Message = "You Don't Have Permission"
                            };
                            var jsonpak = JsonConvert.SerializeObject(data);
                            return BadRequest(jsonpak);
                        }
                    }
                    else
                    {
                        // Reached by any non-null role outside the three named ones.
                        var data = new
                        {
                            Code = "0",
                            Message = "You Don't Have The Right To Access"
                        };
                        var jsonpak = JsonConvert.SerializeObject(data);
                        return BadRequest(jsonpak);
                    }
                }
            }
            catch (Exception)
            {
                // Every exception type gets this same body, and no exception detail is returned.
                var data = new
                {
                    Code = "0",
                    Message = "Something Went Wrong"
                };
                var jsonpak = JsonConvert.SerializeObject(data);
                return BadRequest(jsonpak);
            }
        }

        /// <summary>
        /// Builds only the requested page of fixed-length slots counted from StartDate, without
        /// listing the whole range. The total slot count is reported through PeriodCount.
        /// </summary>
        private static List<string> GetPeriodPage(DateTime StartDate, DateTime EndDate, TimeSpan Period, int? skip, int? take, out int PeriodCount)
        {
            // The total is the number of whole periods in the range plus one for the slot at
            // StartDate, or 0 when the end comes first. For example, 10:30 to 13:15 with one-hour
            // periods spans 2 hours 45 minutes; integer division gives 2, so there are 3 slots at
            // 10:30, 11:30 and 12:30.
            PeriodCount = EndDate < StartDate ? 0 : (int)((EndDate - StartDate).Ticks / Period.Ticks) + 1;
            var Page = new List<string>();
            // A null or negative skip starts at slot 0. First and Last are long, so adding take to
            // First can't overflow int.
            long First = skip != null ? Math.Max((int)skip, 0) : 0;
            // Take defaults to 10. A zero or negative take puts Last at or below First, so the
            // page is empty.
            long Last = First + (take != null ? (int)take : 10);
            // The loop stops at whichever comes first, the page end or the last slot. With the 3
            // slots above, skip 1 and take 10 give indices 1 and 2, that is 11:30 and 12:30. A
            // skip of 3 or more gives an empty page while PeriodCount stays 3.
            for (long Index = First; Index < PeriodCount && Index < Last; Index++)
            {
                // Each slot is StartDate plus Index whole periods, formatted to the minute with
                // the invariant culture so the caller's ParseExact with the same format reads it
                // back.
                Page.Add(StartDate.AddTicks(Index * Period.Ticks).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            return Page;
        }
    }
}
