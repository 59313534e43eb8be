/*
 * Serves a paged, searchable list of report-to-device links, each with its device id and name, for
 * filling option lists. The caller's user id is read from the bearer token's "sub" claim and used
 * to look up a role and a list of action ids. Only SuperAdmin, or the monitoring role holding
 * action 75, gets past the checks. The query can be narrowed to one analytical report, filtered
 * and sorted on device name or link id, counted, then paged. Every outcome is serialized by
 * Newtonsoft into a JSON string with a Status flag of "1" or "0".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using System.Data;
using System.IdentityModel.Tokens.Jwt;

namespace PharmaApi.Controllers.Setting
{

	public partial class AnalyticalReportController : ControllerBase
	{
		/// <summary>
		/// Role failures, permission failures and any exception return 400, but an empty result
		/// returns 200 with Status "0", so callers must read Status as well as the HTTP code.
		/// </summary>
		[Authorize]
		[HttpGet]
		[Route("GetForOptions")]
		public async Task<IActionResult> GetForOptions(string? globalSearch = null, string? name = null, long? AnalyticalReportId = null, bool? sortDesc = null, string? sortBy = null, int? skip = 0, int? take = 40)
		{
			try
			{
				// Stays empty when the header is missing or lacks the "Bearer " prefix;
				// ReadJwtToken then throws on the empty string and the request ends in the catch
				// with "Something Went Wrong".
				var accessToken = string.Empty;
				var bearer = this.Request.Headers["Authorization"].ToString();

				if (!string.IsNullOrEmpty(bearer) && bearer.StartsWith("Bearer "))
				{
					accessToken = bearer.Substring("Bearer ".Length).Trim();
				}
				var handler = new JwtSecurityTokenHandler();
				var token = handler.ReadJwtToken(accessToken);
				// ReadJwtToken only parses the token here; userId is null when no "sub" claim is
				// present.
				var userId = token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
				string Role = UserCustomRoleIdsGetService.GetRole(userId);
				List<long> ActionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
				if (Role == null)
				{
					var result1 = new
					{
						Status = "0",
						Response = "Not Authorized"
					};
					var returnjson1 = JsonConvert.SerializeObject(result1);
					return BadRequest(returnjson1);
				}
				// SuperAdmin passes both checks outright; the monitoring role also needs action id
				// 75, else it gets "You Don't Have Permission". Any other role gets "You Don't
				// Have The Right To Access".
				if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
				{
					if (Role == "SuperAdmin" || ActionIds.Contains(75))
					{
						// Without an id, links from every analytical report are listed; the else
						// branch runs the same pipeline limited to one report.
						if (AnalyticalReportId == null)
						{
							var AnalyticalReportDevices = context.AnalyticalReportDevices.Include(x => x.Devices).AsQueryable();

							if (!string.IsNullOrEmpty(globalSearch))
							{
								// When both globalSearch and name are given, the two Contains
								// filters combine, so a device name must contain both strings.
								AnalyticalReportDevices = AnalyticalReportDevices.Where(p => p.Devices.Name.Contains(globalSearch));
							};
							if (!string.IsNullOrEmpty(name))
							{
								AnalyticalReportDevices = AnalyticalReportDevices.Where(p => p.Devices.Name.Contains(name));
							}

							// ToLower lets "Name" or "NAME" match too; any other or missing sortBy
							// falls back to the link Id, ascending unless sortDesc is true.
							switch (sortBy?.ToLower())
							{
								case "name":
									AnalyticalReportDevices = sortDesc == true ? AnalyticalReportDevices.OrderByDescending(p => p.Devices.Name) : AnalyticalReportDevices.OrderBy(p => p.Devices.Name);
									break;
								default:
									AnalyticalReportDevices = sortDesc == true ? AnalyticalReportDevices.OrderByDescending(p => p.Id) : AnalyticalReportDevices.OrderBy(p => p.Id);
									break;
							};

							// Counted before paging, so Count is the total number of matches, not
							// the page size: 95 matches with skip 40 and take 40 give 40 rows and
							// Count 95.
							var count = AnalyticalReportDevices.Count();

							// The parameter default of 40 applies when take is absent; the 10 is
							// used only when take arrives as null.
							AnalyticalReportDevices = AnalyticalReportDevices.Skip(skip ?? 0).Take(take ?? 10);
							var response = AnalyticalReportDevices.Select(x => new
							{
								Id = x.Id,
								DeviceId = x.Devices.Id,
								DeviceName = x.Devices.Name,

							}).ToList();

							// A skip past the end, such as skip 120 over 95 matches, gives an
							// empty page and so "No Data Found" with no Count.
							if (response.Any())
							{
								var result1 = new
								{
									Status = "1",
									Count = count,
									Response = response
								};
								var returnjson1 = JsonConvert.SerializeObject(result1);

								return Ok(returnjson1);
							}
							else
							{
								var result1 = new

								{
									Status = "0",
									Response = "No Data Found"
								};
								var returnjson1 = JsonConvert.SerializeObject(result1);

								return Ok(returnjson1);
							}
						}
						else
						{
							// Identical to the branch above apart from this report filter, so any
							// change to filtering, sorting or the response shape must be made in
							// both.
							var AnalyticalReportDevices = context.AnalyticalReportDevices
							  .Include(x => x.Devices)
							  .Where(x => x.AnalyticalReportId == AnalyticalReportId).AsQueryable();

							if (!string.IsNullOrEmpty(globalSearch))
							{
								AnalyticalReportDevices = AnalyticalReportDevices.Where(p => p.Devices.Name.Contains(globalSearch));
							};
							if (!string.IsNullOrEmpty(name))
							{
								AnalyticalReportDevices = AnalyticalReportDevices.Where(p => p.Devices.Name.Contains(name));
							}

							switch (sortBy?.ToLower())
							{
								case "name":
									AnalyticalReportDevices = sortDesc == true ? AnalyticalReportDevices.OrderByDescending(p => p.Devices.Name) : AnalyticalReportDevices.OrderBy(p => p.Devices.Name);
									break;
								default:
									AnalyticalReportDevices = sortDesc == true ? AnalyticalReportDevices.OrderByDescending(p => p.Id) : AnalyticalReportDevices.OrderBy(p => p.Id);
									break;
							};

							var count = AnalyticalReportDevices.Count();

							AnalyticalReportDevices = AnalyticalReportDevices.Skip(skip ?? 0).Take(take ?? 10);
							var response = AnalyticalReportDevices.Select(x => new
							{
								Id = x.Id,
								DeviceId = x.Devices.Id,
								DeviceName = x.Devices.Name,

							}).ToList();

							if (response.Any())
							{
								var result1 = new
								{
									Status = "1",
									Count = count,
									Response = response
								};
								var returnjson1 = JsonConvert.SerializeObject(result1);

								return Ok(returnjson1);
							}
							else
							{
								var result1 = new

								{
									Status = "0",
									Response = "No Data Found"
								};
								var returnjson1 = JsonConvert.SerializeObject(result1);

								return Ok(returnjson1);
							}
						}
					}
					else
					{
						var result1 = new
						{
							Status = "0",
							Response = "You Don't Have Permission"
						};
						var returnjson1 = JsonConvert.SerializeObject(result1);
						return BadRequest(returnjson1);
					}

				}
				else
				{
					var result1 = new
					{
						Status = "0",
						Response = "You Don't Have The Right To Access"
					};
					var returnjson1 = JsonConvert.SerializeObject(result1);
					return BadRequest(returnjson1);
				}
			}
			catch (Exception)
			{
				var result = new
				{
					Status = "0",
					Response = "Something Went Wrong"
				};
				var returnjson = JsonConvert.SerializeObject(result);
				return BadRequest(returnjson);
			}
		}
	}
}
