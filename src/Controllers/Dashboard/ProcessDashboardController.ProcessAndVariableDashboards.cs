/*
 * Builds two paged, searchable listings of device parameters for a dashboard and returns them as
 * JSON strings. Both methods query context.DeviceParameters with the related parameter, unit,
 * device and device group loaded, and keep only Live or Record topics. They then apply an optional
 * search term, count the matches, fetch one page and flatten each row into a display name plus
 * unit details. ProcessDashboard keeps only Process-type parameters, while VariableDashboard keeps
 * both Variable and Process types. A non-empty page returns 200 with success "1"; an empty page or
 * an exception in the query returns 400 with success "0".
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi.Controllers.Setting;
using PharmaCommon.Models.Setting;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace PharmaApi.Controllers.Dashboard
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class ProcessDashboardController : ControllerBase
    {
        private async Task<IActionResult> ProcessDashboard(string globalSearch, int? skip = null, int? take = null)
        {
            try
            {
                try
                {
                    // Because && binds tighter than ||, the filter reads (Live and Process) or
                    // (Record and Process), so only Process parameters on either topic type
                    // remain.
                    IQueryable<DeviceParameter> DeviceParameterTopics = context.DeviceParameters.Include(x => x.Parameters).Include(x => x.Uoms).Include(x => x.Devices)
                       .ThenInclude(x => x.Groups).Where(x => x.TopicTypeId == (long)eTopicType.Live && x.Parameters.ParameterTypes.Id == (long)eParameterType.Process || x.TopicTypeId == (long)eTopicType.Record && x.Parameters.ParameterTypes.Id == (long)eParameterType.Process).AsQueryable();
                    if (!string.IsNullOrEmpty(globalSearch))
                    {
                        // The term is matched as a substring against five fields: the topic name,
                        // parameter name, unit name, group name and device name. A null or empty
                        // term skips this filter entirely.
                        DeviceParameterTopics = DeviceParameterTopics.Where(p => p.Name.Contains(globalSearch)
                              || p.Parameters.Name.Contains(globalSearch)
                              || p.Uoms.Name.Contains(globalSearch)
                              || p.Devices.Groups.Name.Contains(globalSearch)
                              || p.Devices.Name.Contains(globalSearch)
                              );
                    }

                    // The count is taken after the search filter but before paging, so totalCount
                    // is the size of the whole matching set, not of the returned page.
                    var totalCount = DeviceParameterTopics.Count();
                    // A missing skip defaults to 0 and a missing take defaults to 10; for example,
                    // skip 20 with no take fetches matches 21 to 30.
                    IQueryable<DeviceParameter> customerMaster = DeviceParameterTopics.Skip(skip ?? 0).Take(take ?? 10);
                    var Menus = customerMaster.ToList();
                    // This runs on the already loaded list, so the null-conditionals are evaluated
                    // in memory. A device with no group gives a name such as "None - Pump1 - Temp
                    // - Temperature".
                    var data = Menus.Select(x => new
                    {
                        Id = x.Id,
                        Name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                        UomId=x.Uoms?.Id,
                        UomName = x.Uoms?.Name,
                        UomSymbol = x.Uoms?.Symbol,
                    }).ToList();
                    // This tests the page, not totalCount, so a skip past the end returns "No Data
                    // Found" even when earlier matches exist.
                    if (Menus.Any())
                    {
                        var Response = new { success = "1", totalCount = totalCount, data = data };
                        string Data = JsonConvert.SerializeObject(Response);
                        return Ok(Data);
                    }
                    else
                    {
                        var Response = new { success = "0", message = "No Data Found" };
                        string Data = JsonConvert.SerializeObject(Response);
                        return BadRequest(Data);
                    }
                }
                catch (Exception ex)
                {
                    var Response = new { success = "0", message = "Something Went Wrong" };
                    string Data = JsonConvert.SerializeObject(Response);
                    return BadRequest(Data);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }
        private async Task<IActionResult> VariableDashboard(string globalSearch, int? skip = null, int? take = null)
        {
            try
            {
                try
                {
                    // The flow matches ProcessDashboard, but the parenthesised filter admits any
                    // Live or Record topic whose parameter type is Variable or Process.
                    IQueryable<DeviceParameter> DeviceParameterTopics = context.DeviceParameters.Include(x => x.Parameters).Include(x => x.Uoms).Include(x => x.Devices)
                       .ThenInclude(x => x.Groups).Where(x => (x.TopicTypeId == (long)eTopicType.Live || x.TopicTypeId == (long)eTopicType.Record) && (x.Parameters.ParameterTypes.Id == (long)eParameterType.Variable || x.Parameters.ParameterTypes.Id == (long)eParameterType.Process)).AsQueryable();
                    if (!string.IsNullOrEmpty(globalSearch))
                    {
                        DeviceParameterTopics = DeviceParameterTopics.Where(p => p.Name.Contains(globalSearch)
                              || p.Parameters.Name.Contains(globalSearch)
                              || p.Uoms.Name.Contains(globalSearch)
                              || p.Devices.Groups.Name.Contains(globalSearch)
                              || p.Devices.Name.Contains(globalSearch)
                              );
                    }

                    // As in ProcessDashboard, this counts the whole filtered set before Skip and
                    // Take narrow it to one page.
                    var totalCount = DeviceParameterTopics.Count();
                    IQueryable<DeviceParameter> customerMaster = DeviceParameterTopics.Skip(skip ?? 0).Take(take ?? 10);
                    var Menus = customerMaster.ToList();
                    var data = Menus.Select(x => new
                    {
                        Id = x.Id,
                        Name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                        UomId=x.Uoms?.Id,
                        UomName = x.Uoms?.Name,
                        UomSymbol = x.Uoms?.Symbol,
                    }).ToList();
                    if (Menus.Any())
                    {
                        var Response = new { success = "1", totalCount = totalCount, data = data };
                        string Data = JsonConvert.SerializeObject(Response);
                        return Ok(Data);
                    }
                    else
                    {
                        var Response = new { success = "0", message = "No Data Found" };
                        string Data = JsonConvert.SerializeObject(Response);
                        return BadRequest(Data);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown while querying or serializing becomes a generic 400
                    // body instead of propagating; the outer catch only rethrows what escapes this
                    // handler.
                    var Response = new { success = "0", message = "Something Went Wrong" };
                    string Data = JsonConvert.SerializeObject(Response);
                    return BadRequest(Data);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
