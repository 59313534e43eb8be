/*
 * Deletes analytical report data through two GET endpoints: one removes a single device with its
 * parameter and custom-parameter rows, the other removes a report with all its devices and their
 * parameter rows. Both take the bearer token from the Authorization header and use its "sub" claim
 * as the user id. They then look up that user's role and action ids through
 * UserCustomRoleIdsGetService. Only SuperAdmin, or "Digital Monitoring And Analytics" holding the
 * needed action id, may delete. Removals are staged on the shared context, and _loggerService
 * receives that context before a single SaveChanges commits them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PharmaCommon.Data;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Services;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        //analyticalReport : "/api/AnalyticalReport/AnalyticalReportDeviceDelete/:Id"
        [HttpGet("AnalyticalReportDeviceDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportDeviceDelete(long Id)
        {
            // Any exception in the body is turned into the "Something Went Wrong" reply below, so
            // every failure inside this method answers 400 with the same JSON shape.
            try
            {
                string token = string.Empty;
                //Get Barear token from header
                var authHeader = Request.Headers["Authorization"].ToString();
                // Only the exact prefix "Bearer " is recognized; otherwise token stays empty and
                // ReadJwtToken throws, which lands in the catch.
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }
                //Get User Id From Token
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token here; no signature or lifetime check is made
                // in this method.
                JwtSecurityToken jti = tokenHandler.ReadJwtToken(token);
                // UserId is null when the token has no "sub" claim, and that null is passed
                // straight to the role service.
                var UserId = jti.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                //Get User Role
                var userRoleString = UserCustomRoleIdsGetService.GetRole(UserId);

                // Action ids are fetched for every caller but consulted only when the role is not
                // SuperAdmin.
                List<long> customroleId = UserCustomRoleIdsGetService.GetActionIds(UserId);
                if (userRoleString == null)
                {
                    var dict = new Dictionary<string, string>
                    {
                       {"success", "0" },
                       { "data", "Not Authorized" }
                    };
                    // The dictionary is serialized here, so the result carries an already
                    // formatted JSON string rather than an object.
                    string data = JsonConvert.SerializeObject(dict);

                    return BadRequest(data);
                }
                else if (userRoleString == "SuperAdmin" || userRoleString == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action-id check. A "Digital Monitoring And Analytics"
                    // user with ids [73] is refused here, because 73 only opens report deletion
                    // and this endpoint needs 75.
                    if (userRoleString == "SuperAdmin" || customroleId.Contains(75L))
                    {
                        // An Id of zero or less and an Id with no matching device both fall
                        // through to the "Invalid Credential" reply.
                        if (Id > 0)
                        {
                            var chk = context.AnalyticalReportDevices.Where(x => x.Id == Id).FirstOrDefault();
                            if (chk != null)
                            {

                                // The device's child rows are loaded and marked for removal in the
                                // same unit of work, so no parameter row is left pointing at the
                                // removed device.
                                var deviceParameter = context.AnalyticalReportDeviceParameters.Where(x => x.AnalyticalReportDeviceId == chk.Id).ToList();
                                var deviceCustomParameter = context.AnalyticalReportDeviceCustomParameters.Where(x => x.AnalyticalReportDeviceId == chk.Id).ToList();

                                context.AnalyticalReportDeviceParameters.RemoveRange(deviceParameter);
                                context.AnalyticalReportDeviceCustomParameters.RemoveRange(deviceCustomParameter);


                                context.AnalyticalReportDevices.Remove(chk);
                                // The logger is handed the context while the removals are tracked
                                // but not yet saved.
                                _loggerService.GenerateOperationsLog(context);
                                context.ChangeTracker.DetectChanges();
                                // One SaveChanges commits the parameter, custom-parameter and
                                // device deletions together; if it throws, the catch replies
                                // "Something Went Wrong".
                                context.SaveChanges();

                                var dict = new Dictionary<string, string>
                        {
                           {"success", "1" },
                           { "data", "Analytical Report Device Deleted" }
                        };
                                string data = JsonConvert.SerializeObject(dict);

                                return Ok(data);
                            }
                        }
                        // Reached when Id is not positive or no device has that Id.
                        var dictBF = new Dictionary<string, string>
                        {
                           {"success", "0" },
                           { "data", "Invalid Credential" }
                        };
                        string dataBF = JsonConvert.SerializeObject(dictBF);
                        return BadRequest(dataBF);
                    }
                    // Reached when the role is allowed but the caller lacks action id 75.
                    var dictAB = new Dictionary<string, string>
                        {
                        {"success", "0" },
                        { "data", "You Don't Have Permission" }
                        };
                    string dataAB = JsonConvert.SerializeObject(dictAB);
                    return BadRequest(dataAB);
                }
                // Reached for any non-null role other than the two allowed ones.
                var dict2 = new Dictionary<string, string>
                {
                {"success", "0" },
                { "data", "You Don't Have The Right To Access" }
                };
                string data2 = JsonConvert.SerializeObject(dict2);
                return BadRequest(data2);
            }
            catch (Exception)
            {

                // The exception is discarded; the caller gets only the generic message.
                var dict = new Dictionary<string, string>
                {
                       {"success", "0" },
                       { "data", "Something Went Wrong" }
                };
                string data = JsonConvert.SerializeObject(dict);

                return BadRequest(data);
            }


        }
        /// <summary>
        /// Deletes a whole report; it follows the same token and role steps as device deletion but
        /// requires action id 73 for non-SuperAdmin users.
        /// </summary>
        [HttpGet("AnalyticalReportDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                //Get Barear token from header
                var authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }
                //Get User Id From Token
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken jti = tokenHandler.ReadJwtToken(token);
                var UserId = jti.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                //Get User Role
                var userRoleString = UserCustomRoleIdsGetService.GetRole(UserId);

                List<long> customroleId = UserCustomRoleIdsGetService.GetActionIds(UserId);
                if (userRoleString == null)
                {
                    var dict = new Dictionary<string, string>
                    {
                       {"success", "0" },
                       { "data", "Not Authorized" }
                    };
                    string data = JsonConvert.SerializeObject(dict);

                    return BadRequest(data);
                }
                else if (userRoleString == "SuperAdmin" || userRoleString == "Digital Monitoring And Analytics")
                {
                    // Action id 73 guards report deletion, as 75 guards device deletion above.
                    if (userRoleString == "SuperAdmin" || customroleId.Contains(73L))
                    {
                        if (Id > 0)
                        {
                            var chk = context.AnalyticalReports.Where(x => x.Id == Id).FirstOrDefault();
                            if (chk != null)
                            {
                                // Each device of the report costs two further queries for its
                                // children; a report with 3 devices runs 1 device query plus 6
                                // child queries before the save.
                                var devices = context.AnalyticalReportDevices.Where(x => x.AnalyticalReportId == Id).ToList();

                                foreach (var device in devices)
                                {
                                    var deviceParameter = context.AnalyticalReportDeviceParameters.Where(x => x.AnalyticalReportDeviceId == device.Id).ToList();
                                    var deviceCustomParameter = context.AnalyticalReportDeviceCustomParameters.Where(x => x.AnalyticalReportDeviceId == device.Id).ToList();

                                    context.AnalyticalReportDeviceParameters.RemoveRange(deviceParameter);
                                    context.AnalyticalReportDeviceCustomParameters.RemoveRange(deviceCustomParameter);
                                }
                                // Devices are removed after their children and before the report
                                // itself, all pending until the one save below.
                                context.AnalyticalReportDevices.RemoveRange(devices);
                                context.AnalyticalReports.Remove(chk);
                                _loggerService.GenerateOperationsLog(context);
                                context.ChangeTracker.DetectChanges();
                                // Children, devices and the report are committed by this single
                                // save; nothing is written if an earlier step throws.
                                context.SaveChanges();

                                var dict = new Dictionary<string, string>
                        {
                           {"success", "1" },
                           { "data", "Analytical Report Deleted" }
                        };
                                string data = JsonConvert.SerializeObject(dict);

                                return Ok(data);
                            }
                        }
                        // Reached when Id is not positive or no report has that Id.
                        var dictBF = new Dictionary<string, string>
                        {
                           {"success", "0" },
                           { "data", "Invalid Credential" }
                        };
                        string dataBF = JsonConvert.SerializeObject(dictBF);
                        return BadRequest(dataBF);
                    }
                    // Reached when the role is allowed but the caller lacks action id 73.
                    var dictAB = new Dictionary<string, string>
                        {
                        {"success", "0" },
                        { "data", "You Don't Have Permission" }
                        };
                    string dataAB = JsonConvert.SerializeObject(dictAB);
                    return BadRequest(dataAB);
                }
                // Reached for any non-null role other than SuperAdmin or "Digital Monitoring And
                // Analytics".
                var dict2 = new Dictionary<string, string>
                {
                {"success", "0" },
                { "data", "You Don't Have The Right To Access" }
                };
                string data2 = JsonConvert.SerializeObject(dict2);
                return BadRequest(data2);
            }
            catch (Exception)
            {

                // As in device deletion, the exception detail is dropped and a generic 400 is
                // returned.
                var dict = new Dictionary<string, string>
                {
                       {"success", "0" },
                       { "data", "Something Went Wrong" }
                };
                string data = JsonConvert.SerializeObject(dict);

                return BadRequest(data);
            }


        }
    }
}
