/*
 * Builds a paged time-series report of averaged custom-parameter values for a set of devices over
 * a requested time range. The POST action reads the caller's id from the bearer token's sub claim,
 * resolves role and action ids through UserCustomRoleIdsGetService, and only then validates the
 * range and grouping. The range is cut into hourly, daily, monthly or yearly slots. For each slot
 * in the requested page, every device and parameter from the request body is looked up in the
 * relational context for names and units, and its average is read from the MongoDB collection for
 * that grouping. Results nest as slot, then device, then parameter, and come back with the total
 * slot count; every rejection or exception becomes a 400 reply with st "0" and a message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.Setting;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection.Metadata.Ecma335;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;


namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// StartDateTime and EndDateTime are Unix epoch milliseconds, and GroupBy must be exactly
        /// "Hourly", "Daily", "Monthly" or "Yearly", matched case-sensitively; skip and take page
        /// over the slots and default to 0 and 10. Any other GroupBy value passes validation but
        /// matches no branch, so the reply is st "1" with Count 0 and an empty DataList.
        /// </summary>
        [HttpPost("GetLiveReportCustomParameterData")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetLiveReportCustomParameterData([FromBody] LiveDataForCustomParameter LiveDataForCustomParameter, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // The try covers every step, so a malformed token, an out-of-range timestamp, an
            // unknown device or parameter id, a parameter with no unit or a failed database call
            // all end in the catch at the bottom.
            try
            {
            //Retrieves users token
            string token = string.Empty;
            // Indexing the header collection gives an empty value when the header is absent, so
            // ToString yields an empty string here rather than null.
            string authorizationHeader = Request.Headers["Authorization"].ToString();

            // The prefix check is case-sensitive, so a header starting with "bearer " in lower
            // case leaves token empty.
            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
            {
                // The JWT token should be after "Bearer "
                token = authorizationHeader.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken throws on an empty or malformed string, so a missing or non-Bearer
            // header ends in the generic error reply rather than one of the messages below.
            var jwtToken = tokenHandler.ReadJwtToken(token);

            // Extract UserId from token claims
            var claims = jwtToken.Claims;

            // UserId is null when the token has no sub claim; it is the key for both the role and
            // the action lookups that follow.
            var UserId = claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role = UserCustomRoleIdsGetService.GetRole(UserId);
            // Role picks the branch below, and Actions is consulted only for the non-SuperAdmin
            // role, where it must contain action id 8.
            var Actions = UserCustomRoleIdsGetService.GetActionIds(UserId);
            // A null role is rejected before any other check, so such a user gets "Not Authorized"
            // even when the date parameters are also missing.
            if (Role == null)
            {
                // Every rejection uses this shape, st "0" plus msg; success is marked by st "1"
                // instead.
                var jsonResponse = new
                {
                    st = "0",
                    msg = "Not Authorized"
                };
                // The body is serialized to a JSON string with Newtonsoft first, and that string
                // is what BadRequest returns, as in every other reply of this action.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                return BadRequest(json);
            }
            //Checks users role
            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                //Checks users Permissions
                if (Role == "SuperAdmin" || Actions.Contains(8))
                {
                    // All three parameters must be present. The checks run in the order start,
                    // end, group, so a request missing several gets only the first message in that
                    // order; with both dates missing the reply is "Start Date Time Is Required".
                    if (StartDateTime == null || EndDateTime == null || GroupBy == null)
                    {
                        if (StartDateTime == null)
                        {
                            var jsonResponse = new
                            {
                                st = "0",
                                msg = "Start Date Time Is Required"
                            };
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                            return BadRequest(json);
                        }
                        else if (EndDateTime == null)
                        {
                            var jsonResponse = new
                            {
                                st = "0",
                                msg = "End Date Time Is Required"
                            };
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                            return BadRequest(json);
                        }
                        else if (GroupBy == null)
                        {
                            var jsonResponse = new
                            {
                                st = "0",
                                msg = "Group By Is Required"
                            };
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                            return BadRequest(json);
                        }
                        else
                        {
                            var jsonResponse = new
                            {
                                st = "0",
                                msg = "Invalid Credential"
                            };
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                            return BadRequest(json);
                        }
                    }
                    //Converts the Long values to dates
                    DateTime RequestedStartDateTime = DateTimeOffset.FromUnixTimeMilliseconds(StartDateTime.Value).DateTime;
                    // FromUnixTimeMilliseconds gives a zero offset and .DateTime drops it, leaving
                    // the UTC clock time with an unspecified Kind, so all slot arithmetic and the
                    // Year, Month, Day and Hour lookups run on UTC clock values. A value outside
                    // the range DateTimeOffset supports throws and ends in the catch.
                    DateTime RequestedEndDateTime = DateTimeOffset.FromUnixTimeMilliseconds(EndDateTime.Value).DateTime;

                    // Count is the total number of slots in the whole range, not the number in
                    // this page; it stays 0 when GroupBy matches no branch or when the end
                    // precedes the start.
                    int? Count = 0;
                    // One entry per slot in this page, in chronological order; each holds the
                    // devices in request order and, under each device, its parameters in request
                    // order.
                    List<NewReportDateForCustomParameter> NewReportDateForCustomParameterList = new List<NewReportDateForCustomParameter>();

                    //Seperates the data by each hour
                    if (GroupBy == "Hourly")
                    {
                        var dates = new List<string>();
                        // Negative skip or take are clamped to 0; a take of 0 gives an empty page
                        // while Count still reports the total.
                        int first = Math.Max(skip ?? 0, 0);
                        int size = Math.Max(take ?? 10, 0);
                        // Count is the number of clock hours touched, both ends included, found by
                        // flooring each tick count to whole hours. For example, 10:30 to 13:15 on
                        // the same day floors to hours 10 and 13, so Count is 13 - 10 + 1 = 4; an
                        // end before the start gives 0.
                        Count = RequestedEndDateTime >= RequestedStartDateTime
                            ? (int)(RequestedEndDateTime.Ticks / TimeSpan.TicksPerHour - RequestedStartDateTime.Ticks / TimeSpan.TicksPerHour) + 1
                            : 0;
                        // The loop starts at the first slot of the page and stops at whichever
                        // comes first, the page end or the total. The sum is taken as long so a
                        // large skip plus take cannot overflow int. For example, Count 30, skip 25
                        // and take 10 run i from 25 to 29 and yield 5 slots.
                        for (long i = first; i < Count && i < (long)first + size; i++)
                        {
                            // Each slot keeps the start's minutes, so a 10:30 start yields 10:30,
                            // 11:30 and so on rather than hour boundaries; the format drops
                            // seconds and milliseconds, and this minute-precision value becomes
                            // the slot's DateTime in the reply.
                            dates.Add(RequestedStartDateTime.AddHours(i).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                        }

                        //Loops through the selected hours
                        foreach (var Times in dates)
                        {
                            //Each Date
                            List<NewReportDevicesForCustomParameter> NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();


                            //The above returns a string but we want it to be a date time
                            DateTime ParsedDateTime = DateTime.ParseExact(Times, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

                            //Based on time the devices Data would have been saved/taken at i.e 24 hours in a day and that's the times data is saved 
                            int? RequestedHourYear = ParsedDateTime.Year;
                            // Only year, month, day and hour are matched in the hourly collection,
                            // so the minutes carried over from the start time do not affect which
                            // document is found.
                            int? RequestedHourMonth = ParsedDateTime.Month;
                            int? RequestedHourDay = ParsedDateTime.Day;
                            int? RequestedHourHour = ParsedDateTime.Hour;

                            //Each Device
                            //Devices
                            foreach (var Device in LiveDataForCustomParameter.LiveDevicesForCustomParameter)
                            {
                                // One relational query per device per slot; if no device has this
                                // id, CurrentDevice is null and reading its Id below throws into
                                // the catch.
                                var CurrentDevice = context.Devices.Where(x => x.Id == (Device.DeviceId)).FirstOrDefault();

                                // A device with an empty parameter list still appears in the
                                // reply, with an empty parameter list of its own.
                                List<LiveDeviceCustomParameters> DeviceCustomParameterList = Device.LiveDeviceCustomParameters;
                                List<NewReportDeviceCustomParameter> NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();

                                
                                //Device Custom Parameters
                                foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                {
                                    // Include loads the unit of measure in the same query so the
                                    // Uoms fields can be read below. The MongoDB find after it
                                    // returns the Avg of the first hourly document matching this
                                    // parameter id and the slot's year, month, day and hour, or
                                    // the default of Avg's type when none matches. For 10 slots, 3
                                    // devices and 4 parameters each, the branch makes 10 × 3 × (1
                                    // + 4 × 2) = 270 queries, one after another.
                                    var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    //Retrieves the Device Custom Parameter

                                    var DeviceCustomParamterRecord = await CustomParamterHourlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear
                                    && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour)
                                        .Project(x => x.Avg).FirstOrDefaultAsync();
                                    // A slot with no stored aggregate still produces an entry,
                                    // carrying that default value, so every slot lists every
                                    // requested parameter.
                                    double? Value = DeviceCustomParamterRecord;

                                    // Name and unit come from the relational record and the
                                    // numeric value from MongoDB; the two are joined only through
                                    // the parameter id.
                                    NewReportDeviceCustomParametersList.Add(new NewReportDeviceCustomParameter()
                                    {
                                        DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                        DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                        NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                            DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                            Value = Value != null ? Value : DeviceCustomParamterRecord
                                        }
                                    });
                                }


                                NewReportDevicesForCustomParameterList.Add(new NewReportDevicesForCustomParameter()
                                {
                                    DeviceId = CurrentDevice.Id,
                                    DeviceName = CurrentDevice.Name,
                                    NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                });
                            }

                            // new DateTimeOffset with a zero offset keeps the UTC clock time as UTC
                            // when converting back to Unix milliseconds.
                            NewReportDateForCustomParameterList.Add(new NewReportDateForCustomParameter()
                            {
                                DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList
                            });
                        }
                    }
                    // The daily branch follows the hourly one, with day slots, the daily
                    // collection and a match on year, month and day only. The branches are
                    // separate ifs, but GroupBy can equal only one of the strings, so at most one
                    // of them runs.
                    if (GroupBy == "Daily")
                    {
                        var dates = new List<string>();
                        // Same clamping and paging rules as in the hourly branch.
                        int first = Math.Max(skip ?? 0, 0);
                        int size = Math.Max(take ?? 10, 0);
                        // The daily Count is the number of calendar days touched, both ends included.
                        // For example, Jan 1 00:00 to Jan 3 12:00 touches Jan 1, 2 and 3, so Count is 3.
                        Count = RequestedEndDateTime >= RequestedStartDateTime
                            ? (int)(RequestedEndDateTime.Ticks / TimeSpan.TicksPerDay - RequestedStartDateTime.Ticks / TimeSpan.TicksPerDay) + 1
                            : 0;
                        for (long i = first; i < Count && i < (long)first + size; i++)
                        {
                            // AddDays keeps the start's time of day, so a 12:00 start yields 12:00
                            // on each day; only the date parts reach the lookup.
                            dates.Add(RequestedStartDateTime.AddDays(i).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                        }

                        //Loops through the selected days
                        foreach (var Times in dates)
                        {
                            //Each Date
                            List<NewReportDevicesForCustomParameter> NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();


                            //The above returns a string but we want it to be a date time
                            DateTime ParsedDateTime = DateTime.ParseExact(Times, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

                            //Based on time the devices Data would have been saved/taken at i.e 24 hours in a day and that's the times data is saved 
                            int? RequestedHourYear = ParsedDateTime.Year;
                            // No hour is taken, since daily documents are matched on year, month
                            // and day alone.
                            int? RequestedHourMonth = ParsedDateTime.Month;
                            int? RequestedHourDay = ParsedDateTime.Day;

                            //Each Device
                            //Devices
                            foreach (var Device in LiveDataForCustomParameter.LiveDevicesForCustomParameter)
                            {
                                var CurrentDevice = context.Devices.Where(x => x.Id == (Device.DeviceId)).FirstOrDefault();

                                List<LiveDeviceCustomParameters> DeviceCustomParameterList = Device.LiveDeviceCustomParameters;
                                List<NewReportDeviceCustomParameter> NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();


                                //Device Custom Parameters
                                foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                {
                                    // Same relational lookup as in the hourly branch; the MongoDB
                                    // query below reads the daily collection instead.
                                    var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    //Retrieves the Device Custom Parameter

                                    var DeviceCustomParamterRecord = await CustomParamterDailyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear
                                    && x.Month == RequestedHourMonth && x.Day == RequestedHourDay)
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                    double? Value = DeviceCustomParamterRecord;

                                    NewReportDeviceCustomParametersList.Add(new NewReportDeviceCustomParameter()
                                    {
                                        DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                        DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                        NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                            DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                            Value = Value != null ? Value : DeviceCustomParamterRecord
                                        }
                                    });
                                }


                                NewReportDevicesForCustomParameterList.Add(new NewReportDevicesForCustomParameter()
                                {
                                    DeviceId = CurrentDevice.Id,
                                    DeviceName = CurrentDevice.Name,
                                    NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                });
                            }

                            // ParseExact without style flags returns an unspecified Kind, which
                            // lets the DateTimeOffset constructor take a zero offset; a Local Kind
                            // would make it throw whenever the local offset is not zero.
                            NewReportDateForCustomParameterList.Add(new NewReportDateForCustomParameter()
                            {
                                DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList
                            });
                        }
                    }
                    // Monthly slots are built by stepping a date rather than by tick arithmetic,
                    // and the full list is built before any paging.
                    if (GroupBy == "Monthly")
                    {
                        var dates = new List<string>();
                        // The loop compares a running month index, year × 12 + month, so the end
                        // month is included whatever its day. Each step adds a month to the
                        // previous slot, so a clamped day stays clamped: Jan 31 2023 to Apr 5 2023
                        // gives Jan 31, Feb 28, Mar 28 and Apr 28, and Count is 4. The first
                        // condition makes a reversed range yield no slots.
                        for (var dt = RequestedStartDateTime; RequestedEndDateTime >= RequestedStartDateTime && (dt.Year * 12 + dt.Month) <= (RequestedEndDateTime.Year * 12 + RequestedEndDateTime.Month); dt = dt.AddMonths(1))
                        {
                            dates.Add(dt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                        }
                        // Count is the length of the full list before paging. Here skip and take
                        // are not clamped: LINQ Skip treats a negative count as zero, and Take
                        // with a negative count returns nothing.
                        Count = dates.Count();

                        //Loops through the selected months
                        foreach (var Times in dates.Skip(skip ?? 0).Take(take ?? 10))
                        {
                            //Each Date
                            List<NewReportDevicesForCustomParameter> NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();


                            //The above returns a string but we want it to be a date time
                            DateTime ParsedDateTime = DateTime.ParseExact(Times, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

                            //Based on time the devices Data would have been saved/taken at i.e 24 hours in a day and that's the times data is saved 
                            int? RequestedHourYear = ParsedDateTime.Year;
                            // Monthly documents are matched on year and month only, so the day
                            // carried over from the start date has no effect on the lookup.
                            int? RequestedHourMonth = ParsedDateTime.Month;

                            //Each Device
                            //Devices
                            foreach (var Device in LiveDataForCustomParameter.LiveDevicesForCustomParameter)
                            {
                                var CurrentDevice = context.Devices.Where(x => x.Id == (Device.DeviceId)).FirstOrDefault();

                                List<LiveDeviceCustomParameters> DeviceCustomParameterList = Device.LiveDeviceCustomParameters;
                                List<NewReportDeviceCustomParameter> NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();


                                //Device Custom Parameters
                                foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                {
                                    // Same relational lookup again; the MongoDB query below reads
                                    // the monthly collection.
                                    var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    //Retrieves the Device Custom Parameter

                                    var DeviceCustomParamterRecord = await CustomParamterMonthlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear
                                    && x.Month == RequestedHourMonth)
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                    double? Value = DeviceCustomParamterRecord;

                                    NewReportDeviceCustomParametersList.Add(new NewReportDeviceCustomParameter()
                                    {
                                        DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                        DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                        NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                            DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                            Value = Value != null ? Value : DeviceCustomParamterRecord
                                        }
                                    });
                                }


                                NewReportDevicesForCustomParameterList.Add(new NewReportDevicesForCustomParameter()
                                {
                                    DeviceId = CurrentDevice.Id,
                                    DeviceName = CurrentDevice.Name,
                                    NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                });
                            }

                            // The reported DateTime is the stepped date itself, such as Feb 28 at
                            // the start's time of day, not the first of the month.
                            NewReportDateForCustomParameterList.Add(new NewReportDateForCustomParameter()
                            {
                                DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList
                            });
                        }
                    }
                    // The yearly branch builds its list like the monthly one but compares years
                    // only and matches yearly documents on year alone.
                    if (GroupBy == "Yearly")
                    {
                        var dates = new List<string>();
                        // AddYears from Feb 29 lands on Feb 28, and later steps keep day 28,
                        // because each step starts from the previous slot as in the monthly loop.
                        for (var dt = RequestedStartDateTime; RequestedEndDateTime >= RequestedStartDateTime && dt.Year <= RequestedEndDateTime.Year; dt = dt.AddYears(1))
                        {
                            dates.Add(dt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                        }
                        // Count is the number of yearly slots from the start year while the
                        // stepped year stays at or before the end year. For example, Jun 2020 to Mar
                        // 2022 gives Jun 2020, Jun 2021 and Jun 2022, so Count is 3.
                        Count = dates.Count();

                        //Loops through the selected years
                        foreach (var Times in dates.Skip(skip ?? 0).Take(take ?? 10))
                        {
                            //Each Date
                            List<NewReportDevicesForCustomParameter> NewReportDevicesForCustomParameterList = new List<NewReportDevicesForCustomParameter>();


                            //The above returns a string but we want it to be a date time
                            DateTime ParsedDateTime = DateTime.ParseExact(Times, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

                            //Based on time the devices Data would have been saved/taken at i.e 24 hours in a day and that's the times data is saved 
                            int? RequestedHourYear = ParsedDateTime.Year;

                            //Each Device
                            //Devices
                            foreach (var Device in LiveDataForCustomParameter.LiveDevicesForCustomParameter)
                            {
                                // One device query per device per year slot, as in the other
                                // branches.
                                var CurrentDevice = context.Devices.Where(x => x.Id == (Device.DeviceId)).FirstOrDefault();

                                List<LiveDeviceCustomParameters> DeviceCustomParameterList = Device.LiveDeviceCustomParameters;
                                List<NewReportDeviceCustomParameter> NewReportDeviceCustomParametersList = new List<NewReportDeviceCustomParameter>();


                                //Device Custom Parameters
                                foreach (var DeviceCustomParameter in DeviceCustomParameterList)
                                {
                                    // Same relational lookup; the MongoDB query below reads the
                                    // yearly collection and matches on the year only.
                                    var CurrentDeviceCutsomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameter.DeviceCustomParameterId).FirstOrDefault();

                                    //Retrieves the Device Custom Parameter

                                    var DeviceCustomParamterRecord = await CustomParamterYearlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameter.DeviceCustomParameterId && x.Year == RequestedHourYear)
                                        .Project(x => x.Avg).FirstOrDefaultAsync();

                                    double? Value = DeviceCustomParamterRecord;

                                    NewReportDeviceCustomParametersList.Add(new NewReportDeviceCustomParameter()
                                    {
                                        DeviceCustomParameterId = CurrentDeviceCutsomParameter.Id,
                                        DeviceCustomParameterName = CurrentDeviceCutsomParameter.Name,
                                        NewReportDeviceCustomParameterUom = new NewReportDeviceCustomParameterUom()
                                        {
                                            DeviceCustomParameterUomId = CurrentDeviceCutsomParameter.Uoms.Id,
                                            DeviceCustomParameterUomName = CurrentDeviceCutsomParameter.Uoms.Name,
                                            DeviceCustomParameterUomSymbol = CurrentDeviceCutsomParameter.Uoms.Symbol,
                                            Value = Value != null ? Value : DeviceCustomParamterRecord
                                        }
                                    });
                                }


                                NewReportDevicesForCustomParameterList.Add(new NewReportDevicesForCustomParameter()
                                {
                                    DeviceId = CurrentDevice.Id,
                                    DeviceName = CurrentDevice.Name,
                                    NewReportDeviceCustomParameter = NewReportDeviceCustomParametersList
                                });
                            }

                            // With the default take of 10 a page covers at most ten years, so
                            // longer ranges need a larger skip to reach the later years.
                            NewReportDateForCustomParameterList.Add(new NewReportDateForCustomParameter()
                            {
                                DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                NewReportDevicesForCustomParameter = NewReportDevicesForCustomParameterList
                            });
                        }
                    }

                    // Count lets the client work out the number of pages; for example, Count 25
                    // with take 10 means three pages.
                    var JsonResponse = new
                    {
                        st = "1",
                        Count = Count,
                        DataList = NewReportDateForCustomParameterList
                    };

                    var Response = Newtonsoft.Json.JsonConvert.SerializeObject(JsonResponse);
                    // Ok receives the already serialized string, as the error replies do, so
                    // success and failure bodies share the same string form.
                    return Ok(Response);
                }
                else
                {
                    // Reached only for the Digital Monitoring And Analytics role when its action
                    // ids lack 8; SuperAdmin never gets here.
                    var jsonResponse = new
                    {
                        st = "0",
                        msg = "You Don't Have Permission"
                    };
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                    return BadRequest(json);
                }
            }
            else
            {
                // Any non-null role other than the two named ones lands here, before the date
                // parameters are checked.
                var jsonResponse = new
                {
                    st = "0",
                    msg = "You Don't Have The Right To Access"
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                return BadRequest(json);
            }
            }
            catch (Exception)
            {
                // The exception is discarded, so a bad token, an unknown id and a database failure
                // all give this same 400 reply with st "0" and a fixed message.
                var jsonResponse = new
                {
                    st = "0",
                    msg = "Something Went Wrong"
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse);
                return BadRequest(json);
            }

        }
    }
}
