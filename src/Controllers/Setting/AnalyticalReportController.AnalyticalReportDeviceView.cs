/*
 * Returns one analytical report device entry with its report, owner, device and parameter lists as
 * a JSON string, after checking who the caller is. The bearer token is parsed from the
 * Authorization header. Its "sub" claim is looked up through UserCustomRoleIdsGetService to get a
 * role name and action ids, and only then is the shared context queried. Every response body is a
 * serialized object whose message is "1" on success or "0" on failure, and each failure is sent as
 * a 400 with an error text.
 */
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.Setting;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using PharmaCommon.Models;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {
        [HttpGet("AnalyticalReportDeviceView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult AnalyticalReportDeviceView(long Id)
        {
            try
            {
                // The token stays empty when the header is missing or lacks the exact "Bearer "
                // prefix; parsing an empty token then fails and the catch block answers.
                var token = string.Empty;
                var authorization = Request.Headers["Authorization"];
                string bearerToken = authorization.ToString();
                if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                {
                    token = bearerToken.Substring("Bearer ".Length).Trim();
                }
                // ReadJwtToken only decodes the token to reach its claims; it does not validate
                // it, so the check of the token itself is left to the ApiUser policy on the
                // action.
                var jwtToken = new JwtSecurityTokenHandler();
                var securityToken = jwtToken.ReadJwtToken(token);
                // Id1 is null when the token has no "sub" claim, and it is passed to the role
                // lookups as it is.
                var Id1 = securityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(Id1);
                var UserActionsIds = UserCustomRoleIdsGetService.GetActionIds(Id1);
                // A user with no role is turned away before any role or action check.
                if (roleName != null)
                {
                    // Only these two role names get past this point; any other role gets "You
                    // Don't Have The Right To Access".
                    if (roleName == "SuperAdmin" || roleName == "Digital Monitoring And Analytics")
                        {
                        // SuperAdmin skips the action check. A "Digital Monitoring And Analytics"
                        // user passes only if the action ids include 75; without it they get "You
                        // Don't Have Permission".
                        if (roleName == "SuperAdmin" || UserActionsIds.Contains(75))
                        {
                            // Zero and negative ids are rejected here, so no query is run for
                            // them.
                            if (Id <= 0)
                            {
                                var visitDto = new { message = "0", error = "Invalid Credential" };
                                var sd = JsonConvert.SerializeObject(visitDto);
                                return BadRequest(sd);
                            }

                            // The projection follows the device's navigations to its report, the
                            // report's user and the device, and adds both parameter lists with
                            // their counts. The result is a list, so even a single match is sent
                            // as an array.
                            var data = context.AnalyticalReportDevices.Where(x => x.Id == Id).
                                                  Select(x => new
                                                  {
                                                      x.Id,
                                                      AnalyticalReportId = x.AnalyticalReports.Id,
                                                      AnalyticalReportName = x.AnalyticalReports.Name,
                                                      ApplicationUserId = x.AnalyticalReports.ApplicationUsers.Id,
                                                      ApplicationUserName = x.AnalyticalReports.ApplicationUsers.Name,
                                                      DeviceId = x.Devices.Id,
                                                      DeviceName = x.Devices.Name,
                                                      DeviceParametersCount = x.AnalyticalReportDeviceParameters.Count(),
                                                      DeviceParameters = x.AnalyticalReportDeviceParameters.Select(x => new
                                                      {
                                                          x.Id,
                                                          DeviceParameterId = x.DeviceParameters.Id,
                                                          DeviceParametername = x.DeviceParameters.Name,
                                                          DeviceParameterUomId = (long?)x.Uoms.Id,
                                                          DeviceParameterUomName = x.Uoms.Name
                                                      }).ToList(),
                                                      DeviceCustomParametersCount = x.AnalyticalReportDeviceCustomParameters.Count(),
                                                      DeviceCustomParameters = x.AnalyticalReportDeviceCustomParameters.Select( x => new
                                                      {
                                                          x.Id,
                                                          DeviceCustomParameterId = x.DeviceCustomParameters.Id,    
                                                          DeviceCustomParameterName = x.DeviceCustomParameters.Name,
                                                          DeviceCustomParameterUomId = x.DeviceCustomParameters.Uoms.Id,
                                                          DeviceCustomParameterUomName = x.DeviceCustomParameters.Uoms.Name
                                                      }).ToList()
                                                  }).ToList();
                            if (data != null)
                            {
                                // The message and data are wrapped together so the client reads
                                // the same shape as on failure.
                                var dmsg = new { message = "1", data };

                                // Newtonsoft serializes here, so Ok receives an already-built JSON
                                // string rather than an object.
                                var dmsg77 = JsonConvert.SerializeObject(dmsg);

                                return Ok(dmsg77);
                            }
                            else
                            {
                                var visitDto = new { message = "0", error = "Invalid Credential" };
                                var sd = JsonConvert.SerializeObject(visitDto);
                                return BadRequest(sd);
                            }
                        }
                        else
                        {
                              var visitDto = new { message = "0", error = "You Don't Have Permission" };
                             var sd = JsonConvert.SerializeObject(visitDto);
                            return BadRequest(sd);
                        }
                    }
                    else
                    {
                        var visitDto = new { message = "0", error = "You Don't Have The Right To Access" };
                        var sd = JsonConvert.SerializeObject(visitDto);
                        return BadRequest(sd);
                    }

                }
                else
                {
                    var visitDto = new { message = "0", error = "Not Authorized" };
                    var sd = JsonConvert.SerializeObject(visitDto);
                    return BadRequest(sd);

                }
            }
            catch
            (Exception)
            {
                // Any exception from token parsing, the role lookups or the query ends here with
                // one generic error, and its details are not returned.
                var visitDto = new { message = "0", error = "Something Went Wrong" };
                var sd = JsonConvert.SerializeObject(visitDto);
                return BadRequest(sd);
            }
        }
    }
}
