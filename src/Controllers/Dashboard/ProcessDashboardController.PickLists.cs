/*
 * Two GET endpoints return paged pick lists of device parameters, each wrapped in a JSON envelope
 * with a Status field. Each builds a query over the controller's shared context, loading the
 * related parameter, unit, device and device group. It applies an optional text search, counts
 * every match, then pages the results and flattens each row into an id, a combined label and unit
 * fields. The two endpoints differ only in which parameter type ids they accept. An empty page and
 * any exception both return BadRequest with Status "0".
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using PharmaCommon.Models.Setting;
using PharmaMqtt;

namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {
        /// <summary>
        /// Accepts topic type id 2 or 3 and parameter type id 2 or 3. Skip and take default to 0
        /// and 10, so a request with neither returns the first ten matches.
        /// </summary>
        [HttpGet("parameterList/{globalSearch}")]
        public async Task<IActionResult> ParameterList(string? globalSearch, int? skip, int? take)
        {
            try
            {
                // The Include chain loads the related entities, so the label built after ToList
                // can read group, device, parameter and unit names.
                var query = this.context.DeviceParameters
                    .Include(x => x.Parameters)
                    .Include(x => x.Uoms)
                    .Include(x => x.Devices)
                    .ThenInclude(x => x.Groups)
                    .Where(x => (x.TopicTypeId == 2 || x.TopicTypeId == 3) && (x.Parameters.ParameterTypes.Id == 2 || x.Parameters.ParameterTypes.Id == 3)).AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // A row matches if the search text appears in any of five names: its own, its
                    // parameter's, its unit's, its device group's or its device's.
                    query = query.Where(p => p.Name.Contains(globalSearch) || p.Parameters.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch) || p.Devices.Groups.Name.Contains(globalSearch) || p.Devices.Name.Contains(globalSearch));
                }

                // Counting before Skip and Take makes TotalData cover every match. For example, 25
                // matches with skip 20 gives TotalData 25 and five rows.
                var totalData = query.Count();

                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var data = query.ToList();

                var details = data.Select(x => {
                    long id = x.Id;
                    return new
                    {
                        Id = id,
                        Name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                        Uom = x.Uoms?.Id,
                        UomName = x.Uoms?.Name,
                        UomSymbol = x.Uoms?.Symbol
                    };
                }).ToList();

                // No matches, or a skip past the last match, leaves the page empty and leads to
                // the "No Data Found" response.
                if (data.Any())
                {
                    var mappedChart = new { Status = "1", TotalData = totalData, Data = details };

                    // The envelope is serialised to a string before it is passed to Ok.
                    var response = JsonConvert.SerializeObject(mappedChart);

                    return Ok(response);
                }

                var errorResponse = new { Status = "0", Message = "No Data Found" };

                var error = JsonConvert.SerializeObject(errorResponse);

                return BadRequest(error);
            }
            catch (Exception ex)
            {
                // The exception is not reported; callers get only Status "0" and a fixed message.
                var response = new { Status = "0", Message = "Something Went Wrong" };

                var mapped = JsonConvert.SerializeObject(response);

                return BadRequest(mapped);
            }
        }

        /// <summary>
        /// Mirrors ParameterList but accepts only parameter type id 3, so its results are a subset
        /// of ParameterList's for the same search.
        /// </summary>
        [HttpGet("digitalInputList/{globalSearch}")]
        public async Task<IActionResult> DigitalInputList(string? globalSearch, int? skip, int? take)
        {
            try
            {
                var query = this.context.DeviceParameters
                    .Include(x => x.Parameters)
                    .Include(x => x.Uoms)
                    .Include(x => x.Devices)
                    .ThenInclude(x => x.Groups)
                    .Where(x => (x.TopicTypeId == 2 || x.TopicTypeId == 3) && x.Parameters.ParameterTypes.Id == 3).AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch) || p.Parameters.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch) || p.Devices.Groups.Name.Contains(globalSearch) || p.Devices.Name.Contains(globalSearch));
                }

                var totalData = query.Count();

                // The same defaults apply as above: without skip and take, the first ten matching
                // rows are returned.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var data = query.ToList();

                var details = data.Select(x => {
                    long id = x.Id;
                    return new
                    {
                        Id = id,
                        Name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                        Uom = x.Uoms?.Id,
                        UomName = x.Uoms?.Name,
                        UomSymbol = x.Uoms?.Symbol
                    };
                }).ToList();

                if (data.Any())
                {
                    var mappedChart = new { Status = "1", TotalData = totalData, Data = details };

                    var response = JsonConvert.SerializeObject(mappedChart);

                    return Ok(response);
                }

                var errorResponse = new { Status = "0", Message = "No Data Found" };

                var error = JsonConvert.SerializeObject(errorResponse);

                return BadRequest(error);
            }
            catch (Exception ex)
            {
                var response = new { Status = "0", Message = "Something Went Wrong" };

                var mapped = JsonConvert.SerializeObject(response);

                return BadRequest(mapped);
            }
        }
    }
}
