/*
 * Returns a paged, filtered and sorted list of report-to-device links as JSON, optionally limited
 * to one report. The caller's user id is read from the bearer token's "sub" claim and used to look
 * up a role and a set of action ids. The role and action ids decide whether the query runs at all.
 * Every outcome, including errors, is serialized with Newtonsoft into a string carrying a "status"
 * of "1" or "0". Any exception ends in the same generic failure body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Models.Setting;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// Besides the ApiUser policy, access also depends on the role checks inside the method.
        /// All query parameters are optional, and paging defaults to skip 0, take 10.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetReportDevices")]
        public async Task<IActionResult> GetReportDevices(string? globalSearch, string? name, long? ReportId, bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            try
            {
                string accessToken = string.Empty;
                // If the header is missing or lacks the "Bearer " prefix, accessToken stays empty.
                // Reading an empty token then throws, and the catch block answers with "Something
                // Went Wrong".
                string authorizationHeader = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    accessToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                // ReadJwtToken only parses the token to get at its claims; the user id comes from
                // the "sub" claim and may be null if that claim is absent.
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(accessToken);
                var userId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(userId);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(userId); // User Right GetAll
                // A null role gets "Not Authorized", while a known role outside the two allowed
                // ones gets a different message at the final else; both return BadRequest.
                if (Role == null)
                {
                    var res = new
                    {
                        status = "0",
                        message = "Not Authorized",
                    };
                    var jsonRes = JsonConvert.SerializeObject(res);
                    return BadRequest(jsonRes);
                }
                else if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without any action check, whereas the monitoring role must
                    // also hold action id 69 in its action list.
                    if (Role == "SuperAdmin" || ActionIds.Contains(69))
                    {
                        if (ReportId == null)
                        {
                            // Include loads the related Devices row because filtering, sorting and
                            // the projection all read the device's Id and Name.
                            var query = context.ReportDevices.Include(x => x.Devices).AsQueryable();
                            // When both globalSearch and name are given, both Contains filters
                            // apply, so a row must match both substrings.
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                query = query.Where(p => p.Devices.Name.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                query = query.Where(p => p.Devices.Name.Contains(name));
                            }
                            // ToLower makes the sort key case-insensitive, so "Name" or "NAME"
                            // sorts by device name. Any other value, or null, falls back to the
                            // link Id. sortDesc must be exactly true to reverse the order, so null
                            // counts as ascending.
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    query = sortDesc == true ? query.OrderByDescending(p => p.Devices.Name) : query.OrderBy(p => p.Devices.Name);
                                    break;
                                default:
                                    query = sortDesc == true ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                    break;
                            }
                            // Count runs before Skip/Take, so it is the total of all filtered rows
                            // rather than the page size. For example, 25 matches with skip 20 and
                            // take 10 return 5 rows with a count of 25.
                            int totalCount = query.Count();
                            query = query.Skip(skip ?? 0).Take(take ?? 10);
                            // The projection keeps only the link Id and the device's Id and Name,
                            // so the JSON carries no other ReportDevices or Devices columns.
                            var data = query.Select(x => new
                            {
                                Id = x.Id,
                                DeviceId = x.Devices.Id,
                                DeviceName = x.Devices.Name
                            }).ToList();
                            // On success the total count travels in the "message" field, and the
                            // page goes in "List".
                            if (data.Any())
                            {
                                var res = new
                                {
                                    status = "1",
                                    message = totalCount,
                                    List = data,
                                };
                                var json = JsonConvert.SerializeObject(res);
                                return Ok(json);
                            }
                            else
                            {
                                // An empty page still returns 200 with status "0". This includes a
                                // skip past the end, for instance skip 30 over 25 matches, even
                                // though rows exist.
                                var res = new
                                {
                                    status = "0",
                                    message = "No Data Found",
                                };
                                var json = JsonConvert.SerializeObject(res);
                                return Ok(json);
                            }
                        }
                        else
                        {
                            // This branch mirrors the one above except that rows are first
                            // restricted to the given ReportId, so both must be changed together
                            // to keep responses consistent.
                            var query = context.ReportDevices.Include(x => x.Devices).Where(x => x.ReportId == ReportId).AsQueryable();
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                query = query.Where(p => p.Devices.Name.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                query = query.Where(p => p.Devices.Name.Contains(name));
                            }
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    query = sortDesc == true ? query.OrderByDescending(p => p.Devices.Name) : query.OrderBy(p => p.Devices.Name);
                                    break;
                                default:
                                    query = sortDesc == true ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                    break;
                            }
                            // The total here counts only rows for the requested report after the
                            // name filters.
                            int totalCount = query.Count();
                            query = query.Skip(skip ?? 0).Take(take ?? 10);
                            var data = query.Select(x => new
                            {
                                Id = x.Id,
                                DeviceId = x.Devices.Id,
                                DeviceName = x.Devices.Name
                            }).ToList();
                            if (data.Any())
                            {
                                var res = new
                                {
                                    status = "1",
                                    message = totalCount,
                                    List = data,
                                };
                                var json = JsonConvert.SerializeObject(res);
                                return Ok(json);
                            }
                            else
                            {
                                var res = new
                                {
                                    status = "0",
                                    message = "No Data Found",
                                };
                                var json = JsonConvert.SerializeObject(res);
                                return Ok(json);
                            }
                        }
                    }
                    else
                    {
                        // A monitoring-role user without action 69 gets a BadRequest, not a 403
                        // status code.
                        var res = new
                        {
                            status = "0",
                            message = "You Don't Have Permission",
                        };
                        var json = JsonConvert.SerializeObject(res);
                        return BadRequest(json);
                    }
                }
                else
                {
                    // Reached when the role is non-null but is neither of the two allowed roles.
                    var res = new
                    {
                        status = "0",
                        message = "You Don't Have The Right To Access",
                    };
                    var json = JsonConvert.SerializeObject(res);
                    return BadRequest(json);
                }
            }
            catch (Exception)
            {
                // Any exception from token parsing, the role lookups or the database query ends
                // here. The cause is not included in the response.
                var res = new
                {
                    status = "0",
                    message = "Something Went Wrong",
                };
                var json = JsonConvert.SerializeObject(res);
                return BadRequest(json);
            }
        }

    }
}
