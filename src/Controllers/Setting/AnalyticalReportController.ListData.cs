/*
 * Returns one application user's analytical reports as a filtered, sorted and paged JSON string.
 * The handler decodes the bearer token to read its sub claim, then gets the caller's role and
 * action ids from UserCustomRoleIdsGetService. Only SuperAdmin, or "Digital Monitoring And
 * Analytics" with action 10 or 70, reaches the query. Filters and sorting build on one IQueryable,
 * which is run once for the count and once for the page. Every outcome, errors included, is a
 * serialized object whose "data" field is "1" or "0".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PharmaApi.Services;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using PharmaCommon.Models.AnalyticalReporting;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetListData")]
        public async Task<IActionResult> GetListData(
                                          string? ApplicationUserId,
                                          string? globalSearch,
                                          string? name,
                                          string? graphType,
                                          bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            try
            {
                // If the header lacks the "Bearer " prefix the token stays empty, ReadJwtToken
                // throws on it, and the catch block returns "Something Went Wrong".
                string token = string.Empty;
                string header = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(token);
                var tokenId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(tokenId);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(tokenId);
                // A caller with no role is turned away before any role or action check.
                if (role == null)
                {
                    var result = new { data = "0", message = "Not Authorized" };
                    string resultJson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultJson);
                }
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action id check, and short-circuiting means actionIds
                    // is only searched for the other role.
                    if (role == "SuperAdmin" || actionIds.Contains(10) || actionIds.Contains(70))
                    {
                        // Only null is rejected here, so an empty id goes on and matches only
                        // reports stored with an empty owner id.
                        if (ApplicationUserId == null)
                        {
                            var result = new { data = "0", message = "Invalid Credential" };
                            string resultJson = JsonConvert.SerializeObject(result);
                            return BadRequest(resultJson);
                        }
                        // Include loads the user navigation so the projection below can read its
                        // Id and Name, and the query starts out limited to this user's reports.
                        IQueryable<AnalyticalReport> mapAnalyticalReport = context.AnalyticalReports.Include(x => x.ApplicationUsers).Where(x => x.ApplicationUserId == ApplicationUserId).AsQueryable();
                        // The filters are ANDed together. For example, globalSearch "bar" with
                        // name "Sales" keeps reports whose name contains "Sales" and whose name or
                        // graph type contains "bar".
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            mapAnalyticalReport = mapAnalyticalReport.Where(p => p.Name.Contains(globalSearch) ||
                                                                   p.GraphType.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            mapAnalyticalReport = mapAnalyticalReport.Where(p => p.Name.Contains(name));
                        }
                        if (!string.IsNullOrEmpty(graphType))
                        {
                            mapAnalyticalReport = mapAnalyticalReport.Where(p => p.GraphType.Contains(graphType));
                        }

                        bool desc = sortDesc ?? false;
                        // sortBy is matched case-insensitively. A null or unknown value falls back
                        // to ordering by Id, so paging always runs over a defined order.
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                mapAnalyticalReport = desc ? mapAnalyticalReport.OrderByDescending(p => p.Name) : mapAnalyticalReport.OrderBy(p => p.Name);
                                break;
                            case "graphtype":
                                mapAnalyticalReport = desc ? mapAnalyticalReport.OrderByDescending(p => p.GraphType) : mapAnalyticalReport.OrderBy(p => p.GraphType);
                                break;
                            default:
                                mapAnalyticalReport = desc ? mapAnalyticalReport.OrderByDescending(p => p.Id) : mapAnalyticalReport.OrderBy(p => p.Id);
                                break;
                        }
                        // The total is counted after filtering but before paging, so it reflects
                        // every match. With 37 matches, skip 30 and take 10 give a page of 7 rows
                        // and a totalCount of 37.
                        int totalCount = mapAnalyticalReport.Count();
                        mapAnalyticalReport = mapAnalyticalReport.Skip(skip ?? 0).Take(take ?? 10);
                        var analyticalReport = mapAnalyticalReport.Select(x => new
                        {
                            x.Id,
                            x.Name,
                            x.GraphType,
                            ApplicationUserId = x.ApplicationUsers.Id,
                            ApplicationUserName = x.ApplicationUsers.Name,
                        }).ToList();
                        // An empty page, such as a skip past the total, returns Ok with data "0"
                        // and not an error status.
                        if (analyticalReport.Any())
                        {
                            var result = new { data = "1", totalCount, analyticalReportList = analyticalReport };
                            string resultJson = JsonConvert.SerializeObject(result);
                            return Ok(resultJson);
                        }
                        else
                        {
                            var result = new { data = "0", message = "No Data Found" };
                            string resultJson = JsonConvert.SerializeObject(result);
                            return Ok(resultJson);
                        }
                    }
                    else
                    {
                        // A caller with the right role but without action 10 or 70 gets this
                        // message, which is distinct from the message for a wrong role.
                        var result = new { data = "0", message = "You Don't Have Permission" };
                        string resultJson = JsonConvert.SerializeObject(result);
                        return BadRequest(resultJson);
                    }
                }
                else
                {
                    var result = new { data = "0", message = "You Don't Have The Right To Access" };
                    string resultJson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultJson);
                }
            }
            catch (Exception)
            {
                // Any exception thrown in the try block, whether from reading the token or from
                // the database, ends here with the same generic message.
                var result = new { data = "0", message = "Something Went Wrong" };
                string resultJson = JsonConvert.SerializeObject(result);
                return BadRequest(resultJson);
            }
        }
    }
}
