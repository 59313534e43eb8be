/*
 * Serves a paged report of stored averages over a time range. For one report id, each hour, day,
 * month or year bucket lists every device in the report, every parameter of each device, and that
 * parameter's average converted into each unit chosen for it. The action reads the caller's
 * subject claim from the bearer token and checks role and action ids through
 * UserCustomRoleIdsGetService. It then validates the query, loads the report tree through Entity
 * Framework, and reads averages from one of four MongoDB collections chosen by GroupBy.
 * GetDatePage pages the hourly and daily buckets, while monthly and yearly buckets are built
 * inline. Every reply is a string built with JsonConvert: Code "1" on success, "0" otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PharmaCommon.Models.Reporting;
using Newtonsoft.Json;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models.MongoDb;
using MongoDB.Driver;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers.Setting
{
	public partial class ReportController : ControllerBase
	{
		/// <summary>
		/// ReportId comes from the route and the rest from the query string. StartDateTime and
		/// EndDateTime are Unix milliseconds. GroupBy must be "Hourly", "Daily", "Monthly" or
		/// "Yearly". skip defaults to 0 and take to 10. On success Count is the number of buckets
		/// in the whole range, while Data holds only the requested page, so a client can page by
		/// raising skip until it reaches Count.
		/// </summary>
		[HttpGet("GetNewReportParameterData/{ReportId}")]
		[Authorize(Policy = "ApiUser")]
		public async Task<IActionResult> GetNewReportParameterData(long ReportId, [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string? GroupBy, [FromQuery] int? skip, [FromQuery] int? take)
		{
			// Every failure inside, from token parsing to date parsing to expression evaluation,
			// falls to the catch at the end and becomes the generic "Something Went Wrong" reply.
			try
			{
				// Extract token string from Authorization header
				string tokenString = string.Empty;
				// A missing header or one without the "Bearer " prefix leaves tokenString empty.
				string authorizationHeader = Request.Headers["Authorization"].ToString();
				if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
				{
					tokenString = authorizationHeader.Substring("Bearer ".Length).Trim();
				}

				var handler = new JwtSecurityTokenHandler();
				// ReadJwtToken only decodes the token so its claims can be read, and it throws on
				// an empty or malformed string, which ends in the catch block. The sub claim is
				// the only claim used, as the key for the role and action-id lookups.
				var jwtToken = handler.ReadJwtToken(tokenString);
				var subClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

				var roles = UserCustomRoleIdsGetService.GetRole(subClaim);
				var ids = UserCustomRoleIdsGetService.GetActionIds(subClaim);

				// The checks run in order: no role, then a role outside the two accepted names,
				// then the action-id check further down. Each has its own message, so a caller can
				// tell which one failed.
				if (roles == null)
				{
					var responseData = new
					{
						Code = "0",
						Message = "Not Authorized",
					};
					var returnResponse = JsonConvert.SerializeObject(responseData);
					return BadRequest(returnResponse);
				}

				if (roles != "SuperAdmin" && roles != "Digital Monitoring And Analytics")
				{
					var responseData = new
					{
						Code = "0",
						Message = "You Don't Have The Right To Access"
					};
					var returnResponse = JsonConvert.SerializeObject(responseData);
					return BadRequest(returnResponse);
				}

				// A SuperAdmin passes regardless of ids. The other accepted role needs action id 9
				// in its list, or it gets the "You Don't Have Permission" reply in the else
				// branch.
				if (roles == "SuperAdmin" || ids.Contains(9))
				{
					// Only the first missing value is reported, in the order ReportId,
					// StartDateTime, EndDateTime, GroupBy. A ReportId of 0 or below counts as
					// missing. GroupBy is only checked for null here, so an unknown value gets
					// through.
					if (ReportId <= 0 || StartDateTime == null || EndDateTime == null || GroupBy == null)
					{
						if (ReportId <= 0)
						{
							var responseData = new
							{
								Code = "0",
								Message = "Report Id Is Required"
							};
							var returnResponse = JsonConvert.SerializeObject(responseData);
							return BadRequest(returnResponse);
						}
						if (StartDateTime == null)
						{
							var responseData = new
							{
								Code = "0",
								Message = "Start Date Time Is Required"
							};
							var returnResponse = JsonConvert.SerializeObject(responseData);
							return BadRequest(returnResponse);
						}
						if (EndDateTime == null)
						{
							var responseData = new
							{
								Code = "0",
								Message = "End Date Time Is Required"
							};
							var returnResponse = JsonConvert.SerializeObject(responseData);
							return BadRequest(returnResponse);
						}
						if (GroupBy == null)
						{
							var responseData = new
							{
								Code = "0",
								Message = "Group By Is Required"
							};
							var returnResponse = JsonConvert.SerializeObject(responseData);
							return BadRequest(returnResponse);
						}
						var returnData = new
						{
							Code = "0",
							Message = "Invalid Credential"
						};
						var returnResponse2 = JsonConvert.SerializeObject(returnData);
						return BadRequest(returnResponse2);
					}
					// DateTime of a DateTimeOffset built from Unix milliseconds carries the UTC
					// clock time with an unspecified kind. For example, 3600000 becomes 01/01/1970
					// 01:00. The reverse conversion at the end of each bucket relies on this to
					// return UTC timestamps.
					DateTime StartDate = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
					DateTime EndDate = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;

					// Count stays 0 when GroupBy matches none of the four names. The reply is then
					// still Code "1", with an empty Data list.
					int? Count = 0;
					// One query pulls the report with its devices, their report parameters, each
					// parameter's own unit, and the target units chosen for it. The loops below
					// read all of these navigation properties, so a missing Include would leave
					// one of them unloaded.
					var Report = context.Reports.Include(x => x.ReportDevices).ThenInclude(x => x.Devices).Include(x => x.ReportDevices).ThenInclude(x => x.ReportDeviceParameters).ThenInclude(x => x.DeviceParameters).ThenInclude(x => x.Uoms).Include(x => x.ReportDevices).ThenInclude(x => x.ReportDeviceParameters).ThenInclude(x => x.ReportDeviceParameterUoms).ThenInclude(x => x.Uoms).Where(x => x.Id == ReportId).FirstOrDefault();
					// An unknown report id gets the same "Invalid Credential" message as other
					// failures.
					if (Report == null)
					{
						var responseData = new
						{
							Code = "0",
							Message = "Invalid Credential"
						};
						var returnResponse = JsonConvert.SerializeObject(responseData);
						return BadRequest(returnResponse);
					}

					List<NewReportDateForParameter> NewReportDateForParameterList = new List<NewReportDateForParameter>();
					if (GroupBy == "Hourly")
					{
						// GetDatePage returns only the requested page of hour starts, plus the
						// total hour count through datesCount. Each page entry is a "dd/MM/yyyy
						// HH:mm" string that keeps the start's minutes, so a 10:30 start gives
						// 10:30, 11:30 and so on.
						IEnumerable<string?> hours = GetDatePage(StartDate, EndDate, TimeSpan.FromHours(1), skip, take, out int datesCount);
						Count = datesCount;
						foreach (string? Hour in hours)
						{
							List<NewReportDevicesForParameter> NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();
							// Parsing back with the same exact format rebuilds each bucket start
							// to the minute. Seconds and milliseconds were dropped when the string
							// was made, so a start of 10:30:45 returns as 10:30.
							DateTime ParsedDateTime = DateTime.ParseExact(Hour, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
							var RequestedHourYear = ParsedDateTime.Year;
							var RequestedHourMonth = ParsedDateTime.Month;
							var RequestedHourDay = ParsedDateTime.Day;
							// Only the calendar fields are used for the lookup, so a bucket at
							// 10:30 reads the hourly average stored for hour 10.
							var RequestedHourHour = ParsedDateTime.Hour;
							foreach (ReportDevice ReportDevice in Report.ReportDevices)
							{
								List<ReportDeviceParameter> DeviceParameters = ReportDevice.ReportDeviceParameters;
								List<NewReportDeviceParameter> NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
								foreach (ReportDeviceParameter DeviceParameter in DeviceParameters)
								{
									List<NewReportDeviceParameterUoms> NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();

									// Each bucket, device and parameter costs one MongoDB round
									// trip, made one after another. A page of 10 hours over 3
									// devices with 4 parameters each makes 120 lookups, plus the
									// unit-conversion queries below. When no document matches, the
									// default of Avg's type is returned.
									var From = await ParamterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();
									double? FromValue = From;
									// The parameter's own unit is the unit the stored average is
									// taken to be in, and every conversion below starts from it.
									PharmaCommon.Models.Setting.Uom FromUom = DeviceParameter.DeviceParameters.Uoms;
									// Each unit chosen for the parameter gives one entry in the
									// output. Without any, a single entry with a null unit carries
									// the stored value as it is.
									if (DeviceParameter.ReportDeviceParameterUoms.Any())
									{
										foreach (var Uom in DeviceParameter.ReportDeviceParameterUoms)
										{
											var ToUom = Uom.Uoms;
											double? ToValue = FromValue == null ? null : FromValue;
											// A target unit equal to the source unit passes the
											// value through unchanged, with no conversion lookup.
											if (FromUom.Id != ToUom.Id)
											{
												// Both values come from the first UomConversions row
												// for this source and target pair, in two separate
												// queries. When no row exists, both are null and the
												// value is left in the source unit.
												double? ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
												string? ConversionRateEquation = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

												// A rate with no expression scales the value, for
												// example 2.5 at a rate of 1000 gives 2500. A null
												// value stays null. When a row has both a rate and
												// an expression, neither branch runs and the value
												// is returned unconverted.
												if (ConversionRate != null && ConversionRateEquation == null)
												{
													ToValue = ToValue * ConversionRate;
												}
												else if (ConversionRate == null && ConversionRateEquation != null && ToValue != null)
												{
													// The value is written with the invariant culture,
													// so a decimal point never becomes a comma inside
													// the expression. For example, an expression "@Value
													// * 9 / 5 + 32" with a value of 100 becomes "100 * 9
													// / 5 + 32".
													string? CalcField = ConversionRateEquation.Replace("@Value", ToValue.Value.ToString(CultureInfo.InvariantCulture));
													var DataTable = new DataTable();
													// DataTable.Compute evaluates the text as a
													// data-column expression with no filter, so the
													// example above gives 212. An expression it cannot
													// parse throws, and the whole request ends in the
													// catch block.
													var ToValueDouble = Convert.ToDouble(DataTable.Compute(CalcField, string.Empty));
													ToValue = ToValueDouble;
												}
											}
											NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = ToUom.Id, DeviceParameterUomName = ToUom.Name, DeviceParameterUomSymbol = ToUom.Symbol, Value = ToValue == null ? null : ToValue };
											NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
										}
									}
									else
									{
										// A null unit id, name and symbol in this entry mark that
										// no target unit was chosen for the parameter.
										NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = null, DeviceParameterUomName = null, DeviceParameterUomSymbol = null, Value = FromValue == null ? null : FromValue };
										NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
									}

									// The parameter entry always carries at least one unit entry,
									// whichever branch above built the list.
									NewReportDeviceParameter NewReportDeviceParameter = new NewReportDeviceParameter { DeviceParameterId = DeviceParameter.DeviceParameters.Id, DeviceParameterName = DeviceParameter.DeviceParameters.Name, NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList };
									NewReportDeviceParametersList.Add(NewReportDeviceParameter);
								}
								// Every device of the report appears in every bucket, even when
								// none of its parameters had a stored average.
								NewReportDevicesForParameter NewReportDevicesForParameter = new NewReportDevicesForParameter { DeviceId = ReportDevice.Devices.Id, DeviceName = ReportDevice.Devices.Name, NewReportDeviceParameter = NewReportDeviceParametersList };

								NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
							}

							// The zero offset keeps the UTC clock time as UTC, so the returned
							// millisecond timestamp is the UTC bucket it was read from.
							NewReportDateForParameter NewReportDateForParameter = new NewReportDateForParameter { DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(), NewReportDevicesForParameter = NewReportDevicesForParameterList };
							NewReportDateForParameterList.Add(NewReportDateForParameter);
						}
					}
					else if (GroupBy == "Daily")
					{
						// Daily buckets follow the hourly path, one day apart. datesCount counts
						// calendar days touched, so a start of 23:00 and an end of 01:00 the next
						// day give 2 buckets.
						IEnumerable<string?> days = GetDatePage(StartDate, EndDate, TimeSpan.FromDays(1), skip, take, out int datesCount);
						Count = datesCount;
						foreach (string? Day in days)
						{
							List<NewReportDevicesForParameter> NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();
							DateTime ParsedDateTime = DateTime.ParseExact(Day, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
							var RequestedHourYear = ParsedDateTime.Year;
							var RequestedHourMonth = ParsedDateTime.Month;
							var RequestedHourDay = ParsedDateTime.Day;
							foreach (ReportDevice ReportDevice in Report.ReportDevices)
							{
								List<ReportDeviceParameter> DeviceParameters = ReportDevice.ReportDeviceParameters;
								List<NewReportDeviceParameter> NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
								foreach (ReportDeviceParameter DeviceParameter in DeviceParameters)
								{
									List<NewReportDeviceParameterUoms> NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();

									// The daily collection is matched on year, month and day, so
									// the start's time of day plays no part in the lookup.
									var From = await ParamterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();
									double? FromValue = From;
									PharmaCommon.Models.Setting.Uom FromUom = DeviceParameter.DeviceParameters.Uoms;
									if (DeviceParameter.ReportDeviceParameterUoms.Any())
									{
										foreach (var Uom in DeviceParameter.ReportDeviceParameterUoms)
										{
											var ToUom = Uom.Uoms;
											double? ToValue = FromValue == null ? null : FromValue;
											if (FromUom.Id != ToUom.Id)
											{
												double? ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
												string? ConversionRateEquation = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

												if (ConversionRate != null && ConversionRateEquation == null)
												{
													ToValue = ToValue * ConversionRate;
												}
												else if (ConversionRate == null && ConversionRateEquation != null && ToValue != null)
												{
													string? CalcField = ConversionRateEquation.Replace("@Value", ToValue.Value.ToString(CultureInfo.InvariantCulture));
													var DataTable = new DataTable();
													var ToValueDouble = Convert.ToDouble(DataTable.Compute(CalcField, string.Empty));
													ToValue = ToValueDouble;
												}
											}
											NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = ToUom.Id, DeviceParameterUomName = ToUom.Name, DeviceParameterUomSymbol = ToUom.Symbol, Value = ToValue == null ? null : ToValue };
											NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
										}
									}
									else
									{
										NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = null, DeviceParameterUomName = null, DeviceParameterUomSymbol = null, Value = FromValue == null ? null : FromValue };
										NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
									}

									NewReportDeviceParameter NewReportDeviceParameter = new NewReportDeviceParameter { DeviceParameterId = DeviceParameter.DeviceParameters.Id, DeviceParameterName = DeviceParameter.DeviceParameters.Name, NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList };
									NewReportDeviceParametersList.Add(NewReportDeviceParameter);
								}
								NewReportDevicesForParameter NewReportDevicesForParameter = new NewReportDevicesForParameter { DeviceId = ReportDevice.Devices.Id, DeviceName = ReportDevice.Devices.Name, NewReportDeviceParameter = NewReportDeviceParametersList };

								NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
							}
							// The timestamp returned for each day keeps the start's time of day,
							// for example 23:00 UTC on each day.
							NewReportDateForParameter NewReportDateForParameter = new NewReportDateForParameter { DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(), NewReportDevicesForParameter = NewReportDevicesForParameterList };
							NewReportDateForParameterList.Add(NewReportDateForParameter);
						}
					}
					else if (GroupBy == "Monthly")
					{
						// Monthly buckets are listed in full before paging, because the loop needs
						// the full count for Count.
						List<string?> datesList = new List<string?>();

						if (GroupBy == "Monthly")
						{
							// AddMonths clamps to the last valid day of the month, and the clamped
							// day carries on. A start of 31/01 steps to 28/02 (29/02 in leap
							// years) and then to 28/03. The year*12+month index stops the loop
							// after the end's month. For example, 31/01 to 15/03 gives 3 months. A
							// start after the end gives none.
							for (DateTime date = StartDate; StartDate <= EndDate && date.Year * 12 + date.Month <= EndDate.Year * 12 + EndDate.Month; date = date.AddMonths(1))
							{
								datesList.Add(date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
							}
						}
						Count = datesList.Count();

						// Skip treats a negative count as 0, and Take with 0 or fewer returns
						// nothing, so out-of-range paging values only shorten or empty the page.
						IEnumerable<string?> months = datesList.Skip(skip ?? 0).Take(take ?? 10);
						foreach (string? Month in months)
						{
							List<NewReportDevicesForParameter> NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();
							DateTime ParsedDateTime = DateTime.ParseExact(Month, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
							var RequestedHourYear = ParsedDateTime.Year;
							var RequestedHourMonth = ParsedDateTime.Month;
							foreach (ReportDevice ReportDevice in Report.ReportDevices)
							{
								List<ReportDeviceParameter> DeviceParameters = ReportDevice.ReportDeviceParameters;
								List<NewReportDeviceParameter> NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
								foreach (ReportDeviceParameter DeviceParameter in DeviceParameters)
								{
									List<NewReportDeviceParameterUoms> NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();

									// Only year and month select the monthly average, so the
									// clamped day picked up in the loop does not change which
									// document is read.
									var From = await ParamterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();
									double? FromValue = From;
									PharmaCommon.Models.Setting.Uom FromUom = DeviceParameter.DeviceParameters.Uoms;
									if (DeviceParameter.ReportDeviceParameterUoms.Any())
									{
										foreach (var Uom in DeviceParameter.ReportDeviceParameterUoms)
										{
											var ToUom = Uom.Uoms;
											double? ToValue = FromValue == null ? null : FromValue;
											if (FromUom.Id != ToUom.Id)
											{
												double? ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
												string? ConversionRateEquation = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

												if (ConversionRate != null && ConversionRateEquation == null)
												{
													ToValue = ToValue * ConversionRate;
												}
												else if (ConversionRate == null && ConversionRateEquation != null && ToValue != null)
												{
													string? CalcField = ConversionRateEquation.Replace("@Value", ToValue.Value.ToString(CultureInfo.InvariantCulture));
													var DataTable = new DataTable();
													var ToValueDouble = Convert.ToDouble(DataTable.Compute(CalcField, string.Empty));
													ToValue = ToValueDouble;
												}
											}
											NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = ToUom.Id, DeviceParameterUomName = ToUom.Name, DeviceParameterUomSymbol = ToUom.Symbol, Value = ToValue == null ? null : ToValue };
											NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
										}
									}
									else
									{
										NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = null, DeviceParameterUomName = null, DeviceParameterUomSymbol = null, Value = FromValue == null ? null : FromValue };
										NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
									}

									NewReportDeviceParameter NewReportDeviceParameter = new NewReportDeviceParameter { DeviceParameterId = DeviceParameter.DeviceParameters.Id, DeviceParameterName = DeviceParameter.DeviceParameters.Name, NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList };
									NewReportDeviceParametersList.Add(NewReportDeviceParameter);
								}
								NewReportDevicesForParameter NewReportDevicesForParameter = new NewReportDevicesForParameter { DeviceId = ReportDevice.Devices.Id, DeviceName = ReportDevice.Devices.Name, NewReportDeviceParameter = NewReportDeviceParametersList };

								NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
							}
							NewReportDateForParameter NewReportDateForParameter = new NewReportDateForParameter { DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(), NewReportDevicesForParameter = NewReportDevicesForParameterList };
							NewReportDateForParameterList.Add(NewReportDateForParameter);
						}
					}
					else if (GroupBy == "Yearly")
					{
						List<string?> datesList = new List<string?>();

						if (GroupBy == "Yearly")
						{
							// Yearly buckets step by AddYears until the year passes the end's
							// year. For example, 15/06/2021 to 01/01/2023 gives 2021, 2022 and
							// 2023, so 3 buckets. A 29/02 start moves to 28/02 from the next year
							// on.
							for (DateTime date = StartDate; StartDate <= EndDate && date.Year <= EndDate.Year; date = date.AddYears(1))
							{
								datesList.Add(date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
							}
						}
						Count = datesList.Count();

						// Paging works as in the monthly branch, with 10 buckets when take is not
						// given.
						IEnumerable<string?> years = datesList.Skip(skip ?? 0).Take(take ?? 10);
						foreach (string? Year in years)
						{
							List<NewReportDevicesForParameter> NewReportDevicesForParameterList = new List<NewReportDevicesForParameter>();
							DateTime ParsedDateTime = DateTime.ParseExact(Year, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
							var RequestedHourYear = ParsedDateTime.Year;
							foreach (ReportDevice ReportDevice in Report.ReportDevices)
							{
								List<ReportDeviceParameter> DeviceParameters = ReportDevice.ReportDeviceParameters;
								List<NewReportDeviceParameter> NewReportDeviceParametersList = new List<NewReportDeviceParameter>();
								foreach (ReportDeviceParameter DeviceParameter in DeviceParameters)
								{
									List<NewReportDeviceParameterUoms> NewReportDeviceParameterUomsList = new List<NewReportDeviceParameterUoms>();

									// The yearly collection is matched on year alone.
									var From = await ParamterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameter.DeviceParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();
									double? FromValue = From;
									PharmaCommon.Models.Setting.Uom FromUom = DeviceParameter.DeviceParameters.Uoms;
									if (DeviceParameter.ReportDeviceParameterUoms.Any())
									{
										foreach (var Uom in DeviceParameter.ReportDeviceParameterUoms)
										{
											var ToUom = Uom.Uoms;
											double? ToValue = FromValue == null ? null : FromValue;
											if (FromUom.Id != ToUom.Id)
											{
												double? ConversionRate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
												string? ConversionRateEquation = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

												if (ConversionRate != null && ConversionRateEquation == null)
												{
													ToValue = ToValue * ConversionRate;
												}
												else if (ConversionRate == null && ConversionRateEquation != null && ToValue != null)
												{
													string? CalcField = ConversionRateEquation.Replace("@Value", ToValue.Value.ToString(CultureInfo.InvariantCulture));
													var DataTable = new DataTable();
													var ToValueDouble = Convert.ToDouble(DataTable.Compute(CalcField, string.Empty));
													ToValue = ToValueDouble;
												}
											}
											NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = ToUom.Id, DeviceParameterUomName = ToUom.Name, DeviceParameterUomSymbol = ToUom.Symbol, Value = ToValue == null ? null : ToValue };
											NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
										}
									}
									else
									{
										NewReportDeviceParameterUoms NewReportDeviceParameterUoms = new NewReportDeviceParameterUoms { DeviceParameterUomId = null, DeviceParameterUomName = null, DeviceParameterUomSymbol = null, Value = FromValue == null ? null : FromValue };
										NewReportDeviceParameterUomsList.Add(NewReportDeviceParameterUoms);
									}

									NewReportDeviceParameter NewReportDeviceParameter = new NewReportDeviceParameter { DeviceParameterId = DeviceParameter.DeviceParameters.Id, DeviceParameterName = DeviceParameter.DeviceParameters.Name, NewReportDeviceParameterUoms = NewReportDeviceParameterUomsList };
									NewReportDeviceParametersList.Add(NewReportDeviceParameter);
								}
								NewReportDevicesForParameter NewReportDevicesForParameter = new NewReportDevicesForParameter { DeviceId = ReportDevice.Devices.Id, DeviceName = ReportDevice.Devices.Name, NewReportDeviceParameter = NewReportDeviceParametersList };

								NewReportDevicesForParameterList.Add(NewReportDevicesForParameter);
							}
							NewReportDateForParameter NewReportDateForParameter = new NewReportDateForParameter { DateTime = new DateTimeOffset(ParsedDateTime, TimeSpan.Zero).ToUnixTimeMilliseconds(), NewReportDevicesForParameter = NewReportDevicesForParameterList };
							NewReportDateForParameterList.Add(NewReportDateForParameter);
						}
					}

					// Count is the total bucket count for the whole range, not the number of items
					// in this page.
					var resultData = new { Code = "1", Count = Count, Data = NewReportDateForParameterList };
					// The payload is serialized to a string here, so Ok returns that string rather
					// than letting the framework serialize the object.
					var resultResponse = JsonConvert.SerializeObject(resultData);
					return Ok(resultResponse);
				}
				else
				{
					var returnData = new
					{
						Code = "0",
						Message = "You Don't Have Permission"
					};
					var returnResponse = JsonConvert.SerializeObject(returnData);
					return BadRequest(returnResponse);
				}
			}
			catch (Exception)
			{
				// No detail of the exception reaches the reply.
				var responseData = new
				{
					Code = "0",
					Message = "Something Went Wrong"
				};
				var returnResponse = JsonConvert.SerializeObject(responseData);
				return BadRequest(returnResponse);
			}
		}

		/// <summary>
		/// Returns one page of bucket start times from start through end, stepping by a fixed span.
		/// count is the number of whole steps (hours or days) touched from start's to end's, both
		/// included, before paging, or 0 when start is after end. For example, 10:30 to 13:00 with a
		/// one-hour step touches hours 10 to 13, giving 4 buckets, at 10:30, 11:30, 12:30 and 13:30.
		/// </summary>
		private static List<string?> GetDatePage(DateTime start, DateTime end, TimeSpan step, int? skip, int? take, out int count)
		{
			// Integer division of each tick count by the step turns it into a whole-step number.
			// Because ticks count from midnight of year 1, these steps line up with hour and day
			// boundaries. The count is the difference plus one, so a start and end inside the same
			// hour give 1.
			count = start <= end ? (int)(end.Ticks / step.Ticks - start.Ticks / step.Ticks) + 1 : 0;
			// A missing or negative skip starts at the first bucket.
			int first = Math.Max(skip ?? 0, 0);
			// The sum is done in long so that a very large skip plus take cannot overflow int. The
			// end of the page is capped at count, so a skip past the end gives an empty page. For
			// example, with count 30, skip 25 and take 10, the page holds buckets 25 through 29.
			long last = Math.Min((long)first + Math.Max(take ?? 10, 0), count);
			List<string?> page = new List<string?>();
			for (long i = first; i < last; i++)
			{
				// Bucket i starts i whole steps after start, so every bucket keeps start's offset
				// within its hour or day. The string format matches the ParseExact calls in the
				// caller.
				page.Add(start.AddTicks(step.Ticks * i).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
			}
			return page;
		}
	}
}
