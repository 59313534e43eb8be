/*
 * Returns one analytical report, looked up by id, as a pre-serialized JSON string, after checking
 * the caller's role and action permissions. The caller is identified by the "sub" claim of the
 * bearer token. UserCustomRoleIdsGetService turns that claim into a role and a list of action ids,
 * and nested checks decide whether the report query runs. Every reply carries StatusCode "1" on
 * success or "0" with a message otherwise, and every failure, thrown exceptions included, is sent
 * as a BadRequest.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using PharmaCommon.Models.AnalyticalReporting;
using Newtonsoft.Json;
using PharmaCommon.Models.Setting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {

        #region Analytical Report View
        /// <summary>
        /// The "ApiUser" policy is enforced before the body runs, and the body then applies its own
        /// role and action checks on top of it.
        /// </summary>
        [HttpGet("AnalyticalReportView/{Id}"), Authorize(Policy = "ApiUser")]
        public IActionResult AnalyticalReportView(long Id)

        {
            // Any exception in the body, such as a missing or malformed token failing in
            // ReadJwtToken or a failing query, ends in the generic "Something Went Wrong" reply.
            try
            {
                // The token stays empty when the header is absent or lacks the "Bearer " prefix,
                // so parsing below throws and the catch block answers.
                var token = "";
                StringValues authorizationHeader = Request.Headers["Authorization"];

                string auth = authorizationHeader.ToString();

                if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer "))
                {
                    // For "Bearer abc.def.ghi" this yields "abc.def.ghi". The prefix match is
                    // case-sensitive, so "bearer abc" leaves the token empty.
                    token = auth.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // The token is parsed only to read its claims.
                var jsonToken = handler.ReadJwtToken(token);

                //extract subject
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(id);
                var actions = UserCustomRoleIdsGetService.GetActionIds(id);
                // A null role stops the request before any permission or id check.
                if (role == null)
                {
                    var modelMsg = new { StatusCode = "0", Message = "Not Authorized" };
                    string jsonString = JsonConvert.SerializeObject(modelMsg);
                    return BadRequest(jsonString);

                }

                // Only these two roles get past this point. SuperAdmin skips the action check,
                // while the other role needs action id 74 in its action list.
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || actions.Contains(74))
                    {
                        // Ids of zero or below are rejected before the database is queried.
                        if(Id <= 0)
                        {
                            var modelMsg = new { StatusCode = "0", Message = "Invalid Credential" };
                            string jsonString = JsonConvert.SerializeObject(modelMsg);
                            return BadRequest(jsonString);
                        }
                        // A single projection builds the report with its devices, each device's
                        // parameters and custom parameters, and their counts. FirstOrDefault gives
                        // null when no report has this id. The cast to long? lets a parameter row
                        // without a Uoms entry produce a null UomId.
                        var analyticalReport = context.AnalyticalReports.Where(x => x.Id == Id)
                            .Select(x => new
                            {
                                Id = x.Id,
                                Name = x.Name,
                                ApplicationUserId = x.ApplicationUsers.Id,
                                ApplicationUserName = x.ApplicationUsers.Name,
                                DevicesCount = x.AnalyticalReportDevices.Count,
                                Devices = x.AnalyticalReportDevices.Select(x => new
                                {
                                    Id = x.Id,
                                    DeviceId = x.Devices.Id,
                                    DeviceName = x.Devices.Name,

                                    DeviceParametersCount = x.AnalyticalReportDeviceParameters.Count,
                                    DeviceParameters = x.AnalyticalReportDeviceParameters.Select(x => new
                                    {
                                        Id = x.Id,
                                        DeviceParamterId = x.DeviceParameters.Id,
                                        DeviceParamterName = x.DeviceParameters.Name,
                                        DeviceParamterUomId = (long?)x.Uoms.Id,
                                        DeviceParamterUomName = x.Uoms.Name
                                    }).ToList(),
                                    DeviceCustomParametersCount = x.AnalyticalReportDeviceCustomParameters.Count,
                                    DeviceCustomParameters = x.AnalyticalReportDeviceCustomParameters.Select(x => new
                                    {
                                        Id = x.Id,
                                        DeviceCustomParamterId = x.DeviceCustomParameters.Id,
                                        DeviceCustomParamterName = x.DeviceCustomParameters.Name,
                                        DeviceCustomParamterUomId = x.DeviceCustomParameters.Uoms.Id,
                                        DeviceCustomParamterUomName = x.DeviceCustomParameters.Uoms.Name
                                    }).ToList()
                                }).ToList()
                            }).FirstOrDefault();
                        if (analyticalReport != null)
                        {
                            // The object is serialized here, so the action returns a JSON string
                            // rather than an object for the framework to format.
                            var modelMsg = new { StatusCode = "1", AnalyticalReport = analyticalReport };
                            var jsonString = JsonConvert.SerializeObject(modelMsg);
                            return Ok(jsonString);
                        }
                        else
                        {
                            // This is the same message as for a non-positive id, so a missing
                            // report and a bad id look alike to the caller.
                            var modelMsg = new { StatusCode = "0", Message = "Invalid Credential" };
                            string jsonString = JsonConvert.SerializeObject(modelMsg);
                            return BadRequest(jsonString);


                        }


                    }
                    else
                    {
                        // This is reached only by the "Digital Monitoring And Analytics" role when
                        // action 74 is not in its list.
                        var modelMsg = new { StatusCode = "0", Message = "You Don't Have Permission" };
                        string jsonString = JsonConvert.SerializeObject(modelMsg);
                        return BadRequest(jsonString);



                    }

                }
                else
                {
                    var modelMsg = new { StatusCode = "0", Message = "You Don't Have The Right To Access" };
                    string jsonString = JsonConvert.SerializeObject(modelMsg);
                    return BadRequest(jsonString);

                }
            }
            catch (Exception)
            {
                var modelMsg = new { StatusCode = "0", Message = "Something Went Wrong" };
                string jsonString22 = JsonConvert.SerializeObject(modelMsg);

                return BadRequest(jsonString22);
            }
        }
        #endregion

    }
}
