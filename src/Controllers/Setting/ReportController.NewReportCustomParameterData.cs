/*
 * Serves a paged, time-bucketed report of averaged custom-parameter readings for every device
 * attached to one stored report. The action reads the caller's subject from the bearer token,
 * checks role and action permissions, and validates the query. It then loads the report with its
 * devices, custom parameters and units through Entity Framework. It expands the start–end range
 * into hourly, daily, monthly or yearly buckets, keeps one page of them, and for each bucket,
 * device and parameter reads one precomputed average from the matching MongoDB collection. Success
 * returns a JSON string with Value "1"; each refusal, validation error or caught exception returns
 * Value "0" with a message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi;
using PharmaCommon.Models;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using MongoDB.Bson;
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// StartDateTime and EndDateTime are Unix epoch milliseconds and GroupBy picks the bucket
        /// size. Skip and take page over time buckets, not over devices or readings.
        /// </summary>
        [HttpGet("GetNewReportCustomParameterData/{ReportId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetNewReportCustomParameterData(long ReportId, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {
                // Token stays empty when the header is absent or lacks the "Bearer " prefix. The
                // prefix match is case-sensitive, so a header starting with "bearer " is not
                // stripped.
                var Token = string.Empty;
                var Header = Request!.Headers["Authorization"]!.ToString();
                if (!string.IsNullOrEmpty(Header) && Header.StartsWith("Bearer "))
                {
                    Token = Header.Substring("Bearer ".Length).Trim();
                }
                var jwtHandler = new JwtSecurityTokenHandler();
                // ReadJwtToken parses the token's header and claims. An empty or malformed string
                // throws here, and the request ends in the catch block with "Something Went
                // Wrong".
                var readToken = jwtHandler.ReadJwtToken(Token);
                // The "sub" claim supplies the id used for both the role and the action lookups.
                // It is null when the token carries no such claim.
                var Id = readToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(Id!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Id!);
                // A null role is the first refusal and is checked before any role name comparison.
                if (Role == null)
                {
                    var ErrorResponse = new { Value = "0", Result = "Not Authorized" };
                    var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                    return BadRequest(ErrorJsonResponse);
                }
                // Only these two role names get past this point. Any other non-null role receives
                // "You Don't Have The Right To Access".
                if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check entirely. The other role must have action
                    // id 9 in its list, otherwise it receives "You Don't Have Permission".
                    if (Role == "SuperAdmin" || ActionIds.Contains(9))
                    {
                        // Parameters are checked in a fixed order, and only the first missing one
                        // is reported. For example, a request lacking both dates gets "Start Date
                        // Time Is Required". GroupBy is only checked for null, so an empty or
                        // unknown value passes here.
                        if (ReportId <= 0 || StartDateTime == null || EndDateTime == null || GroupBy == null)
                        {
                            if (ReportId <= 0)
                            {
                                var ErrorResponse = new { Value = "0", Result = "Report Id Is Required" };
                                var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                                return BadRequest(ErrorJsonResponse);
                            }
                            if (StartDateTime == null)
                            {
                                var ErrorResponse = new { Value = "0", Result = "Start Date Time Is Required" };
                                var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                                return BadRequest(ErrorJsonResponse);
                            }
                            if (EndDateTime == null)
                            {
                                var ErrorResponse = new { Value = "0", Result = "End Date Time Is Required" };
                                var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                                return BadRequest(ErrorJsonResponse);
                            }
                            if (GroupBy == null)
                            {
                                var ErrorResponse = new { Value = "0", Result = "Group By Is Required" };
                                var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                                return BadRequest(ErrorJsonResponse);
                            }
                            var ErrorResponse1 = new { Value = "0", Result = "Invalid Credential" };
                            var ErrorJsonResponse1 = JsonConvert.SerializeObject(ErrorResponse1);
                            return BadRequest(ErrorJsonResponse1);
                        }
                        // Both millisecond values become DateTime values on the UTC clock with the
                        // offset dropped. Later arithmetic therefore ignores time zones, and
                        // result timestamps are rebuilt with a zero offset.
                        var StartDate = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                        var EndDate = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;
                        // Stays 0 when GroupBy matches none of the four names. The response is
                        // then a success with Count 0 and an empty Result.
                        int? Count = 0;
                        // Each Include chain loads a navigation that the bucket loops read later:
                        // device id and name, parameter id and name, and unit id, name and symbol.
                        // The lookup is by primary key and runs synchronously.
                        var Report = context.Reports.Include(x => x.ReportDevices).ThenInclude(x => x.Devices).Include(x => x.ReportDevices).ThenInclude(x => x.ReportDeviceCustomParameters).ThenInclude(x => x.DeviceCustomParameters).ThenInclude(x => x.Uoms).Where(x => x.Id == ReportId).FirstOrDefault();
                        // An unknown report id is answered with "Invalid Credential" rather than a
                        // not-found message.
                        if (Report == null)
                        {
                            var ErrorResponse = new { Value = "0", Result = "Invalid Credential" };
                            var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                            return BadRequest(ErrorJsonResponse);
                        }
                        // Collects one entry per returned bucket, in chronological order,
                        // whichever GroupBy branch runs.
                        var NewReportDateForCustomParameterList = new List<NewReportDateForCustomParameter>();
                        if (GroupBy == "Hourly")
                        {
                            // Inclusive bucket count: every clock hour from the start's to the
                            // end's. For example, 10:30 to 13:15 touches hours 10, 11, 12 and 13,
                            // giving 4 buckets. An end before the start gives 0 buckets.
                            var StepCount = StartDate <= EndDate ? EndDate.Ticks / TimeSpan.TicksPerHour - StartDate.Ticks / TimeSpan.TicksPerHour + 1 : 0;
                            // Count is the total number of buckets before paging, so a client can
                            // work out how many pages exist.
                            Count = (int)StepCount;
                            // A negative skip or take is clamped to 0. A missing take defaults to
                            // a page of 10 buckets.
                            var SkipCount = skip == null ? 0 : Math.Max(skip.Value, 0);
                            var TakeCount = take == null ? 10 : Math.Max(take.Value, 0);
                            var DateTimeToProcess = new List<string>();
                            // Only the page's indexes are generated. For example, with 30 buckets,
                            // skip 20 and take 10 give indexes 20 to 29, while skip 25 gives 25 to
                            // 29. Widening to long keeps skip plus take from overflowing int.
                            for (long i = SkipCount; i < StepCount && i < (long)SkipCount + TakeCount; i++)
                            {
                                // Each bucket is the start shifted by whole hours, so it keeps the
                                // start's minutes, for example 10:30, 11:30 and 12:30. The format
                                // string drops seconds and milliseconds.
                                DateTimeToProcess.Add(StartDate.AddHours(i).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                            }
                            foreach (var requestedHourStr in DateTimeToProcess)
                            {
                                var NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();
                                // Parsing the string back yields the bucket time truncated to the
                                // minute. Only its calendar parts up to the hour feed the lookup,
                                // so the minutes never change which summary row is found.
                                var ParsedDateTime = DateTime.ParseExact(requestedHourStr, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                var RequestedHourYear = ParsedDateTime.Year;
                                var RequestedHourMonth = ParsedDateTime.Month;
                                var RequestedHourDay = ParsedDateTime.Day; 
                                var RequestedHourHour = ParsedDateTime.Hour;
                                // Every bucket repeats the full device and parameter structure,
                                // including entries for which no average exists. Devices and
                                // parameters appear in the order the loaded collections enumerate
                                // them.
                                foreach (var ReportDevice in Report.ReportDevices)
                                {
                                    var DeviceCustomParameterList = ReportDevice.ReportDeviceCustomParameters;
                                    var NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();
                                    foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                    {   
                                        // Runs one MongoDB query per bucket, device and parameter,
                                        // so a page of 10 hourly buckets over 3 devices with 4
                                        // parameters each makes 120 sequential round trips. The
                                        // filter needs exact matches on the year, month, day and
                                        // hour fields, and only Avg is projected. With no matching
                                        // document, FirstOrDefaultAsync yields the projected
                                        // type's default.
                                        var Avg = await CustomParamterHourlyCollection
                                                        .Find(x => 
                                                            x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                                            x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour
                                                        )
                                                        .Project(x => x.Avg)
                                                        .FirstOrDefaultAsync();
                                        
                                        // Unit details come from the Uoms navigation loaded with
                                        // the report. The ternary passes Avg through unchanged,
                                        // null included.
                                        var NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Avg == null ? null : Avg
                                        };

                                        // The identifier written out comes from the loaded
                                        // DeviceCustomParameters entity, whereas the query above
                                        // filtered on the join row's DeviceCustomParameterId.
                                        var NewReportDeviceCustomParameter = new NewReportDeviceCustomParameter
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            NewReportDeviceCustomParameterUom = NewReportDeviceCustomParameterUom
                                        };
                                        NewReportDeviceCustomParametersList.Add(NewReportDeviceCustomParameter);
                                    }
                                    // Adds one device entry per report device, holding that
                                    // device's parameter entries for the current bucket.
                                    var NewReportDevicesForCustomParameter = new NewReportDevicesForCustomParameter
                                    {
                                        DeviceId = ReportDevice.Devices.Id,
                                        DeviceName = ReportDevice.Devices.Name,
                                        NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                    };
                                    NewReportDevicesForCustomParameterList.Add(NewReportDevicesForCustomParameter);
                                }
                                // The bucket time is read as UTC and turned back into epoch
                                // milliseconds. For example, a start of 10:30:45.500 gives a first
                                // bucket of 10:30:00.000, which is 45 500 ms earlier than the
                                // requested start.
                                var NewReportDateForCustomParameter = new NewReportDateForCustomParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList,
                                };
                                NewReportDateForCustomParameterList.Add(NewReportDateForCustomParameter);
                            }
                        }
                        else if(GroupBy == "Daily")
                        {
                            // Daily buckets follow the same inclusive rule. For example, 1st 08:00
                            // to 3rd 07:00 touches the 1st, the 2nd and the 3rd, giving 3 buckets.
                            var StepCount = StartDate <= EndDate ? EndDate.Ticks / TimeSpan.TicksPerDay - StartDate.Ticks / TimeSpan.TicksPerDay + 1 : 0;
                            // Count here is the inclusive day count described above, taken before
                            // paging.
                            Count = (int)StepCount;
                            var SkipCount = skip == null ? 0 : Math.Max(skip.Value, 0);
                            var TakeCount = take == null ? 10 : Math.Max(take.Value, 0);
                            var DateTimeToProcess = new List<string>();
                            // Uses the same paging window as the hourly loop, with the same long
                            // widening, but steps days instead of hours.
                            for (long i = SkipCount; i < StepCount && i < (long)SkipCount + TakeCount; i++)
                            {
                                // Each daily bucket keeps the start's time of day, for example
                                // 08:00 on the 1st, 2nd and 3rd. The daily lookup ignores the
                                // hour, so that time only shows in the returned timestamp.
                                DateTimeToProcess.Add(StartDate.AddDays(i).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                            }
                            foreach (var requestedHourStr in DateTimeToProcess)
                            {
                                var NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();
                                // Only year, month and day are read from the parsed bucket.
                                var ParsedDateTime = DateTime.ParseExact(requestedHourStr, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                var RequestedHourYear = ParsedDateTime.Year;
                                var RequestedHourMonth = ParsedDateTime.Month;
                                var RequestedHourDay = ParsedDateTime.Day; 
                                foreach (var ReportDevice in Report.ReportDevices)
                                {
                                    var DeviceCustomParameterList = ReportDevice.ReportDeviceCustomParameters;
                                    var NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();
                                    foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                    {   
                                        // Daily summaries are matched on year, month and day, with
                                        // one query per bucket, device and parameter.
                                        var Avg = await CustomParamterDailyCollection
                                                        .Find(x => 
                                                            x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                                            x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay
                                                        )
                                                        .Project(x => x.Avg)
                                                        .FirstOrDefaultAsync();
                                        
                                        // Assembles the unit and value the same way as the hourly
                                        // branch.
                                        var NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Avg == null ? null : Avg
                                        };

                                        var NewReportDeviceCustomParameter = new NewReportDeviceCustomParameter
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            NewReportDeviceCustomParameterUom = NewReportDeviceCustomParameterUom
                                        };
                                        NewReportDeviceCustomParametersList.Add(NewReportDeviceCustomParameter);
                                    }
                                    var NewReportDevicesForCustomParameter = new NewReportDevicesForCustomParameter
                                    {
                                        DeviceId = ReportDevice.Devices.Id,
                                        DeviceName = ReportDevice.Devices.Name,
                                        NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                    };
                                    NewReportDevicesForCustomParameterList.Add(NewReportDevicesForCustomParameter);
                                }
                                var NewReportDateForCustomParameter = new NewReportDateForCustomParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList,
                                };
                                NewReportDateForCustomParameterList.Add(NewReportDateForCustomParameter);
                            }
                        }
                        else if(GroupBy == "Monthly")
                        {
                            var AllDateTimeList = new List<string>();
                            // Monthly buckets are built for the whole range before paging. The
                            // epoch values never change inside the loop, so they only stop it from
                            // starting when the end precedes the start. The month index
                            // Year*12+Month ends the loop. For example, 15 Jan to 3 Mar covers
                            // Jan, Feb and Mar, giving 3 buckets.
                            while(StartDateTime <= EndDateTime && StartDate.Year * 12 + StartDate.Month <= EndDate.Year * 12 + EndDate.Month)
                            {
                                AllDateTimeList.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                // AddMonths clamps to the month's last day, and later steps keep
                                // the clamped day: 31 Jan becomes 28 or 29 Feb, then 28 or 29 Mar.
                                // The loop compares month indexes only, so the clamp never drops a
                                // month. StartDate is overwritten here and no longer holds the
                                // requested start afterwards.
                                StartDate = StartDate.AddMonths(1);
                            }
                            // Count is the full number of month buckets, taken before Skip and
                            // Take.
                            Count = AllDateTimeList.Count();
                            // Unlike the hourly and daily branches, skip and take go straight to
                            // LINQ here. Skip treats a negative count as 0, and Take with a
                            // negative count yields nothing.
                            var DateTimeToProcess = AllDateTimeList.Skip(skip == null ? 0 : skip.Value).Take(take == null ? 10 : take.Value);
                            foreach (var requestedHourStr in DateTimeToProcess)
                            {
                                var NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();
                                var ParsedDateTime = DateTime.ParseExact(requestedHourStr, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                var RequestedHourYear = ParsedDateTime.Year;
                                var RequestedHourMonth = ParsedDateTime.Month;
                                foreach (var ReportDevice in Report.ReportDevices)
                                {
                                    var DeviceCustomParameterList = ReportDevice.ReportDeviceCustomParameters;
                                    var NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();
                                    foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                    {   
                                        // Monthly summaries are matched on year and month only, so
                                        // the day carried in the bucket string plays no part.
                                        var Avg = await CustomParamterMonthlyCollection
                                                        .Find(x => 
                                                            x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                                            x.Year == RequestedHourYear && x.Month == RequestedHourMonth
                                                        )
                                                        .Project(x => x.Avg)
                                                        .FirstOrDefaultAsync();
                                        
                                        var NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Avg == null ? null : Avg
                                        };

                                        var NewReportDeviceCustomParameter = new NewReportDeviceCustomParameter
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            NewReportDeviceCustomParameterUom = NewReportDeviceCustomParameterUom
                                        };
                                        NewReportDeviceCustomParametersList.Add(NewReportDeviceCustomParameter);
                                    }
                                    var NewReportDevicesForCustomParameter = new NewReportDevicesForCustomParameter
                                    {
                                        DeviceId = ReportDevice.Devices.Id,
                                        DeviceName = ReportDevice.Devices.Name,
                                        NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                    };
                                    NewReportDevicesForCustomParameterList.Add(NewReportDevicesForCustomParameter);
                                }
                                // The monthly timestamp keeps the start's day and time, or the
                                // clamped day, rather than the first of the month.
                                var NewReportDateForCustomParameter = new NewReportDateForCustomParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList,
                                };
                                NewReportDateForCustomParameterList.Add(NewReportDateForCustomParameter);
                            }
                        }
                        else if(GroupBy == "Yearly")
                        {
                            var AllDateTimeList = new List<string>();
                            // Yearly buckets cover each calendar year from the start's to the
                            // end's, inclusive. For example, a June 2021 start and a February 2023
                            // end give 2021, 2022 and 2023.
                            while(StartDateTime <= EndDateTime && StartDate.Year <= EndDate.Year)
                            {
                                AllDateTimeList.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                                // AddYears keeps month, day and time, except that 29 Feb becomes
                                // 28 Feb in a non-leap year. Only the year is used afterwards.
                                StartDate = StartDate.AddYears(1);
                            }
                            Count = AllDateTimeList.Count();
                            // Pages over the complete list of years, the same way as the monthly
                            // branch.
                            var DateTimeToProcess = AllDateTimeList.Skip(skip == null ? 0 : skip.Value).Take(take == null ? 10 : take.Value);
                            foreach (var requestedHourStr in DateTimeToProcess)
                            {
                                var NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();
                                var ParsedDateTime = DateTime.ParseExact(requestedHourStr, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                var RequestedHourYear = ParsedDateTime.Year;
                                foreach (var ReportDevice in Report.ReportDevices)
                                {
                                    var DeviceCustomParameterList = ReportDevice.ReportDeviceCustomParameters;
                                    var NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();
                                    foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                    {   
                                        // Runs one query per year, device and parameter, matched
                                        // on the year field alone.
                                        var Avg = await CustomParamterYearlyCollection
                                                        .Find(x => 
                                                            x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId &&
                                                            x.Year == RequestedHourYear
                                                        )
                                                        .Project(x => x.Avg)
                                                        .FirstOrDefaultAsync();

                                        var NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom
                                        {
                                            DeviceCustomParameterUomId = DeviceCustomParameter.DeviceCustomParameters.Uoms.Id,
                                            DeviceCustomParameterUomName = DeviceCustomParameter.DeviceCustomParameters.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = DeviceCustomParameter.DeviceCustomParameters.Uoms.Symbol,
                                            Value = Avg == null ? null : Avg
                                        };

                                        var NewReportDeviceCustomParameter = new NewReportDeviceCustomParameter
                                        {
                                            DeviceCustomParameterId = DeviceCustomParameter.DeviceCustomParameters.Id,
                                            DeviceCustomParameterName = DeviceCustomParameter.DeviceCustomParameters.Name,
                                            NewReportDeviceCustomParameterUom = NewReportDeviceCustomParameterUom
                                        };
                                        NewReportDeviceCustomParametersList.Add(NewReportDeviceCustomParameter);
                                    }
                                    var NewReportDevicesForCustomParameter = new NewReportDevicesForCustomParameter
                                    {
                                        DeviceId = ReportDevice.Devices.Id,
                                        DeviceName = ReportDevice.Devices.Name,
                                        NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                    };
                                    NewReportDevicesForCustomParameterList.Add(NewReportDevicesForCustomParameter);
                                }
                                // The timestamp carries the start's month and day, not 1 January.
                                // For example, a start of 15 June 2021 gives a 2022 bucket stamped
                                // 15 June 2022.
                                var NewReportDateForCustomParameter = new NewReportDateForCustomParameter
                                {
                                    DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                    NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList,
                                };
                                NewReportDateForCustomParameterList.Add(NewReportDateForCustomParameter);
                            }
                        }
                        // Count is the total bucket count for the whole range, while Result holds
                        // only the requested page. The object is serialized to a JSON string
                        // before being passed to Ok.
                        var SuccessResponse = new { Value = "1", Count = Count, Result = NewReportDateForCustomParameterList };
                        var SuccessJsonResponse = JsonConvert.SerializeObject(SuccessResponse);
                        return Ok(SuccessJsonResponse);
                    }
                    else
                    {
                        // Reached by the non-SuperAdmin role when its action list lacks 9.
                        var ErrorResponse = new { Value = "0", Result = "You Don't Have Permission" };
                        var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                        return BadRequest(ErrorJsonResponse);
                    }
                }
                else
                {
                    // Reached by any non-null role other than the two named above.
                    var ErrorResponse = new { Value = "0", Result = "You Don't Have The Right To Access" };
                    var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                    return BadRequest(ErrorJsonResponse);
                }
            }
            catch(Exception Ex)
            {
                // Exceptions from token parsing, Entity Framework or MongoDB all get this same
                // message, and none of the exception's details go into the response.
                var ErrorResponse = new { Value = "0", Result = "Something Went Wrong" };
                var ErrorJsonResponse = JsonConvert.SerializeObject(ErrorResponse);
                return BadRequest(ErrorJsonResponse);
            }
        }
    }
}
