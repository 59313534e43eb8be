/*
 * Serves two paged, searchable GET listings: unit-of-measure links for report device parameters,
 * and reports assigned to one application user. Both actions follow the same path. They take the
 * bearer token from the Authorization header and read its "sub" claim. They look up that user's
 * role and action ids through UserCustomRoleIdsGetService. Then they build an EF Core query on the
 * controller's context that filters, sorts, counts, pages and projects the rows. Every outcome is
 * returned as a JSON string envelope whose Status is "1" with data or "0" with a message, and
 * denials and exceptions go back as BadRequest.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Models.Reporting;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using PharmaCommon.Models.User;
using Microsoft.EntityFrameworkCore;
using System.IdentityModel.Tokens.Jwt;
using PharmaCommon.Models.Setting;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        #region GetMethodForReportDeviceParameterUom
        /// <summary>
        /// Lists ReportDeviceParameterUoms rows with their Uoms name, either all rows or only those
        /// for one ReportDeviceParameterId. The list can be searched on the unit name and sorted by
        /// name or Id, and the response carries one page plus the total match count.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetMethodForReportDeviceParameterUom")]
        public async Task<IActionResult> GetMethodForReportDeviceParameterUom(
           string globalSearch, string name, long? ReportDeviceParameterId,
           bool? sortDesc, string sortBy, int? skip, int? take)
        {
            // Any exception thrown below, including a token that cannot be parsed, is turned into
            // the generic "Something Went Wrong" BadRequest by the catch at the end.
            try
            {
                string roleName = string.Empty;
                // roleName actually holds the raw token; if the header is missing or lacks the
                // "Bearer " prefix it stays empty, and ReadJwtToken then throws, so the request
                // ends in the catch block.
                string authHeader = this.Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    roleName = authHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var tokenS = handler.ReadJwtToken(roleName);
                // The "sub" claim is used as the user id; if the token has no such claim, UserId
                // is null and is still passed to the role lookups.
                var UserId = tokenS.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                var UserCustomRoleId = UserCustomRoleIdsGetService.GetActionIds(UserId);
                // A null role means the user was not found or has no role, and the request is
                // refused before any data access.
                if (Role == null)
                {
                    var data = new
                    {

                        Status = "0",
                        Data = "Not Authorized"
                    };

                    var check = JsonConvert.SerializeObject(data);
                    return BadRequest(check);
                }
                else if (Role == ("SuperAdmin") || Role == ("Digital Monitoring And Analytics"))
                {
                    // SuperAdmin passes outright; the other allowed role needs action id 69 among
                    // its custom action ids.
                    if (Role == ("SuperAdmin") || UserCustomRoleId.Contains(69))
                    {
                        // Without a ReportDeviceParameterId the listing spans every parameter;
                        // with one, the branch below restricts it to that parameter's rows.
                        if (ReportDeviceParameterId == null)
                        {
                            // Include loads the related Uoms so the filters, sort and projection
                            // can read Uoms.Name and Uoms.Id.
                            var report = context.ReportDeviceParameterUoms.Include(x => x.Uoms).AsQueryable();
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                // globalSearch and name both match against the same unit name and
                                // are ANDed when both are given, so a row must contain both
                                // substrings.
                                report = report.Where(p => p.Uoms.Name.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                report = report.Where(p => p.Uoms.Name.Contains(name));
                            }
                            // Sorting defaults to ascending when sortDesc is omitted.
                            bool _sortDesc = sortDesc ?? false;
                            // sortBy is lowercased, so "Name" or "NAME" also select the name sort,
                            // while null or any other value falls to the Id sort.
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    report = _sortDesc ? report.OrderByDescending(p => p.Uoms.Name) : report.OrderBy(p => p.Uoms.Name);
                                    break;
                                default:
                                    // A fixed order is applied before Skip/Take so that pages stay
                                    // consistent between requests.
                                    report = _sortDesc ? report.OrderByDescending(p => p.Id) : report.OrderBy(p => p.Id);
                                    break;
                            }
                            // Counting before paging makes TotalLength the full match count; for
                            // example, 25 matches with skip 20 and take 10 return 5 rows with
                            // TotalLength 25.
                            int totalCount = report.Count();
                            // Paging defaults to the first 10 rows when skip or take are omitted.
                            report = report.Skip(skip ?? 0).Take(take ?? 10);
                            // The projection runs as part of the query and sends only these four
                            // fields back to the client.
                            var reportLists = report.Select(x => new
                            {
                                Id = x.Id,
                                ReportDeviceParameterId = x.ReportDeviceParameterId,
                                UomId = x.Uoms.Id,
                                UomName = x.Uoms.Name
                            }).ToList();

                            // An empty page, whether because nothing matched or because skip went
                            // past the end (for example, skip 30 of 25 matches), returns Ok with
                            // Status "0" and no TotalLength.
                            if (reportLists.Any())
                            {
                                var data = new
                                {
                                    Status = "1",
                                    TotalLength = totalCount,
                                    Data = reportLists
                                };
                                var check = JsonConvert.SerializeObject(data);
                                return Ok(check);
                            }
                            else
                            {
                                var data = new
                                {
                                    Status = "0",
                                    Data = "No Data Found",
                                };
                                var check = JsonConvert.SerializeObject(data);
                                return Ok(check);
                            }
                        }
                        else
                        {
                            // Same pipeline as the branch above, but filtered first to the
                            // requested ReportDeviceParameterId.
                            var report = context.ReportDeviceParameterUoms.Include(x => x.Uoms).Where(x => x.ReportDeviceParameterId == ReportDeviceParameterId).AsQueryable();
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                report = report.Where(p => p.Uoms.Name.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                report = report.Where(p => p.Uoms.Name.Contains(name));
                            }
                            bool _sortDesc = sortDesc ?? false;
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    report = _sortDesc ? report.OrderByDescending(p => p.Uoms.Name) : report.OrderBy(p => p.Uoms.Name);
                                    break;
                                default:
                                    report = _sortDesc ? report.OrderByDescending(p => p.Id) : report.OrderBy(p => p.Id);
                                    break;
                            }
                            int totalCount = report.Count();
                            report = report.Skip(skip ?? 0).Take(take ?? 10);
                            // The parameter value is echoed in place of the row's own column,
                            // which equals it because of the filter above.
                            var reportLists = report.Select(x => new
                            {
                                Id = x.Id,
                                ReportDeviceParameterId = ReportDeviceParameterId,
                                UomId = x.Uoms.Id,
                                UomName = x.Uoms.Name
                            }).ToList();

                            if (reportLists.Any())
                            {
                                var data = new
                                {
                                    Status = "1",
                                    TotalLength = totalCount,
                                    Data = reportLists
                                };
                                var check = JsonConvert.SerializeObject(data);
                                return Ok(check);
                            }
                            else
                            {
                                var data = new
                                {
                                    Status = "0",
                                    Data = "No Data Found",
                                };
                                var check = JsonConvert.SerializeObject(data);
                                return Ok(check);
                            }
                        }
                    }
                    // Reached when the role is the analytics role but it lacks action id 69.
                    var rdata = new
                    {
                        Status = "0",
                        Data = "You Don't Have Permission"
                    };
                    var rcheck = JsonConvert.SerializeObject(rdata);
                    return BadRequest(rcheck);
                }
                else
                {
                    // Any other non-null role is refused outright, whatever its action ids.
                    var data = new
                    {
                        Status = "0",
                        Data = "You Don't Have The Right To Access"
                    };
                    var check = JsonConvert.SerializeObject(data);
                    return BadRequest(check);
                }
            }
            catch (Exception ex)
            {
                // The exception details are not returned to the caller; every failure yields the
                // same message.
                var data = new
                {
                    Status = "0",
                    Data = "Something Went Wrong"
                };
                var check = JsonConvert.SerializeObject(data);
                return BadRequest(check);
            }
        }

        #endregion
        #region GetMethodForReportAsigning
        /// <summary>
        /// Lists the Reports rows that belong to the given ApplicationUserId, together with the
        /// owning user's id and name. The list is searchable on report name, sortable by name or
        /// Id, and paged, and the total match count is returned with it.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetMethodForReportAsigning")]
        public async Task<IActionResult> GetMethodForReportAsigning(
            string ApplicationUserId, string globalSearch, string name,
            bool? sortDesc, string sortBy, int? skip, int? take)
        {
            try
            {
                string roleName = string.Empty;
                string authHeader = this.Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    roleName = authHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var tokenS = handler.ReadJwtToken(roleName);
                var UserId = tokenS.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                var UserCustomRoleId = UserCustomRoleIdsGetService.GetActionIds(UserId);
                if (Role == null)
                {
                    var data = new
                    {

                        Status = "0",
                        Data = "Not Authorized"
                    };

                    var check = JsonConvert.SerializeObject(data);
                    return BadRequest(check);
                }
                else if (Role == ("SuperAdmin") || Role == ("Digital Monitoring And Analytics"))
                {
                    // SuperAdmin passes outright; the other allowed role needs either action id 7
                    // or action id 64.
                    if (Role == ("SuperAdmin") || UserCustomRoleId.Contains(7) || UserCustomRoleId.Contains(64))
                    {
                        // Only a null ApplicationUserId is rejected here; an empty string passes
                        // and simply matches reports whose ApplicationUserId is empty.
                        if (ApplicationUserId == null)
                        {
                            var data = new
                            {
                                Status = "0",
                                Data = "Invalid Credential"
                            };
                            var check = JsonConvert.SerializeObject(data);
                            return BadRequest(check);
                        }
                        // ApplicationUsers is included so the projection can read the owner's Id
                        // and Name.
                        var report = context.Reports.Include(x=>x.ApplicationUsers).Where(x => x.ApplicationUserId == ApplicationUserId).AsQueryable();
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            // Both search parameters filter on the report's own Name and combine
                            // as AND.
                            report = report.Where(p => p.Name.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            report = report.Where(p => p.Name.Contains(name));
                        }
                        bool _sortDesc = sortDesc ?? false;
                        // Lowercasing sortBy means any casing of "name" sorts by report name, and
                        // anything else sorts by Id.
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                report = _sortDesc ? report.OrderByDescending(p => p.Name) : report.OrderBy(p => p.Name);
                                break;
                            default:
                                report = _sortDesc ? report.OrderByDescending(p => p.Id) : report.OrderBy(p => p.Id);
                                break;
                        }
                        // The total is taken after filtering but before paging, so TotalLength
                        // reflects every matching report for this user.
                        int totalCount = report.Count();
                        report = report.Skip(skip ?? 0).Take(take ?? 10);
                        // ApplicationUserId is read through the navigation rather than the foreign
                        // key; both refer to the same user because of the filter above.
                        var reportLists = report.Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,    
                            ApplicationUserId = x.ApplicationUsers.Id,
                            ApplicationUserName=x.ApplicationUsers.Name,
                        }).ToList();

                        if (reportLists.Any())
                        {
                            var data = new
                            {
                                Status = "1",
                                TotalLength = totalCount,
                                Data = reportLists
                            };
                            var check = JsonConvert.SerializeObject(data);
                            return Ok(check);
                        }
                        else
                        {
                            // Ok with Status "0" is returned both when the user has no matching
                            // reports and when skip lies past the last match.
                            var data = new
                            {
                                Status = "0",
                                Data = "No Data Found",
                            };
                            var check = JsonConvert.SerializeObject(data);
                            return Ok(check);
                        }
                    }
                    // Reached when the role is the analytics role but it has neither action id 7
                    // nor 64.
                    var rdata = new
                    {
                        Status = "0",
                        Data = "You Don't Have Permission"
                    };
                    var rcheck = JsonConvert.SerializeObject(rdata);
                    return BadRequest(rcheck);
                }
                else
                {
                    var data = new
                    {
                        Status = "0",
                        Data = "You Don't Have The Right To Access"
                    };
                    var check = JsonConvert.SerializeObject(data);
                    return BadRequest(check);
                }
            }
            catch (Exception ex)
            {
                // Any failure in token parsing, the role lookups or the query ends here with the
                // same generic BadRequest.
                var data = new
                {
                    Status = "0",
                    Data = "Something Went Wrong"
                };
                var check = JsonConvert.SerializeObject(data);
                return BadRequest(check);
            }
        }

        #endregion
    }
}
