/*
 * Three GET endpoints return paged lists as JSON strings built with Newtonsoft, with Status "1"
 * for data and "0" for every other outcome. The process dashboard list first looks up the caller's
 * role and action ids through UserCustomRoleIdsGetService, then filters, sorts and pages names.
 * The two device parameter lists do no role lookup and share one shape: they differ only in which
 * TopicTypeId values they accept. Each endpoint counts matches before Skip/Take, so TotalItems
 * covers the whole filtered set while Result holds one page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models.Dashboard.ProcessDashboard;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;

namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {
        /// <summary>
        /// Returns Id and Name of process dashboards, gated by role and action id; every refusal
        /// and every error comes back as BadRequest with Status "0".
        /// </summary>
        [Authorize]
        [HttpGet("GetProcessDashboardDataGrid")]
        public async Task<IActionResult> GetProcessDashboardDataGrid(string globalSearch, string name, bool? sortDesc, string sortBy, int? skip, int? take)
        {
            try
            {

                // The user id comes from the JWT "sub" claim, falling back to NameIdentifier; if
                // neither claim exists, null is passed to the role service as is.
                var userId = User.FindFirst(JwtRegisteredClaimNames.Sub)?.Value
                    ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                var getUserRole = UserCustomRoleIdsGetService.GetRole(userId);
                // Action ids are fetched before the role check, though only the permitted-role
                // branch reads them.
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (getUserRole == null)
                {
                    var res = new
                    {
                        Status = "0",
                        Result = "Not Authorized"
                    };

                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                    return BadRequest(json);
                }
                else if (getUserRole == "SuperAdmin" || getUserRole == "Monitoring System" || getUserRole =="Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without action ids; the other two allowed roles need
                    // action id 4 or 76. For example, "Monitoring System" with ids [76] passes,
                    // while ids [5] gets "You Don't Have Permission".
                    if (getUserRole == "SuperAdmin" || actionIds.Contains(4) || actionIds.Contains(76))
                    {
                        var query = context.ProcessDashboards.AsQueryable();
                        // When both globalSearch and name are given, the filters stack as AND, so
                        // "Mixing Tank 1" matches globalSearch "Mix" with name "Tank", but not
                        // with name "Pump".
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            query = query.Where(p => p.Name.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Name.Contains(name));
                        }
                        // A missing sortDesc means ascending.
                        bool desc = sortDesc ?? false;
                        // sortBy is lowercased, so "Name" and "NAME" both sort by name; null or
                        // any other value sorts by Id, which still gives Skip/Take a fixed order.
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                query = desc ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                                break;
                            default:
                                query = desc ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                break;
                        }
                        // Counted before paging, so TotalItems is the number of all filtered rows,
                        // not the page size.
                        var totalItems = query.Count();
                        // Defaults are skip 0 and take 10; skip 20 with take 10 returns the 21st
                        // to 30th rows in the chosen order.
                        query = query.Skip(skip ?? 0).Take(take ?? 10);
                        // Only Id and Name are selected, and the query runs here.
                        var datas = query
                        .Select(x => new { x.Id, x.Name })
                        .ToList();

                        // An empty page still returns 200 here, unlike the device parameter
                        // endpoints below, which return BadRequest.
                        if (datas.Any())
                        {
                            var parse = new
                            {
                                Status = "1",
                                TotalItems = totalItems,
                                Result = datas
                            };
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(parse);
                            return Ok(json);
                        }
                        else
                        {
                            // TotalItems is left out, so a skip past the last row answers "No Data
                            // Found" even when matches exist.
                            var parse = new
                            {
                                Status = "0",
                                Result = "No Data Found"
                            };
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(parse);
                            return Ok(json);
                        }
                    }
                    else
                    {
                        var res = new
                        {
                            Status = "0",
                            Result = "You Don't Have Permission"
                        };

                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                        return BadRequest(json);
                    }
                }
                else
                {
                    // Any role other than the three listed, such as a non-null unknown role, is
                    // refused here.
                    var res = new
                    {
                        Status = "0",
                        Result = "You Don't Have The Right To Access"
                    };

                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                    return BadRequest(json);
                }


            }
            catch (Exception ex)
            {
                // Any exception from the role service or the query ends here, and its details do
                // not reach the response.
                var res = new
                {
                    Status = "0",
                    Result = "Something Went Wrong"
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Lists device parameters whose TopicTypeId is 2 or 3 and whose parameter type id is 1,
        /// each with a joined label and its unit fields.
        /// </summary>
        [HttpGet("GetDeviceParameterDashBoard")]
        public async Task<IActionResult> GetDeviceParameterDashBoard(string globalSearch, int? skip, int? take)
        {
            try
            {
                // The Include chain loads parameter, unit, device and the device's group, so the
                // label built after ToList can read them.
                var query = context.DeviceParameters.Include(x => x.Parameters).Include(x => x.Uoms).Include(x => x.Devices).ThenInclude(x => x.Groups).AsQueryable();
                query = query.Where(x => (x.TopicTypeId == 2 || x.TopicTypeId == 3) && x.Parameters.ParameterTypes.Id == 1).AsQueryable();
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // The term is ORed across the device parameter, parameter, unit, group and
                    // device names, so a hit on any one keeps the row.
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Parameters.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch)
                    || p.Devices.Groups.Name.Contains(globalSearch)
                    || p.Devices.Name.Contains(globalSearch));
                }
                var totalItems = query.Count();
                query = query.Skip(skip ?? 0).Take(take ?? 10);
                // ToList runs the paged query first, so the label and the ?. operators are
                // evaluated in memory. With group "Line A", device "Mixer", name "Temp" and
                // parameter "Temperature", the label is "Line A - Mixer - Temp - Temperature"; a
                // missing group gives "None - Mixer - Temp - Temperature", and other missing parts
                // leave empty segments.
                var datas = query.ToList().Select(x => new { Id = x.Id, Name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}", UomId = x.Uoms?.Id, Uom = x.Uoms?.Name, UomSymbol = x.Uoms?.Symbol }).ToList();


                // An empty page, including a skip beyond the last row, returns BadRequest with "No
                // Data Found" and no TotalItems.
                if (datas.Any())
                {
                    var parse = new
                    {
                        Status = "1",
                        TotalItems = totalItems,
                        Result = datas
                    };
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(parse);
                    return Ok(json);
                }
                else
                {
                    var parse = new
                    {
                        Status = "0",
                        Result = "No Data Found"
                    };
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(parse);
                    return BadRequest(json);
                }

            }
            catch (Exception ex)
            {
                var res = new
                {
                    Status = "0",
                    Result = "Something Went Wrong"
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Same query, label and responses as GetDeviceParameterDashBoard, but it accepts
        /// TopicTypeId 1 or 3, so rows with TopicTypeId 3 appear in both lists.
        /// </summary>
        [HttpGet("GetDeviceParameterForDropDown")]
        public async Task<IActionResult> GetDeviceParameterForDropDown(string globalSearch, int? skip, int? take)
        {
            try
            {
                var query = context.DeviceParameters.Include(x => x.Parameters).Include(x => x.Uoms).Include(x => x.Devices).ThenInclude(x => x.Groups).AsQueryable();
                // Besides the topic types, the parameter type id must be 1, just as in the
                // dashboard list.
                query = query.Where(x => (x.TopicTypeId == 1 || x.TopicTypeId == 3) && x.Parameters.ParameterTypes.Id == 1).AsQueryable();
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Parameters.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch)
                    || p.Devices.Groups.Name.Contains(globalSearch)
                    || p.Devices.Name.Contains(globalSearch));
                }
                var totalItems = query.Count();
                query = query.Skip(skip ?? 0).Take(take ?? 10);
                // Materialized before projecting, as above, so null navigations produce "None" or
                // empty label segments instead of query errors.
                var datas = query.ToList().Select(x => new { Id = x.Id, Name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}", UomId = x.Uoms?.Id, Uom = x.Uoms?.Name, UomSymbol = x.Uoms?.Symbol }).ToList();


                if (datas.Any())
                {
                    var parse = new
                    {
                        Status = "1",
                        TotalItems = totalItems,
                        Result = datas
                    };
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(parse);
                    return Ok(json);
                }
                else
                {
                    var parse = new
                    {
                        Status = "0",
                        Result = "No Data Found"
                    };
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(parse);
                    // A search with no hits is reported as BadRequest, not as an empty 200 list.
                    return BadRequest(json);
                }

            }
            catch (Exception ex)
            {
                var res = new
                {
                    Status = "0",
                    Result = "Something Went Wrong"
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                return BadRequest(json);
            }
        }
    }
}
