/*
 * Returns a paged, searchable, sortable list of analytical report device parameters, but only
 * after checking the caller's role and action ids. The bearer token from the Authorization header
 * is decoded, and its sub claim is passed to UserCustomRoleIdsGetService to get a role and a set
 * of action ids. SuperAdmin always passes; the other named role passes only if it holds action id
 * 75. Each of the two query branches (all devices, or one device) filters, orders, counts, pages
 * and projects its rows. The result is returned as a pre-serialized JSON string carrying success
 * "1" or "0".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.Setting;
using PharmaMqtt;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// Role and action-id checks come before any query. Each failure returns BadRequest with
        /// its own message, except an empty page, which returns Ok with success "0".
        /// </summary>
        [Authorize]
        [HttpGet("GetAnalyticalReportList")]
        public async Task<IActionResult> GetAnalyticalReportList(string? globalSearch, string? name, long? AnalyticalReportDeviceId, bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            // Any exception thrown here ends in the catch below, including ReadJwtToken rejecting
            // an empty or malformed token.
            try
            {
                string authToken = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();
                // The prefix check is case-sensitive. "bearer abc" leaves authToken empty, so the
                // token read below throws.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    // The token is what follows the seven-character prefix, with surrounding
                    // spaces trimmed. For example, "Bearer  abc " gives "abc".
                    authToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(authToken);
                // subClaim is null when the token has no sub claim, and it is passed unchanged to
                // both lookups.
                var subClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(subClaim);
                var controlIds = UserCustomRoleIdsGetService.GetActionIds(subClaim);
                // A null role ends the request with "Not Authorized".
                if (role != null)
                {
                    if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                    {
                        // Permission is checked per role. The other role needs action id 75.
                        if (role == "SuperAdmin" || controlIds.Contains(75))
                        {
                            // A null device id lists parameters across all devices; a value
                            // restricts the list to that device.
                            if (AnalyticalReportDeviceId == null)
                            {
                                // Uoms is not included because the Select below is translated into
                                // the query itself. Its (long?) cast lets a row with no unit yield
                                // a null id.
                                var query = context.AnalyticalReportDeviceParameters.Include(x => x.DeviceParameters).AsQueryable();
                                // Both filters test the same Name column. When both are given, a
                                // row must contain both substrings.
                                if (!string.IsNullOrEmpty(globalSearch))
                                    query = query.Where(p => p.DeviceParameters.Name.Contains(globalSearch));
                                if (!string.IsNullOrEmpty(name))
                                    query = query.Where(p => p.DeviceParameters.Name.Contains(name));

                                // Without sortDesc the order is ascending.
                                bool isdsc = sortDesc ?? false;
                                // sortBy is matched case-insensitively. Null or any value other
                                // than "name" sorts by Id.
                                switch (sortBy?.ToLower())
                                {
                                    case "name":
                                        query = isdsc ? query.OrderByDescending(p => p.DeviceParameters.Name) : query.OrderBy(p => p.DeviceParameters.Name);
                                        break;
                                    default:
                                        query = isdsc ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                        break;
                                }

                                // The count runs before Skip/Take, so it is the filtered total,
                                // not the page size. With 25 matches, skip 20 and take 10,
                                // totalCount is 25 and models holds 5 rows.
                                var totalCount = query.Count();
                                // Without paging arguments the first 10 rows are returned.
                                query = query.Skip(skip ?? 0).Take(take ?? 10);
                                var res = query.Select(x => new
                                {
                                    x.Id,
                                    x.AnalyticalReportDeviceId,
                                    DeviceParameterId = x.DeviceParameters.Id,
                                    DeviceParameterName = x.DeviceParameters.Name,
                                    DeviceParameterUomId = (long?)x.Uoms.Id,
                                    DeviceParameterUomName = x.Uoms.Name,
                                    DeviceParameterUomSymbol = x.Uoms.Symbol,
                                }).ToList();

                                // An empty page, whether there are no matches or skip is past the
                                // total, is reported as success "0" with an OK status.
                                if (res.Any())
                                {
                                    var response = new { success = "1", totalCount = totalCount, models = res };
                                    // The object is serialized here, so the body is the JSON text
                                    // as a string.
                                    var responseJson = JsonConvert.SerializeObject(response);
                                    return Ok(responseJson);
                                }
                                else
                                {
                                    var response = new { success = "0", message = "No Data Found" };
                                    var responseJson = JsonConvert.SerializeObject(response);
                                    return Ok(responseJson);
                                }
                            }
                            else
                            {
                                // Uoms is included here because the projection below runs in
                                // memory after ToList.
                                var query = context.AnalyticalReportDeviceParameters.Include(x => x.DeviceParameters).Include(x => x.Uoms).Where(x => x.AnalyticalReportDeviceId == AnalyticalReportDeviceId).AsQueryable();
                                if (!string.IsNullOrEmpty(globalSearch))
                                    query = query.Where(p => p.DeviceParameters.Name.Contains(globalSearch));
                                if (!string.IsNullOrEmpty(name))
                                    query = query.Where(p => p.DeviceParameters.Name.Contains(name));

                                bool isdsc = sortDesc ?? false;
                                switch (sortBy?.ToLower())
                                {
                                    case "name":
                                        query = isdsc ? query.OrderByDescending(p => p.DeviceParameters.Name) : query.OrderBy(p => p.DeviceParameters.Name);
                                        break;
                                    default:
                                        query = isdsc ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                        break;
                                }

                                var totalCount = query.Count();
                                query = query.Skip(skip ?? 0).Take(take ?? 10);
                                // Only the requested page is materialized, after the count.
                                var response1 = query.ToList();
                                // Because this projection runs in memory, a row with no unit needs
                                // the null-conditional operators to avoid a
                                // NullReferenceException.
                                var res = response1.Select(x => new
                                {
                                    x.Id,
                                    x.AnalyticalReportDeviceId,
                                    x.DeviceParameterId,
                                    DeviceParameterName = x.DeviceParameters.Name,
                                    DeviceParameterUomId = x.Uoms?.Id,
                                    DeviceParameterUomName = x.Uoms?.Name,
                                    DeviceParameterUomSymbol = x.Uoms?.Symbol,
                                }).ToList();
                                // An empty page gets the same OK "No Data Found" reply as the
                                // first branch.
                                if (res.Any())
                                {
                                    var response = new { success = "1", totalCount = totalCount, models = res };
                                    var responseJson = JsonConvert.SerializeObject(response);
                                    return Ok(responseJson);
                                }
                                else
                                {
                                    var response = new { success = "0", message = "No Data Found" };
                                    var responseJson = JsonConvert.SerializeObject(response);
                                    return Ok(responseJson);
                                }
                            }
                        }
                        else
                        {
                            // The caller has the allowed role but lacks action id 75.
                            var response = new { success = "0", message = "You Don't Have Permission" };
                            var responseJson = JsonConvert.SerializeObject(response);
                            return BadRequest(responseJson);
                        }
                    }
                    else
                    {
                        // The role is neither of the two allowed roles.
                        var response = new { success = "0", message = "You Don't Have The Right To Access" };
                        var responseJson = JsonConvert.SerializeObject(response);
                        return BadRequest(responseJson);
                    }
                }
                else
                {
                    var response = new { success = "0", message = "Not Authorized" };
                    var responseJson = JsonConvert.SerializeObject(response);
                    return BadRequest(responseJson);
                }
            }
            catch (Exception)
            {
                // The exception's details are not included, so every failure gives the same
                // generic message.
                var response = new { success = "0", message = "Something Went Wrong" };
                var responseJson = JsonConvert.SerializeObject(response);
                return BadRequest(responseJson);
            }
        }
    }
}
