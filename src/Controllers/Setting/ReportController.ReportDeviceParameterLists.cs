/*
 * Serves two paged, filtered and sorted read endpoints over ReportDeviceParameters rows. One
 * labels each row by its device parameter's name, and the other by the name of the device reached
 * through the row's report device. Each request reads the bearer token from the Authorization
 * header and takes its "sub" claim as the user id. It then asks UserCustomRoleIdsGetService for
 * that user's role and action ids before any query runs. Only SuperAdmin, or Digital Monitoring
 * And Analytics holding action id 69, reaches the query. Every outcome, data or refusal, is
 * serialized with JsonConvert into an object whose Result is "1" for data and "0" otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaCommon.Models.Reporting;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// Lists report device parameter links with their parameter names, optionally for one
        /// report device, filtered by name, sorted and paged.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("Get")]
        public async Task<IActionResult> Get(string globalSearch, string name, long? ReportDeviceId, bool? sortDesc, string sortBy, int? skip, int? take)
        {
            try
            {
                // Despite its name, userid holds the raw token text. If the header is missing or
                // lacks the "Bearer " prefix it stays empty, ReadJwtToken throws on it, and the
                // catch answers "Something Went Wrong".
                string? userid = "";
                string token = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
                {
                    userid = token.Substring("Bearer ".Length).Trim();
                }

                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(userid);

                // The "sub" claim is treated as the user id. If the token has no such claim,
                // UserId is null and is passed on as is.
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // The role is a single name, used by the checks below alongside the action id
                // collection from the next call.
                var role = UserCustomRoleIdsGetService.GetRole(UserId);

                var RolesPages = UserCustomRoleIdsGetService.GetActionIds(UserId);


                // A null role ends the request with 400 and "Not Authorized" before any database
                // work.
                if (role != null)
                {
                    // Any role other than these two names gets 400 with "You Don't Have The Right
                    // To Access".
                    if (role is "SuperAdmin" or "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin passes at once. Digital Monitoring And Analytics passes only
                        // when its action ids include 69, otherwise it gets "You Don't Have
                        // Permission".
                        if (role is "SuperAdmin" || RolesPages.Contains(69))
                        {
                            // A null ReportDeviceId lists links across all report devices. A value
                            // restricts the list to that report device in the branch below.
                            if (ReportDeviceId == null)
                            {

                                var q = context.ReportDeviceParameters.Include(x => x.DeviceParameters).AsQueryable();
                                // globalSearch and name both test the same parameter name and are
                                // combined with AND. For example, "temp" and "max" keep only names
                                // containing both.
                                if (!string.IsNullOrEmpty(globalSearch))
                                {
                                    q = q.Where(p => p.DeviceParameters.Name.Contains(globalSearch)); ;
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    q = q.Where(p => p.DeviceParameters.Name.Contains(name)); ;
                                }

                                // A missing sortDesc means ascending order.
                                bool sortOrder = sortDesc ?? false;

                                // The sort key is compared case-insensitively. A null or
                                // unrecognized sortBy falls back to Id, so paging still runs over
                                // a defined order.
                                switch (sortBy?.ToLower())
                                {
                                    case "name":
                                        q = sortOrder ? q.OrderByDescending(p => p.DeviceParameters.Name) : q.OrderBy(p => p.DeviceParameters.Name);
                                        break;
                                    default:
                                        q = sortOrder ? q.OrderByDescending(p => p.Id) : q.OrderBy(p => p.Id);
                                        break;
                                }
                                // The total is counted after filtering but before paging, so it
                                // reports all matches and lets the client work out the page count.
                                var total = q.Count();

                                // Defaults are skip 0 and take 10. For example, skip 20 with take
                                // 10 returns the 21st to 30th matching rows.
                                q = q.Skip(skip ?? 0).Take(take ?? 10);
                                // Projects each row into a flat shape with the link id, its report
                                // device id, and the parameter's id and name, so only those
                                // columns are read.
                                var FilterTableResult = q.Select(x => new { x.Id, x.ReportDeviceId, DeviceParameterId = x.DeviceParameters.Id, DeviceParameterName = x.DeviceParameters.Name }).ToList();

                                // An empty page still answers 200, but with Result "0". This also
                                // happens when skip passes the end even though total is above
                                // zero.
                                if (FilterTableResult.Any())
                                {
                                    var o = new { Result = "1", Total = total, Data = FilterTableResult };
                                    var json = JsonConvert.SerializeObject(o);
                                    return Ok(json);

                                }
                                else
                                {
                                    var g = new { Result = "0", Title = "No Data Found" };
                                    var json = JsonConvert.SerializeObject(g);
                                    return Ok(json);
                                }
                            }
                            else
                            {
                                // The base query is limited to rows whose ReportDeviceId equals
                                // the supplied value. Filtering, sorting and paging then work as
                                // in the branch above.
                                var q = context.ReportDeviceParameters.Include(x => x.DeviceParameters).Where(x => x.ReportDeviceId == ReportDeviceId).AsQueryable();
                                if (!string.IsNullOrEmpty(globalSearch))
                                {
                                    q = q.Where(p => p.DeviceParameters.Name.Contains(globalSearch)); ;
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    q = q.Where(p => p.DeviceParameters.Name.Contains(name)); ;
                                }

                                bool sortOrder = sortDesc ?? false;

                                switch (sortBy?.ToLower())
                                {
                                    case "name":
                                        q = sortOrder ? q.OrderByDescending(p => p.DeviceParameters.Name) : q.OrderBy(p => p.DeviceParameters.Name);
                                        break;
                                    default:
                                        q = sortOrder ? q.OrderByDescending(p => p.Id) : q.OrderBy(p => p.Id);
                                        break;
                                }
                                var total = q.Count();

                                q = q.Skip(skip ?? 0).Take(take ?? 10);
                                // ReportDeviceId here is the method argument. Because of the
                                // filter above, it equals each returned row's own value.
                                var FilterTableResult = q.Select(x => new { x.Id, ReportDeviceId, DeviceParameterId = x.DeviceParameters.Id, DeviceParameterName = x.DeviceParameters.Name }).ToList();

                                // An empty result answers 200 with "No Data Found", the same as
                                // the unrestricted branch.
                                if (FilterTableResult.Any())
                                {
                                    var o = new { Result = "1", Total = total, Data = FilterTableResult };
                                    var json = JsonConvert.SerializeObject(o);
                                    return Ok(json);

                                }
                                else
                                {
                                    var g = new { Result = "0", Title = "No Data Found" };
                                    var json = JsonConvert.SerializeObject(g);
                                    return Ok(json);
                                }

                            }

                        }
                        else
                        {
                            // Refusals answer 400 with a JSON body rather than 401 or 403, so
                            // clients must read Title to tell the cases apart.
                            var msg = new { Result = "0", Title = "You Don't Have Permission" };
                            var json = JsonConvert.SerializeObject(msg);
                            return BadRequest(json);
                        }
                    }

                    else
                    {
                        var result = new { Result = "0", Title = "You Don't Have The Right To Access" };
                        var json = JsonConvert.SerializeObject(result);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var result = new { Result = "0", Title = "Not Authorized" };
                    var json = JsonConvert.SerializeObject(result);
                    return BadRequest(json);
                }
            }
            catch (Exception)
            {
                // Any failure, from an unreadable token to a failed query, is reduced to 400 with
                // "Something Went Wrong", and the exception's detail does not reach the response.
                var result = new { Result = "0", Title = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(result);
                return BadRequest(json);
            }
        }



        /// <summary>
        /// Lists the same ReportDeviceParameters rows, but labelled and filtered by the name of the
        /// device behind each row's report device, with the same checks, paging and responses as
        /// Get.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetDevice")]
        public async Task<IActionResult> GetDevice(string globalSearch, string name, long? ReportDeviceParameterId, bool? sortDesc, string sortBy, int? skip, int? take)
        {
            try
            {
                string? userid = "";
                string token = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
                {
                    userid = token.Substring("Bearer ".Length).Trim();
                }

                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(userid);

                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var role = UserCustomRoleIdsGetService.GetRole(UserId);

                var RolesPages = UserCustomRoleIdsGetService.GetActionIds(UserId);


                if (role != null)
                {
                    if (role is "SuperAdmin" or "Digital Monitoring And Analytics")
                    {
                        // Same access rule as Get with the operands swapped: SuperAdmin, or action
                        // id 69 for the other allowed role.
                        if (RolesPages.Contains(69) || role is "SuperAdmin")
                        {
                            if (ReportDeviceParameterId == null)
                            {

                                // Rows remain ReportDeviceParameters links, so a device linked to
                                // several parameters appears once per link and is counted that
                                // many times in total.
                                var q = context.ReportDeviceParameters.Include(x => x.ReportDevices.Devices).AsQueryable();
                                if (!string.IsNullOrEmpty(globalSearch))
                                {
                                    // Both text filters test the device name through ReportDevices
                                    // and Devices, combined with AND.
                                    q = q.Where(p => p.ReportDevices.Devices.Name.Contains(globalSearch)); ;
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    q = q.Where(p => p.ReportDevices.Devices.Name.Contains(name)); ;
                                }

                                bool sortOrder = sortDesc ?? false;

                                // "name" sorts by device name. Anything else, including null,
                                // sorts by the link's Id.
                                switch (sortBy?.ToLower())
                                {
                                    case "name":
                                        q = sortOrder ? q.OrderByDescending(p => p.ReportDevices.Devices.Name) : q.OrderBy(p => p.ReportDevices.Devices.Name);
                                        break;
                                    default:
                                        q = sortOrder ? q.OrderByDescending(p => p.Id) : q.OrderBy(p => p.Id);
                                        break;
                                }
                                // Counted before Skip and Take, so total covers every matching
                                // link, not just the returned page.
                                var total = q.Count();

                                q = q.Skip(skip ?? 0).Take(take ?? 10);
                                // Anonymous member names come from the source members: Id,
                                // ReportDeviceId, DeviceId and Name, the last being the device's
                                // name.
                                var FilterTableResult = q.Select(x => new { x.Id, x.ReportDeviceId, x.ReportDevices.DeviceId, x.ReportDevices.Devices.Name }).ToList();

                                if (FilterTableResult.Any())
                                {
                                    var o = new { Result = "1", Total = total, Data = FilterTableResult };
                                    var json = JsonConvert.SerializeObject(o);
                                    return Ok(json);

                                }
                                else
                                {
                                    var g = new { Result = "0", Title = "No Data Found" };
                                    var json = JsonConvert.SerializeObject(g);
                                    return Ok(json);
                                }
                            }
                            else
                            {
                                // The supplied ReportDeviceParameterId is compared with each row's
                                // ReportDeviceId column.
                                var q = context.ReportDeviceParameters.Include(x => x.ReportDevices.Devices).Where(x => x.ReportDeviceId == ReportDeviceParameterId).AsQueryable();
                                if (!string.IsNullOrEmpty(globalSearch))
                                {
                                    q = q.Where(p => p.ReportDevices.Devices.Name.Contains(globalSearch)); ;
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    q = q.Where(p => p.ReportDevices.Devices.Name.Contains(name)); ;
                                }

                                bool sortOrder = sortDesc ?? false;

                                switch (sortBy?.ToLower())
                                {
                                    case "name":
                                        q = sortOrder ? q.OrderByDescending(p => p.ReportDevices.Devices.Name) : q.OrderBy(p => p.ReportDevices.Devices.Name);
                                        break;
                                    default:
                                        q = sortOrder ? q.OrderByDescending(p => p.Id) : q.OrderBy(p => p.Id);
                                        break;
                                }
                                // The total again reflects the restricted and filtered set before
                                // paging.
                                var total = q.Count();

                                q = q.Skip(skip ?? 0).Take(take ?? 10);
                                // Uses the same projection as the unrestricted branch, so both
                                // branches return rows of identical shape.
                                var FilterTableResult = q.Select(x => new { x.Id, x.ReportDeviceId, x.ReportDevices.DeviceId, x.ReportDevices.Devices.Name }).ToList();

                                if (FilterTableResult.Any())
                                {
                                    var o = new { Result = "1", Total = total, Data = FilterTableResult };
                                    var json = JsonConvert.SerializeObject(o);
                                    return Ok(json);

                                }
                                else
                                {
                                    var g = new { Result = "0", Title = "No Data Found" };
                                    var json = JsonConvert.SerializeObject(g);
                                    return Ok(json);
                                }

                            }

                        }
                        else
                        {
                            // Reached when the role is Digital Monitoring And Analytics but its
                            // action ids lack 69.
                            var msg = new { Result = "0", Title = "You Don't Have Permission" };
                            var json = JsonConvert.SerializeObject(msg);
                            return BadRequest(json);
                        }
                    }

                    else
                    {
                        var result = new { Result = "0", Title = "You Don't Have The Right To Access" };
                        var json = JsonConvert.SerializeObject(result);
                        return BadRequest(json);
                    }
                }
                else
                {
                    // A null role from the service gives 400 before any query is built.
                    var result = new { Result = "0", Title = "Not Authorized" };
                    var json = JsonConvert.SerializeObject(result);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Any exception gives 400 with the generic message.
                var result = new { result = "0", title = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(result);
                return BadRequest(json);
            }
        }
    }
}
