/*
 * Serves two read endpoints for process dashboards: a filtered, sorted and paged list of id and
 * name pairs, and a permission check for the calling user. Every response is an anonymous object
 * serialized with Newtonsoft into a JSON string. Its Message field is "1" on success and "0"
 * otherwise. Any exception is caught and returned as a 400 with a generic message. The list reads
 * the context's ProcessDashboards set, and the check reads the user id from claims and asks
 * UserCustomRoleIdsGetService for the role and action ids.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {
        [HttpGet("Get")]
        public async Task<IActionResult> Get(
            [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] bool? sortDesc,
            [FromQuery] string? sortBy, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {
                // Filters and ordering are built up on the queryable before any rows are
                // materialized.
                var query = context.ProcessDashboards.AsQueryable();

                // Both text filters are substring matches on Name, so when both are given a row
                // must match each.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch));
                }

                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(p => p.Name.Contains(name));
                }


                // sortBy is matched case-insensitively, and only "name" is recognized; anything
                // else, including null, orders by Id, and a null sortDesc counts as ascending.
                switch (sortBy?.ToLower())
                {
                    case "name":
                        query = sortDesc == true ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                        break;
                    default:
                        query = sortDesc == true ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                        break;
                }

                // Count is taken after filtering but before paging, so it is the total number of
                // matches: with 35 matches, skip 20 and take 10, Count is 35 and Data holds the
                // 21st to 30th rows.
                int count = query.Count();
                query = query.Skip(skip ?? 0).Take(take ?? 10);
                var process = query.Select(x => new { x.Id, x.Name }).ToList();
                // An empty page reports "No Data Found" even when matches exist, for example skip
                // 40 with 35 matches.
                if (process.Any())
                {
                    var data = new { Message = "1", Count = count, Data = process };
                    var result = JsonConvert.SerializeObject(data);
                    return Ok(result);
                }
                else
                {
                    var data = new { Message = "0", Info = "No Data Found" };
                    var result = JsonConvert.SerializeObject(data);
                    return Ok(result);
                }
            }
            catch (Exception)
            {
                var data = new { Message = "0", Info = "Something Went Wrong" };
                var result = JsonConvert.SerializeObject(data);
                return BadRequest(result);
            }
        }

        [HttpGet("GetProcessDetail")]
        public async Task<IActionResult> GetProcessDetail(long processDashboardId)
        {
            try
            {
                // Take the user id from the authenticated principal
                ClaimsPrincipal principal = HttpContext.User;

                // Prefers the JWT sub claim and falls back to the name-identifier claim, so userId
                // can still be null here.
                string? userId = principal.FindFirst(JwtRegisteredClaimNames.Sub)?.Value
                    ?? principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

                var role = UserCustomRoleIdsGetService.GetRole(userId);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                // A caller with no role is rejected before any role name is compared.
                if(role == null)
                {
                    var data1 = new { Message = "0", Info = "Not Authorized" };
                    var result = JsonConvert.SerializeObject(data1);
                    return BadRequest(result);
                }
                // Only these three roles can pass, and any other role gets a 400 saying it has no
                // right to access.
                if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes outright, while the other two roles also need 78 among
                    // their action ids.
                    if (role == "SuperAdmin" || actionIds.Contains(78))
                    {
                        // Success carries only a permission message, not process data.
                        var data3 = new { Message = "1", Info = "You Have Permission" };
                        var Result = JsonConvert.SerializeObject(data3);
                        return Ok(Result);
                    }
                    var data2 = new { Message = "0", Info = "You Don't Have Permission" };
                    var result1 = JsonConvert.SerializeObject(data2);
                    return BadRequest(result1);
                }
                var data4 = new { Message = "0", Info = "You Don't Have The Right To Access" };
                var result4 = JsonConvert.SerializeObject(data4);
                return BadRequest(result4);
            }
            catch (Exception)
            {
                var data = new { Message = "0", Info = "Something Went Wrong" };
                var result = JsonConvert.SerializeObject(data);
                return BadRequest(result);
            }

        }
    }
}
