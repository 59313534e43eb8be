/*
 * Serves a GET endpoint that returns one report with its devices, each device's parameters and
 * their units of measure, and its custom parameters, as JSON text inside an Error/Status envelope.
 * The caller's user id comes from the "sub" claim of the bearer token. The caller's role and
 * action ids are then looked up through UserCustomRoleIdsGetService. Only the "SuperAdmin" role,
 * or the "Digital Monitoring And Analytics" role holding action id 68, reaches the query on the
 * shared context. Success answers 200 with Error "1", and every other outcome, thrown exceptions
 * included, answers 400 with Error "0".
 */
using Newtonsoft.Json;
using PharmaCommon.Data;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using PharmaMqtt;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Driver;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// The route segment binds to a 64-bit Id, and the "ApiUser" policy is applied before the
        /// body runs.
        /// </summary>
        [HttpGet("ReportView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult ReportView(Int64 Id)
        {
            try
            {
                // The token stays empty unless the header starts with "Bearer " exactly, with a
                // capital B and one space.
                string token = string.Empty;
                var authHeader = Request.Headers["Authorization"];
                var jwtToken = authHeader.ToString();

                if (!string.IsNullOrEmpty(jwtToken) && jwtToken.StartsWith("Bearer "))
                {
                    // "Bearer " is seven characters, so "Bearer abc.def.ghi " becomes
                    // "abc.def.ghi" after the substring and trim.
                    token = jwtToken.Substring("Bearer ".Length).Trim();
                }
                // An empty or malformed token makes ReadJwtToken throw, and the catch block turns
                // that into "Something Went Wrong".
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
                // This is null when the token has no "sub" claim, and it is passed on to the role
                // lookups as is.
                var applicationUserId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var userRole = UserCustomRoleIdsGetService.GetRole(applicationUserId);
                var userActionsId = UserCustomRoleIdsGetService.GetActionIds(applicationUserId);

                // A caller with no role stops here, before any role name is compared.
                if (userRole == null)
                {
                    var responseerrornotauthorize = new { Error = "0", Status = "Not Authorized" };
                    string jsonerrornotauthorize = JsonConvert.SerializeObject(responseerrornotauthorize);
                    return BadRequest(jsonerrornotauthorize);
                }
                // Role names are compared as exact, case-sensitive strings.
                if ((userRole == "SuperAdmin") || (userRole == "Digital Monitoring And Analytics"))
                {
                    // Because || short-circuits, a SuperAdmin never needs action 68 and its action
                    // list is not searched.
                    if ((userRole == "SuperAdmin") || (userActionsId.Contains(68L)))
                    {
                        // A zero or negative Id is rejected before querying, with the same message
                        // as a report that doesn't exist.
                        if (Id <= 0)
                        {
                            var responseerrornotvalid = new { Error = "0", Status = "Invalid Credential" };
                            string jsonerrornotvalid = JsonConvert.SerializeObject(responseerrornotvalid);
                            return BadRequest(jsonerrornotvalid);
                        }
                        // EF Core turns this projection into a query for one report, and the
                        // nested counts and lists come back in the result. Each level reuses the
                        // name x, which shadows the outer one. The property names, misspellings
                        // included, become the JSON keys, so renaming them changes the response.
                        var reportDeviceDetails = context.Reports
                            .Where(x=>x.Id == Id)
                            .Select(x => new
                            {
                                x.Id,
                                x.Name,
                                ApplicationUserId = x.ApplicationUsers.Id,
                                ApplicationUserName = x.ApplicationUsers.Name,
                                DevicesCount = x.ReportDevices.Count(),
                                Devices = x.ReportDevices
                                    .Select(x => new
                                    {
                                        x.Id,
                                        DeviceId = x.Devices.Id,
                                        DeviceName = x.Devices.Name,
                                        DeviceParametersCount = x.ReportDeviceParameters.Count(),
                                        DeviceParameters = x.ReportDeviceParameters
                                            .Select(x => new
                                            {
                                                x.Id,
                                                DeviceParamterId = x.DeviceParameters.Id,
                                                DeviceParamterName = x.DeviceParameters.Name,
                                                UomsCount = x.ReportDeviceParameterUoms.Count(),
                                                Uoms = x.ReportDeviceParameterUoms
                                                    .Select(x => new 
                                                    {
                                                        x.Id,
                                                        UomId = x.Uoms.Id,
                                                        UomName = x.Uoms.Name,
                                                        UomSymbol = x.Uoms.Symbol
                                                    })
                                                    .ToList()
                                            })
                                            .ToList(),
                                        DeviceCustomParametersCount = x.ReportDeviceCustomParameters.Count(),
                                        DeviceCustomParameters = x.ReportDeviceCustomParameters
                                            .Select(x => new 
                                            {
                                                x.Id,
                                                DeviceCustomParamterId = x.DeviceCustomParameters.Id,
                                                DeviceCustomParamterName = x.DeviceCustomParameters.Name,
                                                DeviceCustomParamterUomId = x.DeviceCustomParameters.Uoms.Id,
                                                DeviceCustomParamterUomName = x.DeviceCustomParameters.Uoms.Name,
                                                DeviceCustomParamterUomSymbol = x.DeviceCustomParameters.Uoms.Symbol
                                            })
                                            .ToList()
                                    })
                                    .ToList()
                            })
                            .FirstOrDefault();

                        // FirstOrDefault gives null when no report has this Id.
                        if (reportDeviceDetails != null)
                        {
                            // Status holds the whole projected object here, not a message string,
                            // and Error "1" marks success.
                            var responsenotification = new { Error = "1", Status = reportDeviceDetails };
                            string jsonnotification = JsonConvert.SerializeObject(responsenotification);
                            // The body is JSON that was already serialized to a string, so it is
                            // not serialized a second time.
                            return Ok(jsonnotification);
                        }
                        else
                        {
                            var responseerrornotvalid = new { Error = "0", Status = "Invalid Credential" };
                            string jsonerrornotvalid = JsonConvert.SerializeObject(responseerrornotvalid);
                            return BadRequest(jsonerrornotvalid);
                        }                            
                    }
                    // Only a "Digital Monitoring And Analytics" user without action 68 reaches
                    // this point.
                    var responseerrornotpermiion = new { Error = "0", Status = "You Don't Have Permission" };
                    string jsonerrornotpermiion = JsonConvert.SerializeObject(responseerrornotpermiion);
                    return BadRequest(jsonerrornotpermiion);
                }
                // Any other non-null role falls through to this response.
                var responseerror = new { Error = "0", Status = "You Don't Have The Right To Access" };
                string jsonerror = JsonConvert.SerializeObject(responseerror);
                return BadRequest(jsonerror);
            }
            catch (Exception)
            {
                // The exception is discarded, so database and token errors all give the same
                // generic 400.
                var responseerrormain = new { Error = "0", Status = "Something Went Wrong" };
                string jsonerrormain = JsonConvert.SerializeObject(responseerrormain);
                return BadRequest(jsonerrormain);
            }
        }
    }
}
