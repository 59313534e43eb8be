/*
 * Builds a time-series report of custom-parameter averages for one analytical report, nested per
 * time step, then per device, then per parameter. The action parses the bearer token, checks the
 * caller's role and action id 12, validates the report id, the millisecond range and GroupBy, and
 * loads the report's devices and custom parameters once from the relational context. It then turns
 * the range into a list of step start times, pages that list with skip and take, and for each
 * paged step reads one Avg value per parameter from the hourly, daily, monthly or yearly document
 * collection. GetFixedStepDatePage builds the hourly and daily pages without listing the whole
 * range.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models.Setting;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaCommon.Models.AnalyticalReporting;
using MongoDB.Driver;
using MongoDB.Bson;

namespace PharmaApi.Controllers.Setting
{

    public partial class AnalyticalReportController : ControllerBase
    {

        /// <summary>
        /// Every answer is a JSON string. A failure goes out as 400 with a one-entry object whose
        /// key is "0" and whose value is the message. A success goes out as 200 with Code "1", the
        /// total step Count and the paged Data.
        /// </summary>
        [HttpGet("GetAnalyticalReportCustomParameterData/{AnalyticalReportId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalyticalReportCustomParameterData(long AnalyticalReportId,[FromQuery] long? StartDateTime = null,
                                      [FromQuery] long? EndDateTime = null, [FromQuery] string? GroupBy = null ,[FromQuery] int? skip =null , [FromQuery] int? take =null)
            {
            // Any exception in the body, from token parsing through the SQL and MongoDB reads, is
            // caught below and answered with the generic message.
            try
            {
                string jwt = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();
                // Only a header starting with "Bearer " supplies the token. Otherwise jwt stays
                // empty, ReadJwtToken throws, and the request ends in "Something Went Wrong".
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    jwt = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                // ReadJwtToken decodes the token without checking its signature or lifetime. That
                // checking is left to the "ApiUser" policy on the action.
                var jsonToken = handler.ReadJwtToken(jwt);

                // The subject claim may be absent, in which case null is passed to both lookups.
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(id);
                var customActionIds = UserCustomRoleIdsGetService.GetActionIds(id);




                // A missing role is rejected first, before the role names or any input are looked
                // at.
                if (Role is null)
                {
                    var dicE = new Dictionary<string, string> {

                                {"0","Not Authorized" },
                            };

                    var jsonRE = JsonConvert.SerializeObject(dicE);
                    return BadRequest(jsonRE);
                }


                // Only these two roles go on. Role and permission checks run before input
                // validation, so a caller without access gets the access message even when
                // parameters are missing.
                if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without consulting the action list. The other role passes
                    // only if the list contains this id.
                    if (Role == "SuperAdmin" || customActionIds.Contains(12))
                    {

                        // The checks below run in this order and return on the first one that
                        // fails, so a request missing both dates reports only the start date.
                        if (AnalyticalReportId <= 0 || StartDateTime == null || EndDateTime == null || GroupBy == null )
                        {

                            // An id of zero or below counts as missing.
                            if (AnalyticalReportId <= 0)
                            {
                                var dicAnalyticalReport = new Dictionary<string, string> {

                                    {"0","Report Id Is Required" },
                                };

                                var jsonAnalyticalReport = JsonConvert.SerializeObject(dicAnalyticalReport);
                                return BadRequest(jsonAnalyticalReport);
                            }

                            if (StartDateTime == null)
                            {

                                var dicStartDateTime = new Dictionary<string, string> {

                                    {"0","Start Date Time Is Required" },
                                };

                                var jsonStartDateTime = JsonConvert.SerializeObject(dicStartDateTime);
                                return BadRequest(jsonStartDateTime);


                            }

                            if (EndDateTime == null)
                            {

                                var dicEndDateTime = new Dictionary<string, string> {

                                    {"0","End Date Time Is Required" },
                                };

                                var jsonEndDateTime = JsonConvert.SerializeObject(dicEndDateTime);
                                return BadRequest(jsonEndDateTime);

                            }

                            // Any non-null GroupBy passes this check. A name that is not
                            // recognised is only handled later, by falling through all four
                            // branches.
                            if (GroupBy == null)
                            {

                                var dicGroupBy = new Dictionary<string, string> {

                                    {"0","Group By Is Required" },
                                };

                                var jsonGroupBy = JsonConvert.SerializeObject(dicGroupBy);
                                return BadRequest(jsonGroupBy);

                            }

                            var dicEd = new Dictionary<string, string> {

                                    {"0","Invalid Credential" },
                                };

                            var jsonEd = JsonConvert.SerializeObject(dicEd);
                            return BadRequest(jsonEd);

                        }


                        // Convert UnixTimeMs to DateTime object
                        DateTime startDate = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                        // FromUnixTimeMilliseconds yields an offset of zero, so both DateTime
                        // values hold UTC clock time with an unspecified Kind. For example,
                        // 3600000 becomes one hour after the Unix epoch. These values drive the
                        // step lists and the Year, Month, Day and Hour filters below.
                        DateTime endDate = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;


                        // Holds the total number of steps before paging. It stays 0 when GroupBy
                        // matches none of the four names.
                        int? Count = 0;

                        // The report is loaded once, with its devices, each device's custom
                        // parameter links, and each link's parameter definition and unit. The
                        // loops below then read these from memory and query only MongoDB.
                        var AnalyticalReport = context.AnalyticalReports.Include(x => x.AnalyticalReportDevices).ThenInclude(x => x.Devices).
                            Include(x => x.AnalyticalReportDevices).ThenInclude(x => x.AnalyticalReportDeviceCustomParameters).ThenInclude(x => x.DeviceCustomParameters).
                            ThenInclude(x => x.Uoms).Include(x => x.AnalyticalReportDevices).ThenInclude(x => x.AnalyticalReportDeviceCustomParameters).Where(x => x.Id == AnalyticalReportId).FirstOrDefault();
                       
                        // An unknown report id ends here with "Invalid Credential".
                        if (AnalyticalReport == null)
                        {
                            var dic21 = new Dictionary<string, string> {

                                {"0","Invalid Credential" },
                            };

                            var json7 = JsonConvert.SerializeObject(dic21);
                            return BadRequest(json7);
                        }

                        // One entry per paged time step, in the order the step list produces.
                        List<AnalyticalReportDateForCustomParameter> AnalyticalReportDateForCustomParameterList = new List<AnalyticalReportDateForCustomParameter>();


                        // GroupBy is compared exactly, so "hourly" or any other spelling skips all
                        // four branches and returns Code "1" with Count 0 and an empty Data list.
                        if(GroupBy== "Hourly")
                        {
                            // Hourly steps start at startDate itself, not at a whole hour. A start
                            // at 10:30 gives steps at 10:30, 11:30 and so on, and each step is
                            // matched to the document for its hour.
                            var dateListLimit = GetFixedStepDatePage(startDate, endDate, TimeSpan.TicksPerHour, skip, take, out int hourCount);
                            Count = hourCount;

                            foreach (var DateTimeMs in dateListLimit)
                            {

                                List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();


                                // The step string is parsed back with the same format it was
                                // written in, so seconds and fractions of the start time are lost
                                // and the returned time is minute-aligned.
                                DateTime ParsedDateTime = DateTime.ParseExact(DateTimeMs, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                int? RequestedHourDay = ParsedDateTime.Day;
                                // The hourly document is found by these four fields, so the
                                // minutes of the step play no part in the lookup.
                                int? RequestedHourHour = ParsedDateTime.Hour;

                                // Every device and every custom parameter appears in each step
                                // whether or not a document exists. So a step for three devices
                                // with four parameters each makes twelve MongoDB lookups.
                                foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    // These are the link rows loaded above, and their
                                    // DeviceCustomParameterId is the key used for the MongoDB
                                    // lookup.
                                    var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                    List<AnalyticalReportDeviceCustomParameters> AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                    foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                    {


                                        // Only the Avg field is projected. FirstOrDefaultAsync
                                        // gives the default of Avg's type when no document matches
                                        // this parameter and hour, and the first document returned
                                        // when several match.
                                        var CustomParameterDoc = await CustomParamterHourlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                        x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();

                                        var Value = CustomParameterDoc;

                                        // The definition's unit must be present. If Uoms is null,
                                        // reading Id throws and the whole request ends in the
                                        // generic error.
                                        var DeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Value,

                                        };

                                        var DeviceCustomParameters = new AnalyticalReportDeviceCustomParameters()
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            AnalyticalReportDeviceCustomParameterUom = DeviceCustomParameterUom
                                        };

                                        AnalyticalReportDeviceCustomParametersList.Add(DeviceCustomParameters);
                                    }

                                    // A device with no custom parameters still gets an entry, with
                                    // an empty parameter list.
                                    var Devices = new AnalyticalReportDevicesForCustomParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList

                                    };

                                    AnalyticalReportDevicesForCustomParameterList.Add(Devices);

                                }



                                // The step time is read as UTC again, so the returned milliseconds
                                // are on the request's scale. For a request starting on a whole
                                // minute, the first step returns StartDateTime unchanged.
                                var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                };

                                AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                            }


                        }


                        else if (GroupBy == "Daily")
                        {

                            // Daily steps add whole days to startDate and keep its time of day.
                            // Only Year, Month and Day pick the document, so the time of day does
                            // not change which document is read. For example, a range of 2.5 days
                            // gives a Count of 3.
                            var dateListLimit = GetFixedStepDatePage(startDate, endDate, TimeSpan.TicksPerDay, skip, take, out int dayCount);
                            Count = dayCount;

                            foreach (var DateTimeMs in dateListLimit)
                            {

                                List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();

                                DateTime ParsedDateTime = DateTime.ParseExact(DateTimeMs, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;
                                int? RequestedHourDay = ParsedDateTime.Day;

                                foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                    List<AnalyticalReportDeviceCustomParameters> AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                    foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                    {

                                        // Same lookup as in the hourly branch, without the Hour
                                        // filter. When nothing matches, the value is the default
                                        // of Avg's type.
                                        var CustomParameterDoc = await CustomParamterDailyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                            x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();

                                        var Value = CustomParameterDoc;

                                        var DeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Value,

                                        };

                                        var DeviceCustomParameters = new AnalyticalReportDeviceCustomParameters()
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            AnalyticalReportDeviceCustomParameterUom = DeviceCustomParameterUom
                                        };

                                        AnalyticalReportDeviceCustomParametersList.Add(DeviceCustomParameters);
                                    }

                                    var Devices = new AnalyticalReportDevicesForCustomParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList

                                    };

                                    AnalyticalReportDevicesForCustomParameterList.Add(Devices);

                                }

                                var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                };

                                AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                            }


                        }

                        else if (GroupBy == "Monthly")
                        {
                            // Monthly steps are listed in full before paging. The loop stops when
                            // the month index Year*12+Month of the stepped date passes that of
                            // endDate, so whole calendar months count regardless of day: a start
                            // late in one month and an end early in the third month after it gives
                            // four entries.
                            var dateList = new List<string>();
                            // StartDateTime and EndDateTime do not change inside the loop, so that
                            // part only decides whether it runs at all. A start after the end
                            // gives no entries and Count 0. startDate is overwritten here, so its
                            // first value is gone once the loop finishes.
                            while (StartDateTime <= EndDateTime && startDate.Year * 12 + startDate.Month <= endDate.Year * 12 + endDate.Month)
                            {
                                dateList.Add(startDate.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                // AddMonths clamps the day to the length of the target month, and
                                // the lower day then carries forward, so a start on the 31st drops
                                // to the 28th or 29th after February. Lookups use only Year and
                                // Month, so this changes the returned DateTime but not the
                                // document read.
                                startDate = startDate.AddMonths(1);
                            }

                            // Count is the full number of months before paging.
                            Count = dateList.Count();

                            // Skip and Take default to 0 and 10. LINQ treats a negative skip as
                            // zero and a take of zero or less as empty. For example, 14 months
                            // with skip 10 return the last four.
                            var dateListLimit = dateList.Skip(skip.HasValue ? skip.Value : 0).Take(take.HasValue ? take.Value : 10);

                            foreach (var DateTimeMs in dateListLimit)
                            {

                                List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();

                                DateTime ParsedDateTime = DateTime.ParseExact(DateTimeMs, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;
                                int? RequestedHourMonth = ParsedDateTime.Month;

                                foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                    List<AnalyticalReportDeviceCustomParameters> AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                    foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                    {

                                        // Only Year and Month pick the monthly document.
                                        var CustomParameterDoc = await CustomParamterMonthlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                        x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();

                                        var Value = CustomParameterDoc;

                                        var DeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Value,

                                        };

                                        var DeviceCustomParameters = new AnalyticalReportDeviceCustomParameters()
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            AnalyticalReportDeviceCustomParameterUom = DeviceCustomParameterUom
                                        };

                                        AnalyticalReportDeviceCustomParametersList.Add(DeviceCustomParameters);
                                    }

                                    var Devices = new AnalyticalReportDevicesForCustomParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList

                                    };

                                    AnalyticalReportDevicesForCustomParameterList.Add(Devices);

                                }

                                var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                };

                                AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                            }
                        }

                        else if (GroupBy == "Yearly")
                        {

                            var dateList = new List<string>();
                            // Yearly steps work the same way on the year number alone. A range
                            // that starts late in one year and ends early two years later lists
                            // three years.
                            while (StartDateTime <= EndDateTime && startDate.Year <= endDate.Year)
                            {
                                dateList.Add(startDate.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                // AddYears moves a 29 February start to 28 February, and the later
                                // steps keep the 28th.
                                startDate = startDate.AddYears(1);
                            }

                            Count = dateList.Count();
                            // Paging uses the same defaults as the monthly branch.
                            var dateListLimit = dateList.Skip(skip.HasValue ? skip.Value : 0).Take(take.HasValue ? take.Value : 10);

                            foreach (var DateTimeMs in dateListLimit)
                            {

                                List<AnalyticalReportDevicesForCustomParameter> AnalyticalReportDevicesForCustomParameterList = new List<AnalyticalReportDevicesForCustomParameter>();

                                DateTime ParsedDateTime = DateTime.ParseExact(DateTimeMs, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                                int? RequestedHourYear = ParsedDateTime.Year;

                                foreach (var AnalyticalReportDevice in AnalyticalReport.AnalyticalReportDevices)
                                {
                                    var AnalyticalReportDeviceCustomParameters = AnalyticalReportDevice.AnalyticalReportDeviceCustomParameters;
                                    List<AnalyticalReportDeviceCustomParameters> AnalyticalReportDeviceCustomParametersList = new List<AnalyticalReportDeviceCustomParameters>();
                                    foreach (var DeviceCustomParameter in AnalyticalReportDeviceCustomParameters)
                                    {

                                        // The yearly collection is matched on the year only.
                                        var CustomParameterDoc = await CustomParamterYearlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                       x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();

                                        var Value = CustomParameterDoc;

                                        var DeviceCustomParameterUom = new AnalyticalReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Value,

                                        };

                                        var DeviceCustomParameters = new AnalyticalReportDeviceCustomParameters()
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            AnalyticalReportDeviceCustomParameterUom = DeviceCustomParameterUom
                                        };

                                        AnalyticalReportDeviceCustomParametersList.Add(DeviceCustomParameters);
                                    }

                                    var Devices = new AnalyticalReportDevicesForCustomParameter()
                                    {
                                        DeviceId = AnalyticalReportDevice.Devices.Id,
                                        DeviceName = AnalyticalReportDevice.Devices.Name,
                                        AnalyticalReportDeviceCustomParameters = AnalyticalReportDeviceCustomParametersList

                                    };

                                    AnalyticalReportDevicesForCustomParameterList.Add(Devices);

                                }

                                var AnalyticalReportDateForCustomParameter = new AnalyticalReportDateForCustomParameter()
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    AnalyticalReportDevicesForCustomParameter = AnalyticalReportDevicesForCustomParameterList
                                };

                                AnalyticalReportDateForCustomParameterList.Add(AnalyticalReportDateForCustomParameter);

                            }
                        }

                        // Count is the total number of steps in the range, not the number in Data,
                        // so a client can page through the range with skip and take. Code "1" is
                        // set on every path that reaches here, including an empty Data list.
                        var dic = new DataWithCountWithMutliLanguageModelV2<List<AnalyticalReportDateForCustomParameter>>()
                        {
                            Code = "1",
                            Count =  Count,
                            Data = AnalyticalReportDateForCustomParameterList

                        };

                        var json = JsonConvert.SerializeObject(dic);
                        return Ok(json);

                    }
                    else
                    {
                        // A "Digital Monitoring And Analytics" user whose action list lacks the id
                        // ends here.
                        var dicE = new Dictionary<string, string> {
                                {"0","You Don't Have Permission"},
                            };
                        var jsonE = JsonConvert.SerializeObject(dicE);
                        return BadRequest(jsonE);
                    }
                }
                else
                {
                    // Any other non-null role ends here.
                    var dicE0 = new Dictionary<string, string> {
                                {"0","You Don't Have The Right To Access"},
                            };
                    var jsonE0 = JsonConvert.SerializeObject(dicE0);
                    return BadRequest(jsonE0);
                }


            }
            catch (Exception)
            {
                // The exception itself is discarded. The caller sees only this message, whatever
                // failed.
                var dic = new Dictionary<string, string> {
                            {"0","Something Went Wrong"},
                        };
                var json = JsonConvert.SerializeObject(dic);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Lists the start times of one page of steps of a fixed length without building the whole
        /// range. The total number of steps in the range comes back through count.
        /// </summary>
        private static List<string> GetFixedStepDatePage(DateTime startDate, DateTime endDate, long stepTicks, int? skip, int? take, out int count)
        {
            // count is the number of step boundaries from startDate to endDate inclusive, and 0
            // when the range is reversed. For example, 10:00 to 13:30 with one-hour steps gives 3
            // whole hours plus the start, so 4 steps: 10:00, 11:00, 12:00 and 13:00.
            count = startDate <= endDate ? (int)((endDate - startDate).Ticks / stepTicks) + 1 : 0;
            // A negative skip is treated as zero, the same way LINQ Skip treats it in the other
            // branches.
            long first = Math.Max(skip.HasValue ? skip.Value : 0, 0);
            // take defaults to 10 and a negative take becomes zero. last is capped at count, so a
            // page past the end comes back empty. With count 4, skip 2 and take 10, first is 2 and
            // last is 4, giving the 12:00 and 13:00 steps.
            long last = Math.Min(first + Math.Max(take.HasValue ? take.Value : 10, 0), count);
            var page = new List<string>();
            for (long i = first; i < last; i++)
            {
                // Each step is computed from startDate as i whole steps. The string drops seconds,
                // so the caller's ParseExact gets back a minute-aligned time.
                page.Add(startDate.AddTicks(i * stepTicks).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            return page;
        }



    }
   
}
