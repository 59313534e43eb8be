/*
 * Returns a paged, filtered and sorted list of device custom parameters attached to report
 * devices, serialized as a JSON string. The caller's user id comes from the subject claim of the
 * bearer token. A role and a list of action ids are then looked up for that user, and together
 * they decide whether the query runs. Two branches build the same query: one over all rows, one
 * limited to the given ReportDeviceId. Every response carries an Item1 status of "1" or "0", with
 * either a message or a count and the row list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController: ControllerBase {

        [Authorize(Policy = "ApiUser")]
        [HttpGet("ReportStructureQuery")]
        public async Task<IActionResult> ReportStructureQueryAsync(string? globalSearch, string? name, long? ReportDeviceId, bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            try
            {
                // If the header is missing or lacks the "Bearer " prefix, this stays empty.
                // ReadJwtToken then throws, and the catch block answers "Something Went Wrong".
                string accessToken = "";
                string? token = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
                {
                    accessToken = token.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var token2 = handler.ReadJwtToken(accessToken);
                // userId is null when the token has no sub claim, and it is passed on to the role
                // lookups unchanged.
                var userId = token2.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;


                string role = UserCustomRoleIdsGetService.GetRole(userId);

                List<long> userActionIds = UserCustomRoleIdsGetService.GetActionIds(userId);

                // The role lookup and the action-id lookup both run before this null check.
                if (role == null)
                {
                    
                    return BadRequest(JsonConvert.SerializeObject(new {Item1 = "0", Item2 = "Not Authorized" }));
                }

                // Only these two role names get past here; every other role gets the "Right To
                // Access" refusal below.
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                   
                    // SuperAdmin skips the action check, while the other allowed role must hold
                    // action id 69.
                    if (role == "SuperAdmin" || userActionIds.Contains(69))
                    {
                        if (ReportDeviceId == null)
                        {
                            // This branch is taken when ReportDeviceId is absent, so it covers
                            // parameter links across every report device.
                            var records = context.ReportDeviceCustomParameters.Include(x => x.DeviceCustomParameters).ThenInclude(x => x.Uoms).AsQueryable();
                         
                            if (!String.IsNullOrEmpty(globalSearch))
                            {

                                // globalSearch and name both match substrings of the same Name
                                // column, so supplying both means a row must contain both.
                                records = records.Where(p => p.DeviceCustomParameters.Name.Contains(globalSearch));

                            }


                            if (!String.IsNullOrEmpty(name))
                            {

                                records = records.Where(p => p.DeviceCustomParameters.Name.Contains(name));

                            }
                         




                            // sortBy is compared case-insensitively, so "Name" also sorts by name.
                            // Any other value, including null, sorts by Id, and a null sortDesc
                            // means ascending.
                            if (sortBy?.ToLower() == "name")
                            {

                                records = sortDesc.GetValueOrDefault() ? records.OrderByDescending(p => p.DeviceCustomParameters.Name) : records.OrderBy(p => p.DeviceCustomParameters.Name);
                            }
                            else
                            {
                                records = sortDesc.GetValueOrDefault() ? records.OrderByDescending(p => p.Id) : records.OrderBy(p => p.Id);
                            }

                          
                            // The count is taken after filtering but before paging, so Item2 is
                            // the total number of matching rows, not the page size.
                            var filterCount = records.Count();

                        
                            // skip defaults to 0 and take to 10; for example, skip=20 with no take
                            // returns matching rows 21 to 30.
                            records = records.Skip(skip.GetValueOrDefault()).Take(take.GetValueOrDefault(10));

                            // ReportDeviceId is always null in this projection, because this
                            // branch only runs when it was not supplied.
                            var list = records.Select(x => new { Id = x.Id, ReportDeviceId = ReportDeviceId, DeviceCustomParameterId = x.DeviceCustomParameters.Id, DeviceCustomParameterName = x.DeviceCustomParameters.Name, DeviceCustomParameterUomId = x.DeviceCustomParameters.Uoms.Id, DeviceCustomParameterUomName = x.DeviceCustomParameters.Uoms.Name }).ToList();

                            // An empty page, such as a skip beyond the last row, reports "No Data
                            // Found" even when filterCount is above zero.
                            if (list.Any())
                            {
                                var jsonResult = new { Item1 = "1", Item2 = filterCount, Item3 = list };
                                return Ok(JsonConvert.SerializeObject(jsonResult));
                            }
                            else
                            {
                                var jsonResult = new { Item1 = "0", Item2 = "No Data Found" };
                                return Ok(JsonConvert.SerializeObject(jsonResult));
                            }
                        }
                        else 
                        {
                            // These rows are restricted to the requested report device. This
                            // branch's projection names its keys DeviceCustomParametersId and
                            // DeviceCustomParametersName, so its JSON differs from the other
                            // branch.
                            var records =( context.ReportDeviceCustomParameters.Include(x => x.DeviceCustomParameters)).Where(x=>x.ReportDeviceId ==  ReportDeviceId).AsQueryable();

                            if (!String.IsNullOrEmpty(globalSearch))
                            {

                                records = records.Where(p => p.DeviceCustomParameters.Name.Contains(globalSearch));

                            }


                            if (!String.IsNullOrEmpty(name))
                            {

                                records = records.Where(p => p.DeviceCustomParameters.Name.Contains(name));

                            }


                            if (sortBy?.ToLower() == "name")
                            {

                                records = sortDesc.GetValueOrDefault() ? records.OrderByDescending(p => p.DeviceCustomParameters.Name) : records.OrderBy(p => p.DeviceCustomParameters.Name);
                            }
                            else
                            {
                                records = sortDesc.GetValueOrDefault() ? records.OrderByDescending(p => p.Id) : records.OrderBy(p => p.Id);
                            }

                            // As in the other branch, this counts filtered rows before Skip and
                            // Take are applied.
                            var filterCount = records.Count();


                            records = records.Skip(skip.GetValueOrDefault()).Take(take.GetValueOrDefault(10));

                            var list = records.Select(x => new { Id = x.Id, ReportDeviceId = ReportDeviceId, DeviceCustomParametersId = x.DeviceCustomParameters.Id, DeviceCustomParametersName = x.DeviceCustomParameters.Name, DeviceCustomParameterUomId = x.DeviceCustomParameters.Uoms.Id, DeviceCustomParameterUomName = x.DeviceCustomParameters.Uoms.Name }).ToList();

                            if (list.Any())
                            {
                                var jsonResult = new { Item1 = "1", Item2 = filterCount, Item3 = list };
                                return Ok(JsonConvert.SerializeObject(jsonResult));
                            }
                            else
                            {
                                var jsonResult = new { Item1 = "0", Item2 = "No Data Found"};
                                return Ok(JsonConvert.SerializeObject(jsonResult));

                            }
                        }
                    }
                    else
                    {
                        // Reached only by the non-SuperAdmin role when its action ids lack 69.
                        var jsonResult = new { Item1 = "0", Item2 = "You Don't Have Permission" };
                        return BadRequest(JsonConvert.SerializeObject(jsonResult));
                    }
                }
                else
                {
                    var jsonResult = new { Item1 = "0", Item2 = "You Don't Have The Right To Access" };
                    return BadRequest(JsonConvert.SerializeObject(jsonResult));

                }

            }
            catch (Exception)
            {
                // Any failure, including an unreadable token or a database error, is answered with
                // the same generic BadRequest message.
                var jsonResult = new { Item1 = "0", Item2 = "Something Went Wrong" };
                return BadRequest(JsonConvert.SerializeObject(jsonResult));
            }
        }
    }
}
