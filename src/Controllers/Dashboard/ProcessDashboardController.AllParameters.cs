/*
 * Serves three paged lists of device parameters for the process dashboard. Each one reads
 * context.DeviceParameters with its related parameter, unit, device and device group loaded. The
 * three actions differ only in which TopicTypeId values they accept, and all keep rows whose
 * parameter type id is 2, so a row with TopicTypeId 3 appears in every list. Each narrows by an
 * optional search term, counts the matches and cuts one page with skip and take. It then writes a
 * Newtonsoft-serialized JSON string with a success flag of "1" or "0".
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models;
using PharmaCommon.Models.Setting;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using MongoDB.Driver;
using FluentValidation;

namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {
        /// <summary>
        /// Lists rows whose TopicTypeId is 2 or 3; skip defaults to 0 and take to 10 when they are
        /// absent.
        /// </summary>
        [HttpGet("GetAllDeviceParameters")]
        public async Task<IActionResult> GetAllDeviceParameters(string? globalSearch, int? page, int? perPage, int? skip, int? take)
        {
            try
            {
                // The Include calls load the navigation properties that the text field reads after
                // ToList; without them those names would be null and the label would show blanks
                // and "None".
                var query = context.DeviceParameters
                               .Include(x => x.Parameters)
                               .Include(x => x.Uoms)
                               .Include(x => x.Devices).ThenInclude(x => x.Groups)
                               .Where(x => (x.TopicTypeId == 2 || x.TopicTypeId == 3) && x.Parameters.ParameterTypes.Id == 2)
                               .AsQueryable();
                // A null or empty term skips filtering. Otherwise a row matches when the term is
                // contained in its own name or in the name of its parameter, unit, device group or
                // device.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                                            || p.Parameters.Name.Contains(globalSearch)
                                            || p.Uoms.Name.Contains(globalSearch)
                                            || p.Devices.Groups.Name.Contains(globalSearch)
                                            || p.Devices.Name.Contains(globalSearch));
                }

                // Counting before Skip and Take makes totalRecords the full filtered total, not
                // the page size: with 25 matches, skip 20 and take 10 return 5 records and a
                // totalRecords of 25.
                var totalCount = query.Count();
                // Paging is applied in the query before ToList, so only one page of rows is
                // loaded.
                query = query.Skip(skip ?? 0).Take(take ?? 10);  

                var records = query.ToList();
                // An empty page answers BadRequest even when matches exist. With 25 matches and
                // skip 30, nothing is returned but "No Data Found", and no totalRecords is sent.
                if(records.Any() )
                {
                    // Each record's label joins the group, device, row and parameter names with "
                    // - ". Only a missing group becomes "None", so a row with no group on device
                    // Pump reads "None - Pump - Temp - Temperature", while other missing names
                    // leave an empty segment.
                    var data = new
                    {
                        success = "1",
                        totalRecords = totalCount,
                        records = records.Select(x => new
                        {
                            id = x.Id,
                            text = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                            uomsId = x.Uoms?.Id,
                            uomsText = x.Uoms?.Name,
                            symbolText = x.Uoms?.Symbol
                        }).ToList()
                    };
                    // The object is serialized to a string here, so the action returns that string
                    // as the body rather than handing the anonymous object to the framework.
                    var jsonData = JsonConvert.SerializeObject(data);
                    return Ok(jsonData);
                }
                else
                { 
                var data = new
                {
                    success = "0",
                    message = "No Data Found"
                };
                var jsonData = JsonConvert.SerializeObject(data);
                return BadRequest(jsonData);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the count, the query or the mapping ends here and yields a
                // BadRequest whose body carries only success "0" and a fixed message.
                var data = new
                {
                    success = "0",
                    message = "Something Went Wrong"
                };
                var EjsonData = JsonConvert.SerializeObject(data);
                return BadRequest(EjsonData);
            }

        }
        /// <summary>
        /// Same flow as the device list, but it accepts TopicTypeId 1 or 3, so rows with
        /// TopicTypeId 3 are shared between the two lists.
        /// </summary>
        [HttpGet("GetAllBatchParameters")]
        public async Task<IActionResult> GetAllBatchParameters(string? globalSearch, int? page, int? perPage, int? skip, int? take)
        {
            try
            {
                // This filter is the only part that differs from the device list. Search, paging,
                // label format and response bodies are the same in all three actions, so a change
                // to one response shape has to be repeated in the other two.
                var query = context.DeviceParameters
                               .Include(x => x.Parameters)
                               .Include(x => x.Uoms)
                               .Include(x => x.Devices).ThenInclude(x => x.Groups)
                               .Where(x => (x.TopicTypeId == 1 || x.TopicTypeId == 3) && x.Parameters.ParameterTypes.Id == 2)
                               .AsQueryable();
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                                            || p.Parameters.Name.Contains(globalSearch)
                                            || p.Uoms.Name.Contains(globalSearch)
                                            || p.Devices.Groups.Name.Contains(globalSearch)
                                            || p.Devices.Name.Contains(globalSearch));
                }

                // As in the device list, the count runs as its own query on the filtered set
                // before paging.
                var totalCount = query.Count();
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var records = query.ToList();
                // An empty page, including one past the last match, returns the "No Data Found"
                // BadRequest.
                if (records.Any())
                {
                    var data = new
                    {
                        success = "1",
                        totalRecords = totalCount,
                        records = records.Select(x => new
                        {
                            id = x.Id,
                            text = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                            uomsId = x.Uoms?.Id,
                            uomsText = x.Uoms?.Name,
                            symbolText = x.Uoms?.Symbol
                        }).ToList()
                    };
                    var jsonData = JsonConvert.SerializeObject(data);
                    return Ok(jsonData);
                }
                else
                {
                    var data = new
                    {
                        success = "0",
                        message = "No Data Found"
                    };
                    var jsonData = JsonConvert.SerializeObject(data);
                    return BadRequest(jsonData);
                }
            }
            catch (Exception ex)
            {
                // Any failure returns the same generic BadRequest body as the other two actions.
                var data = new
                {
                    success = "0",
                    message = "Something Went Wrong"
                };
                var EjsonData = JsonConvert.SerializeObject(data);
                return BadRequest(EjsonData);
            }

        }
        /// <summary>
        /// Result view listing with the same response shape. It keeps rows where TopicTypeId is 3
        /// and the parameter type id is 2.
        /// </summary>
        [HttpGet("GetAllResultParameters")]
        public async Task<IActionResult> GetAllResultParameters(string? globalSearch, int? page, int? perPage, int? skip, int? take)
        {
            try
            {
                // Only TopicTypeId 3 passes here, so every row this list can return can also
                // appear in both the device and the batch lists.
                var query = context.DeviceParameters
                               .Include(x => x.Parameters)
                               .Include(x => x.Uoms)
                               .Include(x => x.Devices).ThenInclude(x => x.Groups)
                               .Where(x => x.TopicTypeId == 3 && x.Parameters.ParameterTypes.Id == 2)
                               .AsQueryable();
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                                            || p.Parameters.Name.Contains(globalSearch)
                                            || p.Uoms.Name.Contains(globalSearch)
                                            || p.Devices.Groups.Name.Contains(globalSearch)
                                            || p.Devices.Name.Contains(globalSearch));
                }

                // The total is taken before paging, so totalRecords counts all rows that match the
                // search.
                var totalCount = query.Count();
                query = query.Skip(skip ?? 0).Take(take ?? 10); 

                var records = query.ToList();
                // An empty page answers BadRequest with "No Data Found", even when skip only
                // overshoots the matches.
                if (records.Any())
                {
                    var data = new
                    {
                        success = "1",
                        totalRecords = totalCount,
                        records = records.Select(x => new
                        {
                            id = x.Id,
                            text = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.Parameters?.Name}",
                            uomsId = x.Uoms?.Id,
                            uomsText = x.Uoms?.Name,
                            symbolText = x.Uoms?.Symbol
                        }).ToList()
                    };
                    var jsonData = JsonConvert.SerializeObject(data);
                    return Ok(jsonData);
                }
                else
                {
                    var data = new
                    {
                        success = "0",
                        message = "No Data Found"
                    };
                    var jsonData = JsonConvert.SerializeObject(data);
                    return BadRequest(jsonData);
                }
            }
            catch (Exception ex)
            {
                // Exceptions end in the same fixed "Something Went Wrong" BadRequest as the other
                // actions.
                var data = new
                {
                    success = "0",
                    message = "Something Went Wrong"
                };
                var EjsonData = JsonConvert.SerializeObject(data);
                return BadRequest(EjsonData);
            }
        }
    }
}
