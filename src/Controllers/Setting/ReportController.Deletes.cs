/*
 * Deletes reporting configuration rows through four HTTP GET actions, each working on one level of
 * a tree: a report owns report devices, a device owns parameters and custom parameters, and a
 * parameter owns unit-of-measure rows. Each action runs the same steps: read the bearer token from
 * the Authorization header, take its sub claim as the user id, look up that user's role and action
 * ids, and let through only SuperAdmin or the Digital Monitoring And Analytics role holding the
 * required action id. It then loads the target and the descendant rows it removes, marks them
 * deleted on the shared context, passes the context to the operations logger and commits with one
 * SaveChanges call. Successes and errors alike come back as a serialized JSON string whose result
 * field is "1" or "0".
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Transactions;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using PharmaApi.Services;
using PharmaCommon;
using PharmaCommon.Data;

using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.User;
using PharmaCommon.Services;
using PharmaMqtt.Services;


namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// Deletes one device parameter and its unit-of-measure rows, leaving the owning device and
        /// its other parameters in place; the action is gated by action id 69.
        /// </summary>
        [HttpGet("ReportDeviceParameterDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceParameterDelete(long Id)
        {
            // Any exception thrown inside, from token parsing through SaveChanges, falls to the
            // catch block below and becomes the generic "Something Went Wrong" response, so
            // callers never see the underlying cause.
            try
            {
                string sessionToken = string.Empty;


                // If the header is missing or lacks the exact "Bearer " prefix (case and single
                // space included), sessionToken stays empty and ReadJwtToken throws, which ends in
                // the catch block rather than in a "Not Authorized" reply.
                string authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    sessionToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                // ReadJwtToken parses the compact token so its claims can be read; claimUserId is
                // taken from the sub claim and is null when that claim is absent.
                var jwtToken = tokenHandler.ReadJwtToken(sessionToken);
                var claimUserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;



                // Role and action ids are both looked up before the null check below, so
                // GetActionIds runs even for users who are then turned away.
                var role = UserCustomRoleIdsGetService.GetRole(claimUserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(claimUserId);
                if (role == null)
                {
                    var err = new { result = "0", message = "Not Authorized" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }



                // Role names are compared as exact, case-sensitive strings; any other role, even
                // one whose action ids include 69, gets "You Don't Have The Right To Access".
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check, while the Digital Monitoring And
                    // Analytics role needs action id 69 in its list.
                    if (role == "SuperAdmin" || Actions.Contains(69))
                    {
                        // Non-positive ids are rejected before any query; for example, Id = 0
                        // returns "Invalid Credential" without touching the database.
                        if (Id <= 0)
                        {
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }




                        // FirstOrDefault yields null for an unknown id, which leads to the same
                        // "Invalid Credential" reply as a non-positive id.
                        ReportDeviceParameter ReportDeviceParameter = context.ReportDeviceParameters.Where(x => x.Id == Id).FirstOrDefault();
                        if (ReportDeviceParameter != null)
                        {
                            // The unit-of-measure rows are loaded and removed with the parameter,
                            // so none is left referring to a parameter that no longer exists;
                            // ToList brings them into tracking so RemoveRange can mark each one.
                            var reportDeviceParameterUoms = context.ReportDeviceParameterUoms.Where(x => x.ReportDeviceParameterId == ReportDeviceParameter.Id).ToList();


                            context.ReportDeviceParameterUoms.RemoveRange(reportDeviceParameterUoms);
                            context.ReportDeviceParameters.Remove(ReportDeviceParameter);





                            // The logger receives the context while the removals are still only
                            // marked as pending and not yet saved.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            // One SaveChanges call commits every removal marked above together; if
                            // it throws, the catch block answers and none of these deletions is
                            // kept.
                            context.SaveChanges();



                            // On success, a 200 response carries the serialized JSON string with
                            // result "1"; every failure path uses "0".
                            var res = new { result = "1", message = "Report Device Parameter Deleted" };
                            string josnStr = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                            return Ok(josnStr);

                        }
                        else
                        {
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }





                    }
                    else
                    {
                        // This branch is reached by the Digital Monitoring And Analytics role when
                        // its action ids lack 69.
                        var err = new { result = "0", message = "You Don't Have Permission" };
                        string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                        return BadRequest(errjosnStr);
                    }
                }
                else
                {
                    // Every role other than the two accepted ones ends here, regardless of its
                    // action ids.
                    var err = new { result = "0", message = "You Don't Have The Right To Access" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }
            }
            catch (Exception)
            {
                // The exception object is not captured, so the 400 reply carries only this fixed
                // text.
                var err = new { result = "0", message = "Something Went Wrong" };
                string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                return BadRequest(errjosnStr);
            }
        }




        /// <summary>
        /// Deletes a single custom parameter of a device; unlike the other actions, it loads no
        /// child rows before removing.
        /// </summary>
        [HttpGet("ReportDeviceCustomParameterDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceCustomParameterDelete(long Id)
        {
            try
            {
                string sessionToken = string.Empty;


                string authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    sessionToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(sessionToken);
                var claimUserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;



                var role = UserCustomRoleIdsGetService.GetRole(claimUserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(claimUserId);
                if (role == null)
                {
                    var err = new { result = "0", message = "Not Authorized" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }



                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    // This is the same gate as the parameter delete: SuperAdmin, or the analytics
                    // role holding action id 69.
                    if (role == "SuperAdmin" || Actions.Contains(69))
                    {
                        if (Id <= 0)
                        {
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }



                        ReportDeviceCustomParameter sp = context.ReportDeviceCustomParameters.Where(x => x.Id == Id).FirstOrDefault();



                        context.ReportDeviceCustomParameters.Remove(sp);

                        // This is the same log-then-save sequence as the other actions, here
                        // covering a single removal.
                        _loggerService.GenerateOperationsLog(context);
                        context.ChangeTracker.DetectChanges();
                        context.SaveChanges();


                        var res = new { result = "1", message = "Report Device Custom Parameter Deleted" };
                        string josnStr = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                        return Ok(josnStr);

                    }
                    else
                    {
                        var err = new { result = "0", message = "You Don't Have Permission" };
                        string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                        return BadRequest(errjosnStr);
                    }
                }
                else
                {
                    var err = new { result = "0", message = "You Don't Have The Right To Access" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }
            }
            catch (Exception)
            {
                var err = new { result = "0", message = "Something Went Wrong" };
                string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                return BadRequest(errjosnStr);
            }
        }








        /// <summary>
        /// Deletes one report device together with everything it owns: its parameters, each
        /// parameter's unit-of-measure rows, and its custom parameters. The owning report is kept.
        /// </summary>
        [HttpGet("ReportDeviceDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceDelete(long Id)
        {
            try
            {
                string sessionToken = string.Empty;


                string authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    sessionToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(sessionToken);
                var claimUserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;



                var role = UserCustomRoleIdsGetService.GetRole(claimUserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(claimUserId);
                if (role == null)
                {
                    var err = new { result = "0", message = "Not Authorized" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }



                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    // Device deletion uses the same action id, 69, as parameter deletion.
                    if (role == "SuperAdmin" || Actions.Contains(69))
                    {
                        if (Id <= 0)
                        {
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }




                        ReportDevice ReportDevice = context.ReportDevices.Where(x => x.Id == Id).FirstOrDefault();
                        if (ReportDevice != null)
                        {
                            // Both child lists are materialized first so their rows are tracked
                            // and can be passed to RemoveRange below.
                            var reportDeviceParameters = context.ReportDeviceParameters.Where(x => x.ReportDeviceId == ReportDevice.Id).ToList();
                            var reportDeviceCustomParameters = context.ReportDeviceCustomParameters.Where(x => x.ReportDeviceId == ReportDevice.Id).ToList();
                            // Unit-of-measure rows are fetched with one query per parameter; a
                            // device with 3 parameters therefore costs 3 queries here, on top of
                            // the 2 above and the device lookup.
                            foreach (var item in reportDeviceParameters.Select(x => x.Id).ToList())
                            {
                                var reportDeviceParameterUoms = context.ReportDeviceParameterUoms.Where(x => x.ReportDeviceParameterId == item).ToList();
                                context.ReportDeviceParameterUoms.RemoveRange(reportDeviceParameterUoms);
                            }
                            // Parameters, custom parameters and then the device are marked after
                            // their descendants, so the single SaveChanges below removes the whole
                            // subtree at once.
                            context.ReportDeviceParameters.RemoveRange(reportDeviceParameters);
                            context.ReportDeviceCustomParameters.RemoveRange(reportDeviceCustomParameters);
                            context.ReportDevices.Remove(ReportDevice);





                            // As in the other actions, logging sees the pending deletions before
                            // they are saved.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();



                            var res = new { result = "1", message = "Report Device Deleted" };
                            string josnStr = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                            return Ok(josnStr);

                        }
                        else
                        {
                            // An id that matches no device returns the same message as a
                            // non-positive id, so callers cannot tell the two cases apart.
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }





                    }
                    else
                    {
                        var err = new { result = "0", message = "You Don't Have Permission" };
                        string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                        return BadRequest(errjosnStr);
                    }
                }
                else
                {
                    var err = new { result = "0", message = "You Don't Have The Right To Access" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }
            }
            catch (Exception)
            {
                var err = new { result = "0", message = "Something Went Wrong" };
                string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                return BadRequest(errjosnStr);
            }
        }




        /// <summary>
        /// Deletes a whole report with its full tree of devices, parameters, custom parameters and
        /// unit-of-measure rows; this action is gated by action id 67 rather than 69.
        /// </summary>
        [HttpGet("ReportDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDelete(long Id)
        {
            try
            {
                string sessionToken = string.Empty;


                string authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    sessionToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(sessionToken);
                var claimUserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;



                var role = UserCustomRoleIdsGetService.GetRole(claimUserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(claimUserId);
                if (role == null)
                {
                    var err = new { result = "0", message = "Not Authorized" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }



                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || Actions.Contains(67))
                    {
                        if (Id <= 0)
                        {
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }




                        // A missing report leads to "Invalid Credential"; only a found report
                        // starts the cascade below.
                        Report sp = context.Reports.Where(x => x.Id == Id).FirstOrDefault();
                        if (sp != null)
                        {
                            // Devices are matched on ReportId against the route Id, which is the
                            // same value sp was found by.
                            var reportDevices = context.ReportDevices.Where(x => x.ReportId == Id).ToList();
                            // Each device's children are gathered in a nested loop, so the query
                            // count grows with the tree: a report with 2 devices of 3 parameters
                            // each needs 1 device query, 2 × 2 child-list queries and 2 × 3
                            // unit-of-measure queries, 11 in all after the report lookup.
                            foreach (var reportDevice in reportDevices)
                            {
                                var reportDeviceParameters = context.ReportDeviceParameters.Where(x => x.ReportDeviceId == reportDevice.Id).ToList();
                                var reportDeviceCustomParameters = context.ReportDeviceCustomParameters.Where(x => x.ReportDeviceId == reportDevice.Id).ToList();
                                foreach (var item in reportDeviceParameters)
                                {
                                    var reportDeviceParameterUoms = context.ReportDeviceParameterUoms.Where(x => x.ReportDeviceParameterId == item.Id).ToList();
                                    context.ReportDeviceParameterUoms.RemoveRange(reportDeviceParameterUoms);
                                }
                                context.ReportDeviceParameters.RemoveRange(reportDeviceParameters);
                                context.ReportDeviceCustomParameters.RemoveRange(reportDeviceCustomParameters);
                            }

                            // Devices are removed as a group only after all their descendants have
                            // been marked inside the loop.
                            context.ReportDevices.RemoveRange(reportDevices);

                            // The report itself is marked last, at the top of the tree.
                            context.Reports.Remove(sp);



                            // All removals for the report, which may be many rows, are logged and
                            // then committed by one SaveChanges call, so they succeed or fail
                            // together.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();

                            var res = new { result = "1", message = "Report Deleted" };
                            string josnStr = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                            return Ok(josnStr);

                        }
                        else
                        {
                            var err = new { result = "0", message = "Invalid Credential" };
                            string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                            return BadRequest(errjosnStr);
                        }





                    }
                    else
                    {
                        var err = new { result = "0", message = "You Don't Have Permission" };
                        string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                        return BadRequest(errjosnStr);
                    }
                }
                else
                {
                    var err = new { result = "0", message = "You Don't Have The Right To Access" };
                    string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                    return BadRequest(errjosnStr);
                }
            }
            catch (Exception)
            {
                // Any failure in this action, including a SaveChanges error on a large tree,
                // reaches the client only as this generic message.
                var err = new { result = "0", message = "Something Went Wrong" };
                string errjosnStr = Newtonsoft.Json.JsonConvert.SerializeObject(err);
                return BadRequest(errjosnStr);
            }
        }

    }
}
