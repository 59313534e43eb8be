/*
 * Serves one POST endpoint that turns stored hourly, daily, monthly or yearly averages of device
 * parameters into chart series, optionally converted to another unit. The bearer token names the
 * user, and that user's role and action ids decide access. Every rejection or exception comes back
 * as a 400 with Error "0" and a message. Once the range and grouping are checked, the range is cut
 * into time steps and paged by skip and take. Each step on the page becomes one point per
 * requested parameter, read from the MongoDB collection for that grouping, while devices, units
 * and conversion rows come from the relational context. Hourly requests also get a prediction
 * series for today and tomorrow, and every success carries the full step count so clients can
 * page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.User;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// Handles one graph request. The body lists devices and, for each device, the parameters
        /// to chart, each with an optional target unit id. StartDateTime and EndDateTime are Unix
        /// milliseconds, GroupBy picks Hourly, Daily, Monthly or Yearly, and skip and take page the
        /// time steps. Every outcome, success or failure, is serialized by hand into a JSON string
        /// before it is returned, with Error "1" marking success.
        /// </summary>
        [HttpPost("GetLiveAnalyticalReportParameterGraph")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetLiveAnalyticalReportParameterGraph(
            [FromBody] AnalyticalReportLiveDataForParameter AnalyticalReportLiveDataForParameter,
            [FromQuery] long? StartDateTime,
            [FromQuery] long? EndDateTime,
            [FromQuery] string GroupBy,
            [FromQuery] int? skip,
            [FromQuery] int? take)
        {
            // Any exception thrown below ends in the single handler at the end and becomes the
            // generic "Something Went Wrong" response, so callers can't tell apart a bad token, a
            // failed database or MongoDB query, a date that won't parse or an expression that
            // can't be evaluated.
            try
            {
                // Stays empty when the header is missing or doesn't use the Bearer scheme. Reading
                // an empty token below then throws, and the request ends in the generic error
                // response.
                string token = string.Empty;

                // The token is taken from the "Bearer " header, and its "sub" claim identifies the
                // user whose role and action ids are loaded.
                string AuthorizationHeader = Request.Headers["Authorization"].ToString();
                // The prefix match is case-sensitive, so a header that starts with "bearer " in
                // lower case leaves token empty.
                if (!string.IsNullOrEmpty(AuthorizationHeader) && AuthorizationHeader.StartsWith("Bearer "))
                {
                    // Trim removes stray spaces around the token, so "Bearer  abc " gives "abc".
                    token = AuthorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token so that its claims can be read. Text that
                // isn't a well-formed JWT makes it throw, which leads to the generic error.
                var jsonToken = handler.ReadJwtToken(token);
                // id is null when the token has no "sub" claim, and it is passed to the role
                // lookups as it is.
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Role and action ids come from the same user id. Role picks the branch that runs.
                // ActionIds is consulted only when the role is not SuperAdmin, because the ||
                // below short-circuits.
                var Role = UserCustomRoleIdsGetService.GetRole(id);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(id);

                // A user with no role is rejected before any parameter is checked.
                if (Role == null)
                {
                    // Every rejection in this method uses this shape, an anonymous object with
                    // Error "0" and a Message, so clients tell failures apart by Message alone.
                    var DataError = new
                    {
                        Error = "0",
                        Message = "Not Authorized",
                    };

                    string JsonDataError = JsonConvert.SerializeObject(DataError);
                    // Permission failures also return status 400 rather than a distinct status, so
                    // the status code alone doesn't separate a refused user from bad input.
                    return BadRequest(JsonDataError);
                }
                else
                {
                    // Only these three roles may use the endpoint. SuperAdmin skips the action
                    // check that follows.
                    if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                    {
                        // Every other allowed role must also hold action id 11.
                        if (Role == "SuperAdmin" || ActionIds.Contains(11))
                        {
                            // All three query values are required. The checks below report the
                            // first missing one, in the order start, end, group by.
                            if (StartDateTime == null || EndDateTime == null || GroupBy == null)
                            {
                                if (StartDateTime == null)
                                {
                                    var DataError = new
                                    {
                                        Error = "0",
                                        Message = "Start Date Time Is Required"
                                    };

                                    string JsonDataError = JsonConvert.SerializeObject(DataError);
                                    return BadRequest(JsonDataError);
                                }
                                else if (EndDateTime == null)
                                {
                                    var DataError = new
                                    {
                                        Error = "0",
                                        Message = "End Date Time Is Required"
                                    };

                                    string JsonDataError = JsonConvert.SerializeObject(DataError);
                                    return BadRequest(JsonDataError);
                                }
                                else if (GroupBy == null)
                                {
                                    var DataError = new
                                    {
                                        Error = "0",
                                        Message = "Group By Is Required"
                                    };

                                    string JsonDataError = JsonConvert.SerializeObject(DataError);
                                    return BadRequest(JsonDataError);
                                }
                                else
                                {
                                    var DataError = new
                                    {
                                        Error = "0",
                                        Message = "Invalid Credential"
                                    };

                                    string JsonDataError = JsonConvert.SerializeObject(DataError);
                                    return BadRequest(JsonDataError);
                                }

                            }
                            else
                            {
                                // Query values are Unix milliseconds. The .DateTime value carries
                                // the UTC clock time, and everything downstream uses it for step
                                // labels and for the Year/Month/Day/Hour lookups.
                                var StartUnixTimestampMilliseconds = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
                                // The Kind of these values is Unspecified. Later steps pair them
                                // with a zero offset, so their clock time is treated as UTC
                                // throughout. FromUnixTimeMilliseconds accepts negative values for
                                // times before the epoch, and it throws for values outside the
                                // range DateTimeOffset supports, which again ends in the generic
                                // error.
                                var EndUnixTimestampMilliseconds = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;

                                // Holds the full number of time buckets in the range before
                                // paging. It is returned so the client can page through the
                                // results.
                                int? Count = 0;

                                // Receives one entry per requested device in every grouping. It is
                                // the main payload of the success response.
                                List<AnalyticalReportGraphForDeviceParameters> AnalyticalReportGraphForDeviceParametersList = new List<AnalyticalReportGraphForDeviceParameters>();

                                // Declared before the branches so that the response code after
                                // them can reach it. Only the Hourly branch adds anything to it.
                                List<PredictionAnalyticalReportGraphForDeviceParameters> PredictionAnalyticalReportGraphForDeviceParametersList = new List<PredictionAnalyticalReportGraphForDeviceParameters>();

                                // GroupBy must match one of these four strings exactly. Any other
                                // value falls through with Count 0 and empty lists, and still
                                // returns success.
                                if (GroupBy == "Hourly")
                                {
                                    // Steps of one hour. Only the page chosen by skip and take is
                                    // looked up, but Count still reflects the whole range.
                                    var Requesteds = GetTimeStepPage(StartUnixTimestampMilliseconds, EndUnixTimestampMilliseconds, TimeSpan.FromHours(1), skip, take, out int StepCount);

                                    // Count takes the total from GetTimeStepPage, not the page
                                    // size. With 6 steps, skip 2 and take 3, the page has 3 labels
                                    // but Count is 6.
                                    Count = StepCount;

                                    // Devices are handled one after another, and each step on the
                                    // page costs one awaited MongoDB query per parameter. Measured
                                    // queries therefore grow as devices × parameters × page size.
                                    // A body without a device list makes this loop throw, which
                                    // gives the generic error.
                                    foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {

                                        // The measured and prediction lists are built side by
                                        // side, so each parameter gets one entry in both lists, in
                                        // the same order.
                                        List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();
                                        List<PredictionAnalyticalReportGraphDataForDeviceParameters> PredictionAnalyticalReportGraphDataForDeviceParametersList = new List<PredictionAnalyticalReportGraphDataForDeviceParameters>();

                                        // Read once per device and reused for the labels of all
                                        // its series. When no device has the id, CurrentDevice is
                                        // null, and reading its Id further down throws into the
                                        // generic error.
                                        var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                        // Parameters keep the order in which the request lists
                                        // them. A parameter listed twice produces two identical
                                        // series, because nothing removes duplicates.
                                        foreach (var DeviceParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceParameters)
                                        {

                                            // Holds one point per step on the page, in step order.
                                            List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                            List<PredictionAnalyticalReportGraphDataValueForDeviceParameters> PredictionAnalyticalReportGraphDataValueForDeviceParametersList = new List<PredictionAnalyticalReportGraphDataValueForDeviceParameters>();

                                            // FromUom is the unit in which the parameter's
                                            // averages are stored, reached through the parameter's
                                            // Uoms navigation. It is null when the parameter
                                            // doesn't exist or has no unit, and the conversion
                                            // block below is then skipped.
                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();

                                            // When no target unit is requested, ToUom stays an
                                            // empty Uom rather than null. The null check below
                                            // then passes, and the comparison is made against that
                                            // object's default Id.
                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                // If the id is set but matches no unit, ToUom
                                                // becomes null, and conversion is skipped, so the
                                                // values stay in the stored unit.
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            // Every label on the page becomes exactly one point,
                                            // so each measured series is as long as the page,
                                            // whether or not data exists.
                                            foreach (var RequestedHour in Requesteds)
                                            {
                                                // Turns the step label back into a DateTime. The
                                                // format string must match the one used by
                                                // GetTimeStepPage and by the Monthly and Yearly
                                                // lists.
                                                var ParsedDateTime = DateTime.ParseExact(RequestedHour, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                                double? AvgValue = null;

                                                // Only year, month, day and hour go into the filter,
                                                // so the minutes of the label are ignored. A step at
                                                // 10:45 reads the document for hour 10.
                                                int? RequestedHourYear = ParsedDateTime.Year;
                                                int? RequestedHourMonth = ParsedDateTime.Month;
                                                int? RequestedHourDay = ParsedDateTime.Day;
                                                int? RequestedHourHour = ParsedDateTime.Hour;

                                                // One document is expected per parameter and hour.
                                                // If none exists, the result is null, and the point
                                                // is still emitted with a null y, so every series
                                                // has one point per step on the page.
                                                double? AvgTemp = await ParamterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();

                                                // AvgValue now holds the stored average, or null. If
                                                // several documents share the same parameter and
                                                // hour, the one the query returns first is used.
                                                AvgValue = AvgTemp != null ? AvgTemp : null;

                                                // Conversion runs only when the stored unit of the
                                                // parameter and the requested unit differ. Otherwise
                                                // the average is returned as stored.
                                                if (FromUom != null && ToUom != null)
                                                {
                                                    // Equal ids mean the stored and requested units are
                                                    // the same, so the value is left as it is. A value
                                                    // stored in unit 3 and requested in unit 3 skips the
                                                    // conversion queries entirely.
                                                    if (FromUom?.Id != ToUom?.Id)
                                                    {
                                                        // The rate and the expression come from two separate
                                                        // queries on the same unit pair, and each takes the
                                                        // first matching row. When no row exists, both come
                                                        // back null and the value stays in the stored unit.
                                                        var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();

                                                        var ConversionExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

                                                        // A conversion row uses either a plain rate or an
                                                        // expression, not both. If both are set, or neither
                                                        // is, the value is left unchanged. A null average
                                                        // multiplied by the rate stays null.
                                                        if (ConversionRate != null && ConversionExpression == null)
                                                        {
                                                            // A stored average of 20 with a rate of 1.8 becomes
                                                            // 36, so the rate is the factor from the stored unit
                                                            // to the requested one.
                                                            AvgValue = AvgValue * ConversionRate;
                                                        }
                                                        else if (ConversionRate == null && ConversionExpression != null && AvgValue != null)
                                                        {
                                                            // The expression uses "@Value" as a placeholder for
                                                            // the average. The filled-in text is evaluated by
                                                            // DataTable.Compute.
                                                            var NewConversionExpression = ConversionExpression.Replace("@Value", AvgValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                            DataTable dataTable = new DataTable();
                                                            double NewAvgValue = Convert.ToDouble(dataTable.Compute(NewConversionExpression, string.Empty));
                                                            AvgValue = NewAvgValue;
                                                        }
                                                    }
                                                }

                                                // The x value is the step time in Unix milliseconds,
                                                // so the client can plot it directly.
                                                AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameters = new AnalyticalReportGraphDataValueForDeviceParameters
                                                {
                                                    x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    y = AvgValue != null ? AvgValue : null
                                                };
                                                // The label kept only hours and minutes, so x is the
                                                // step time with seconds dropped. A start at
                                                // 10:45:30 gives points at 10:45:00, 11:45:00 and so
                                                // on.
                                                AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameters);
                                            }

                                            // The parameter and the requested unit are read again
                                            // here to label the series. The labels always describe
                                            // the requested unit, not the stored one.
                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                            // When no target unit was requested, or its id matches
                                            // nothing, the new Uom fallback supplies the Id, Name
                                            // and Symbol labels with whatever a fresh Uom holds.
                                            var CurrentDeviceParameterUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault() ?? new Uom();

                                            // One series per parameter, carrying the device and
                                            // parameter labels along with the points. Only the
                                            // parameter's Id and Name are read here, so this
                                            // lookup needs no Include.
                                            AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameters = new AnalyticalReportGraphDataForDeviceParameters
                                            {
                                                DeviceId = CurrentDevice.Id,
                                                DeviceName = CurrentDevice.Name,
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                DeviceParameterUomId = CurrentDeviceParameterUom.Id,
                                                DeviceParameterUomName = CurrentDeviceParameterUom.Name,
                                                DeviceParameterUomSymbol = CurrentDeviceParameterUom.Symbol,
                                                AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList,
                                            };
                                            // Added only after all its points are built, so series
                                            // order follows parameter order in the request.
                                            AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameters);

                                            // Predictions are fetched for the window from today
                                            // through tomorrow, both in UTC, independent of the
                                            // requested range and of paging.
                                            DateTime? CurrentDateTime = DateTime.UtcNow;
                                            // EstimatedDateTime is one day after now, so the
                                            // filter covers today's and tomorrow's calendar dates
                                            // in UTC. At the end of a month or year, tomorrow's
                                            // Year and Month differ from today's, which is why all
                                            // three fields are compared for each day.
                                            DateTime? EstimatedDateTime = CurrentDateTime.Value.AddDays(1);

                                            int CurrentYear = CurrentDateTime.Value.Year;
                                            int CurrentMonth = CurrentDateTime.Value.Month;
                                            int CurrentDay = CurrentDateTime.Value.Day;

                                            int EstimatedYear = EstimatedDateTime.Value.Year;
                                            int EstimatedMonth = EstimatedDateTime.Value.Month;
                                            int EstimatedDay = EstimatedDateTime.Value.Day;

                                            // Each matching document becomes one point, so with
                                            // one document per hour the list holds up to 48.
                                            // Neither skip nor take applies, and no sort is
                                            // requested, so the points keep the order in which the
                                            // driver returns the documents.
                                            List<HourlyPredictions> Hourlys = await HourlyPredictionsCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && ((x.Year == CurrentYear && x.Month == CurrentMonth && x.Day == CurrentDay) || (x.Year == EstimatedYear && x.Month == EstimatedMonth && x.Day == EstimatedDay))).ToListAsync();

                                            // The DateTime built in the loop has Kind Unspecified,
                                            // and DateTime subtraction ignores Kind, so the stored
                                            // fields are read as UTC. An Hour of 5 puts a point
                                            // 18,000,000 ms after that day's midnight value.
                                            foreach (var Hourly in Hourlys)
                                            {
                                                // Prediction documents store their date as separate
                                                // Year, Month, Day and Hour fields. All four must be
                                                // present, or .Value throws and the request falls
                                                // into the generic error response.
                                                DateTime? Date = new DateTime(Hourly.Year.Value, Hourly.Month.Value, Hourly.Day.Value, Hourly.Hour.Value, 0, 0);
                                                // Milliseconds since the Unix epoch for the
                                                // prediction hour, in the same unit as the x values
                                                // of the measured series.
                                                long Timestamp = (long)(Date.Value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

                                                // Predicted averages go through the same unit
                                                // conversion as measured values, so both series
                                                // share one unit.
                                                double? AvgValue = Hourly.Avg == null ? null : Hourly.Avg;

                                                // Same rule as for measured points: conversion runs
                                                // only when both units are known and differ. The
                                                // rate and expression queries run again for every
                                                // prediction point.
                                                if (FromUom != null && ToUom != null)
                                                {
                                                    if (FromUom?.Id != ToUom?.Id)
                                                    {
                                                        var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();

                                                        var ConversionExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

                                                        if (ConversionRate != null && ConversionExpression == null)
                                                        {
                                                            // A null predicted average stays null when
                                                            // multiplied by the rate, and the expression path
                                                            // skips it, so that point is emitted with a null y.
                                                            AvgValue = AvgValue * ConversionRate;
                                                        }
                                                        else if (ConversionRate == null && ConversionExpression != null && AvgValue != null)
                                                        {
                                                            // Same "@Value" substitution as for measured values,
                                                            // so a predicted 20 with "@Value * 1.8 + 32" also
                                                            // becomes 68.
                                                            var NewConversionExpression = ConversionExpression.Replace("@Value", AvgValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                            DataTable dataTable = new DataTable();
                                                            double NewAvgValue = Convert.ToDouble(dataTable.Compute(NewConversionExpression, string.Empty));
                                                            AvgValue = NewAvgValue;
                                                        }
                                                    }
                                                }

                                                // Unlike the measured series, x here comes from the
                                                // prediction document rather than from a page label,
                                                // so its minutes are always zero.
                                                PredictionAnalyticalReportGraphDataValueForDeviceParameters PredictionAnalyticalReportGraphDataValueForDeviceParameters = new PredictionAnalyticalReportGraphDataValueForDeviceParameters
                                                {
                                                    x = Timestamp,
                                                    y = AvgValue,
                                                };
                                                PredictionAnalyticalReportGraphDataValueForDeviceParametersList.Add(PredictionAnalyticalReportGraphDataValueForDeviceParameters);
                                            }
                                            // Carries the same device, parameter and unit labels
                                            // as the matching measured series, so a client can
                                            // pair the two by DeviceParameterId.
                                            PredictionAnalyticalReportGraphDataForDeviceParameters PredictionAnalyticalReportGraphDataForDeviceParameters = new PredictionAnalyticalReportGraphDataForDeviceParameters
                                            {
                                                DeviceId = CurrentDevice.Id,
                                                DeviceName = CurrentDevice.Name,
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                DeviceParameterUomId = CurrentDeviceParameterUom.Id,
                                                DeviceParameterUomName = CurrentDeviceParameterUom.Name,
                                                DeviceParameterUomSymbol = CurrentDeviceParameterUom.Symbol,
                                                PredictionAnalyticalReportGraphDataValueForDeviceParameters = PredictionAnalyticalReportGraphDataValueForDeviceParametersList,
                                            };
                                            PredictionAnalyticalReportGraphDataForDeviceParametersList.Add(PredictionAnalyticalReportGraphDataForDeviceParameters);
                                        }
                                        // There is one entry per requested device, in request
                                        // order, and each holds one series per requested
                                        // parameter.
                                        AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameters = new AnalyticalReportGraphForDeviceParameters
                                        {
                                            AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                        };
                                        // A device that lists no parameters still adds one entry,
                                        // whose series list is empty.
                                        AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameters);

                                        // Only the Hourly grouping fills the prediction list. The
                                        // response for the other groupings leaves it out.
                                        PredictionAnalyticalReportGraphForDeviceParameters PredictionAnalyticalReportGraphForDeviceParameters = new PredictionAnalyticalReportGraphForDeviceParameters
                                        {
                                            PredictionAnalyticalReportGraphDataForDeviceParameters = PredictionAnalyticalReportGraphDataForDeviceParametersList
                                        };
                                        // Added right after the measured entry, so both response
                                        // lists hold one entry per device, in the same order.
                                        PredictionAnalyticalReportGraphForDeviceParametersList.Add(PredictionAnalyticalReportGraphForDeviceParameters);
                                    }
                                }
                                else if (GroupBy == "Daily")
                                {
                                    // Same paging as Hourly, with one step per day. Daily lookups
                                    // ignore the hour of the label.
                                    var Requesteds = GetTimeStepPage(StartUnixTimestampMilliseconds, EndUnixTimestampMilliseconds, TimeSpan.FromDays(1), skip, take, out int StepCount);

                                    // Count is the full number of days. Days are counted from the
                                    // start's time of day: a start at 14:30 and an end at 10:00
                                    // two days later span 43.5 hours, 43.5h / 24h = 1, plus 1,
                                    // gives 2 steps, and the last calendar day gets no point.
                                    Count = StepCount;

                                    // Daily requests build no prediction series, so each device
                                    // gets only its measured series.
                                    foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {

                                        List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                        var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                        foreach (var DeviceParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceParameters)
                                        {

                                            List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                            // Same unit lookups as in Hourly. Each parameter's two
                                            // units are read once and reused for every day on the
                                            // page.
                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();

                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            // Each label keeps the start's time of day, so with a
                                            // start at 14:30 every x value falls at 14:30 of its
                                            // day, not at midnight.
                                            foreach (var RequestedHour in Requesteds)
                                            {
                                                var ParsedDateTime = DateTime.ParseExact(RequestedHour, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                                double? AvgValue = null;

                                                // Only year, month and day go into the filter, which
                                                // matches one document per parameter and calendar
                                                // day.
                                                int? RequestedHourYear = ParsedDateTime.Year;
                                                int? RequestedHourMonth = ParsedDateTime.Month;
                                                int? RequestedHourDay = ParsedDateTime.Day;

                                                // Null when that day has no document, and the point
                                                // is then emitted with a null y.
                                                double? AvgTemp = await ParamterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();

                                                AvgValue = AvgTemp != null ? AvgTemp : null;

                                                // Same conversion as in Hourly. Equal units or a
                                                // missing conversion row leave the value as stored,
                                                // a rate multiplies it, and an expression is
                                                // evaluated with the value filled in.
                                                if (FromUom != null && ToUom != null)
                                                {
                                                    if (FromUom?.Id != ToUom?.Id)
                                                    {
                                                        var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();

                                                        var ConversionExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

                                                        if (ConversionRate != null && ConversionExpression == null)
                                                        {
                                                            AvgValue = AvgValue * ConversionRate;
                                                        }
                                                        else if (ConversionRate == null && ConversionExpression != null && AvgValue != null)
                                                        {
                                                            var NewConversionExpression = ConversionExpression.Replace("@Value", AvgValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                            DataTable dataTable = new DataTable();
                                                            double NewAvgValue = Convert.ToDouble(dataTable.Compute(NewConversionExpression, string.Empty));
                                                            AvgValue = NewAvgValue;
                                                        }
                                                    }
                                                }

                                                AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameters = new AnalyticalReportGraphDataValueForDeviceParameters
                                                {
                                                    x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    y = AvgValue != null ? AvgValue : null
                                                };
                                                AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameters);
                                            }

                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                            // As in Hourly, the labels come from the requested
                                            // unit, and a new Uom is used when none is found.
                                            var CurrentDeviceParameterUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault() ?? new Uom();

                                            AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameters = new AnalyticalReportGraphDataForDeviceParameters
                                            {
                                                DeviceId = CurrentDevice.Id,
                                                DeviceName = CurrentDevice.Name,
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                DeviceParameterUomId = CurrentDeviceParameterUom.Id,
                                                DeviceParameterUomName = CurrentDeviceParameterUom.Name,
                                                DeviceParameterUomSymbol = CurrentDeviceParameterUom.Symbol,
                                                AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList,
                                            };
                                            AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameters);
                                        }
                                        AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameters = new AnalyticalReportGraphForDeviceParameters
                                        {
                                            AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                        };
                                        // One entry per device, in request order, each holding one
                                        // series per parameter.
                                        AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameters);
                                    }
                                }
                                else if (GroupBy == "Monthly")
                                {
                                    // Months vary in length, so this list is built with AddMonths
                                    // instead of a fixed step. AddMonths clamps the day, so a
                                    // range starting on 31 Jan gives 31 Jan, 28 Feb (or 29 Feb in
                                    // a leap year), and then 28 Mar. The day does not matter here,
                                    // because only Year and Month are used in the lookup.
                                    List<string> per_day_list = new List<string>();

                                    // The first test compares the raw query values, which the loop
                                    // never changes, so it only stops the loop when the start is
                                    // after the end. The second test compares month indexes. A
                                    // start in November and an end in February of the next year
                                    // give Y*12+11 up to (Y+1)*12+2, so four labels.
                                    while (StartDateTime <= EndDateTime && StartUnixTimestampMilliseconds.Year * 12 + StartUnixTimestampMilliseconds.Month <= EndUnixTimestampMilliseconds.Year * 12 + EndUnixTimestampMilliseconds.Month)
                                    {
                                        per_day_list.Add(StartUnixTimestampMilliseconds.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        // The label is added before the DateTime advances, so when
                                        // the loop runs at all, its first entry is the start month
                                        // itself.
                                        StartUnixTimestampMilliseconds = StartUnixTimestampMilliseconds.AddMonths(1);
                                    }

                                    // Count is the total number of months before paging. The whole
                                    // list is built in memory, so its size grows with the length
                                    // of the range.
                                    Count = per_day_list.Count();

                                    // Same defaults as the other groupings: skip 0 and take 10
                                    // when omitted.
                                    var Requesteds = per_day_list
                                        .Skip(skip ?? 0)
                                        .Take(take ?? 10);

                                    // Skip treats a negative value as 0, and Take yields nothing
                                    // for a value of 0 or less, which matches the bounds
                                    // GetTimeStepPage applies for Hourly and Daily. Requesteds is
                                    // a lazy query over the list and is re-run for each parameter,
                                    // and it yields the same labels each time because the list no
                                    // longer changes.
                                    foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {

                                        List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                        var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                        foreach (var DeviceParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceParameters)
                                        {

                                            List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                            // As in the other branches, both units are read once
                                            // per parameter and reused for every month on the
                                            // page.
                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();

                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            foreach (var RequestedHour in Requesteds)
                                            {
                                                // Labels from the Monthly list use the same format,
                                                // so ParseExact accepts them. The day and time in
                                                // the label come from the start and only affect x.
                                                var ParsedDateTime = DateTime.ParseExact(RequestedHour, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                                double? AvgValue = null;

                                                int? RequestedHourYear = ParsedDateTime.Year;
                                                int? RequestedHourMonth = ParsedDateTime.Month;

                                                // Only Year and Month are filtered, so one document
                                                // per parameter and month is expected. A month with
                                                // no document gives a null y.
                                                double? AvgTemp = await ParamterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();

                                                AvgValue = AvgTemp != null ? AvgTemp : null;

                                                // Same unit conversion rules as in the other
                                                // groupings.
                                                if (FromUom != null && ToUom != null)
                                                {
                                                    if (FromUom?.Id != ToUom?.Id)
                                                    {
                                                        var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();

                                                        var ConversionExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

                                                        if (ConversionRate != null && ConversionExpression == null)
                                                        {
                                                            AvgValue = AvgValue * ConversionRate;
                                                        }
                                                        else if (ConversionRate == null && ConversionExpression != null && AvgValue != null)
                                                        {
                                                            var NewConversionExpression = ConversionExpression.Replace("@Value", AvgValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                            DataTable dataTable = new DataTable();
                                                            double NewAvgValue = Convert.ToDouble(dataTable.Compute(NewConversionExpression, string.Empty));
                                                            AvgValue = NewAvgValue;
                                                        }
                                                    }
                                                }

                                                // Under Monthly, x points at the label's day and
                                                // time, such as the 28th after clamping, not at the
                                                // first of the month.
                                                AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameters = new AnalyticalReportGraphDataValueForDeviceParameters
                                                {
                                                    x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    y = AvgValue != null ? AvgValue : null
                                                };
                                                AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameters);
                                            }

                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                            var CurrentDeviceParameterUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault() ?? new Uom();

                                            AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameters = new AnalyticalReportGraphDataForDeviceParameters
                                            {
                                                DeviceId = CurrentDevice.Id,
                                                DeviceName = CurrentDevice.Name,
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                DeviceParameterUomId = CurrentDeviceParameterUom.Id,
                                                DeviceParameterUomName = CurrentDeviceParameterUom.Name,
                                                DeviceParameterUomSymbol = CurrentDeviceParameterUom.Symbol,
                                                AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList,
                                            };
                                            AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameters);
                                        }
                                        AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameters = new AnalyticalReportGraphForDeviceParameters
                                        {
                                            AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                        };
                                        // One entry per device, as in the other groupings.
                                        AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameters);
                                    }
                                }
                                else if (GroupBy == "Yearly")
                                {
                                    // Yearly buckets are built with AddYears. Only the Year field
                                    // is used in the lookup below.
                                    List<string> per_day_list = new List<string>();

                                    // A range from any date in one year to any date two years
                                    // later gives three labels, one per year, each at the start's
                                    // month, day and time.
                                    while (StartDateTime <= EndDateTime && StartUnixTimestampMilliseconds.Year <= EndUnixTimestampMilliseconds.Year)
                                    {
                                        per_day_list.Add(StartUnixTimestampMilliseconds.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                                        // AddYears moves a 29 February start to 28 February in the
                                        // next year, and the later labels stay on the 28th.
                                        StartUnixTimestampMilliseconds = StartUnixTimestampMilliseconds.AddYears(1);
                                    }

                                    // Count is the number of years in the range before paging.
                                    Count = per_day_list.Count();

                                    // The default paging applies here too, so a range longer than
                                    // ten years returns only its first ten years unless take is
                                    // given.
                                    var Requesteds = per_day_list
                                        .Skip(skip ?? 0)
                                        .Take(take ?? 10);

                                    foreach (var AnalyticalReportDevice in AnalyticalReportLiveDataForParameter.AnalyticalReportLiveDevicesForParameter)
                                    {

                                        List<AnalyticalReportGraphDataForDeviceParameters> AnalyticalReportGraphDataForDeviceParametersList = new List<AnalyticalReportGraphDataForDeviceParameters>();

                                        var CurrentDevice = context.Devices.Where(x => x.Id == AnalyticalReportDevice.DeviceId).FirstOrDefault();

                                        foreach (var DeviceParameter in AnalyticalReportDevice.AnalyticalReportLiveDeviceParameters)
                                        {

                                            List<AnalyticalReportGraphDataValueForDeviceParameters> AnalyticalReportGraphDataValueForDeviceParametersList = new List<AnalyticalReportGraphDataValueForDeviceParameters>();

                                            var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameter.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();

                                            Uom ToUom = new Uom();
                                            if (DeviceParameter.DeviceParameterUomId != null)
                                            {
                                                ToUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault();
                                            }

                                            foreach (var RequestedHour in Requesteds)
                                            {
                                                var ParsedDateTime = DateTime.ParseExact(RequestedHour, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                                                double? AvgValue = null;

                                                // Only the year is compared, so the month, day and
                                                // time in the label don't affect the lookup.
                                                int? RequestedHourYear = ParsedDateTime.Year;

                                                // Null when that year has no document, and the point
                                                // is still added, with a null y.
                                                double? AvgTemp = await ParamterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();

                                                AvgValue = AvgTemp != null ? AvgTemp : null;

                                                // Same unit conversion rules as in the other
                                                // groupings.
                                                if (FromUom != null && ToUom != null)
                                                {
                                                    if (FromUom?.Id != ToUom?.Id)
                                                    {
                                                        var ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();

                                                        var ConversionExpression = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

                                                        if (ConversionRate != null && ConversionExpression == null)
                                                        {
                                                            AvgValue = AvgValue * ConversionRate;
                                                        }
                                                        else if (ConversionRate == null && ConversionExpression != null && AvgValue != null)
                                                        {
                                                            var NewConversionExpression = ConversionExpression.Replace("@Value", AvgValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                                            DataTable dataTable = new DataTable();
                                                            double NewAvgValue = Convert.ToDouble(dataTable.Compute(NewConversionExpression, string.Empty));
                                                            AvgValue = NewAvgValue;
                                                        }
                                                    }
                                                }

                                                AnalyticalReportGraphDataValueForDeviceParameters AnalyticalReportGraphDataValueForDeviceParameters = new AnalyticalReportGraphDataValueForDeviceParameters
                                                {
                                                    x = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                                                    y = AvgValue != null ? AvgValue : null
                                                };
                                                AnalyticalReportGraphDataValueForDeviceParametersList.Add(AnalyticalReportGraphDataValueForDeviceParameters);
                                            }

                                            var CurrentDeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameter.DeviceParameterId).FirstOrDefault();

                                            var CurrentDeviceParameterUom = context.Uoms.Where(x => x.Id == DeviceParameter.DeviceParameterUomId).FirstOrDefault() ?? new Uom();

                                            AnalyticalReportGraphDataForDeviceParameters AnalyticalReportGraphDataForDeviceParameters = new AnalyticalReportGraphDataForDeviceParameters
                                            {
                                                DeviceId = CurrentDevice.Id,
                                                DeviceName = CurrentDevice.Name,
                                                DeviceParameterId = CurrentDeviceParameter.Id,
                                                DeviceParameterName = CurrentDeviceParameter.Name,
                                                DeviceParameterUomId = CurrentDeviceParameterUom.Id,
                                                DeviceParameterUomName = CurrentDeviceParameterUom.Name,
                                                DeviceParameterUomSymbol = CurrentDeviceParameterUom.Symbol,
                                                AnalyticalReportGraphDataValueForDeviceParameters = AnalyticalReportGraphDataValueForDeviceParametersList,
                                            };
                                            AnalyticalReportGraphDataForDeviceParametersList.Add(AnalyticalReportGraphDataForDeviceParameters);
                                        }
                                        AnalyticalReportGraphForDeviceParameters AnalyticalReportGraphForDeviceParameters = new AnalyticalReportGraphForDeviceParameters
                                        {
                                            AnalyticalReportGraphDataForDeviceParameters = AnalyticalReportGraphDataForDeviceParametersList
                                        };
                                        // One entry per device, in request order.
                                        AnalyticalReportGraphForDeviceParametersList.Add(AnalyticalReportGraphForDeviceParameters);
                                    }
                                }

                                // Only Hourly adds the prediction series to the response.
                                if (GroupBy == "Hourly")
                                {
                                    // Error "1" marks a successful response, and Error "0" marks
                                    // every failure path. Clients branch on this field, because
                                    // the body is returned as a JSON string.
                                    var Data = new
                                    {
                                        Error = "1",
                                        Count = Count,
                                        AnalyticalReportGraphForDeviceParameters = AnalyticalReportGraphForDeviceParametersList,
                                        PredictionAnalyticalReportGraphForDeviceParameter = PredictionAnalyticalReportGraphForDeviceParametersList,
                                    };
                                    // Count is written as a number. The prediction list goes under
                                    // the singular key
                                    // PredictionAnalyticalReportGraphForDeviceParameter, while the
                                    // measured list's key is plural.
                                    string JsonData = JsonConvert.SerializeObject(Data);
                                    return Ok(JsonData);
                                }
                                else
                                {
                                    // This shape has no prediction key at all, so clients should
                                    // expect one only for Hourly.
                                    var Data = new
                                    {
                                        Error = "1",
                                        Count = Count,
                                        AnalyticalReportGraphForDeviceParameters = AnalyticalReportGraphForDeviceParametersList,
                                    };
                                    string JsonData = JsonConvert.SerializeObject(Data);
                                    return Ok(JsonData);
                                }

                            }
                        }
                        else
                        {
                            // Reached by a Monitoring System or Digital Monitoring And Analytics
                            // user who lacks action id 11.
                            var DataError = new
                            {
                                Error = "0",
                                Message = "You Don't Have Permission",
                            };

                            string JsonDataError = JsonConvert.SerializeObject(DataError);
                            return BadRequest(JsonDataError);
                        }
                    }
                    else
                    {
                        // Reached by any role outside the three allowed ones. The action ids play
                        // no part on this path.
                        var DataError = new
                        {
                            Error = "0",
                            Message = "You Don't Have The Right To Access",
                        };

                        string JsonDataError = JsonConvert.SerializeObject(DataError);
                        return BadRequest(JsonDataError);
                    }
                }

            }
            catch (System.Exception)
            {
                // The exception is discarded here, so every unexpected failure gets this one
                // message with no detail.
                var DataError = new
                {
                    Error = "0",
                    Message = "Something Went Wrong"
                };

                string JsonDataError = JsonConvert.SerializeObject(DataError);
                return BadRequest(JsonDataError);
            }
        }

        /// <summary>
        /// Expands the range [Start, End] into fixed steps and returns only the requested page,
        /// formatted as "dd/MM/yyyy HH:mm". StepCount is always the full number of steps before
        /// paging, so the caller can report a total.
        /// </summary>
        private static List<string> GetTimeStepPage(DateTime Start, DateTime End, TimeSpan Step, int? skip, int? take, out int StepCount)
        {
            // Both ends are inclusive, and a partial last step is dropped by the integer division.
            // For example, Start 00:00, End 05:30 and a one-hour step give 5.5h / 1h = 5, plus 1,
            // so 6 steps (00:00 to 05:00). If Start is after End, the total is 0.
            long Total = Start <= End ? (End - Start).Ticks / Step.Ticks + 1 : 0;
            // When Start equals End, the total is 1, a single step at Start. When Start is after
            // End, it is 0 and the page comes back empty.
            StepCount = (int)Total;

            // A missing or negative skip is treated as 0.
            long First = Math.Max(skip ?? 0, 0);
            // A missing take defaults to 10, and a negative take gives an empty page. Last is
            // capped at Total, so the page never runs past End. With 6 steps, skip 2 and take 3,
            // the page is 02:00, 03:00 and 04:00.
            long Last = Math.Min(Total, First + Math.Max(take ?? 10, 0));

            // Holds at most Last - First labels, so the page is never longer than take.
            List<string> Page = new List<string>();
            // Each label is computed from Start as an offset rather than built up step by step, so
            // the cost depends only on the page size, not on skip. A skip at or past Total leaves
            // the page empty.
            for (long i = First; i < Last; i++)
            {
                // The label format drops seconds and fractions of a second. Callers parse it back
                // with the same format, so the two must stay identical.
                Page.Add(Start.AddTicks(Step.Ticks * i).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            // Returns an empty list, never null, when nothing falls on the page, so callers can
            // loop over it without a check.
            return Page;
        }
    }
}
