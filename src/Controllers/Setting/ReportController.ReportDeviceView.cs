/*
 * Serves a read-only GET endpoint that returns one report-device record. The record includes its
 * report, the report's user, the device, the selected device parameters with their units, and the
 * custom parameters with their single unit. The caller's bearer token is decoded to get its "sub"
 * claim, which is used to look up a role name and a set of action ids. Only SuperAdmin, or Digital
 * Monitoring And Analytics holding action 69, reach the query. Each response is JSON text built
 * with Newtonsoft and wrapped in Ok or BadRequest, and every failure path carries Status "0" and a
 * message.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        #region Read

        /// <summary>
        /// The "ApiUser" policy runs before the body, and the body then applies its own role and
        /// action checks on top of it.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("ReportDeviceView/{Id}")]
        public IActionResult ReportDeviceView(long Id)
        {
            // Any exception below ends in "Something Went Wrong". That includes ReadJwtToken
            // throwing when apiKey stays empty because the header lacks the "Bearer " prefix.
            try
            {
                // Retrieve the token from the "Authorization" header
                var apiKey = string.Empty;

                var data = Request.Headers["Authorization"];
                string authorizationHeader = data.ToString();

                // Check if the authorization header is not null or empty
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    // Extract only the token part by removing the "Bearer" prefix
                    apiKey = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var token = tokenHandler.ReadJwtToken(apiKey);
                // userId is null when the token has no "sub" claim, and it is passed to both
                // lookups as it is.
                var userId = token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Retrieving CustomRoleIds
                var CustomRoleIds = UserCustomRoleIdsGetService.GetRole(userId);
                var customActionRoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);

                // A null role means the user has no role to check, so the request stops here
                // before any permission logic.
                if (CustomRoleIds == null)
                {
                    var resultValue = new { Status = "0", Message = "Not Authorized" };

                    var resultString = JsonConvert.SerializeObject(resultValue);
                    return BadRequest(resultString);
                }

                // SuperAdmin, or Digital Monitoring And Analytics with action 69, has read access
                if (CustomRoleIds == "SuperAdmin" || CustomRoleIds == "Digital Monitoring And Analytics")
                {
                    // The || short-circuits, so SuperAdmin never consults the action ids. For
                    // example, a Digital Monitoring And Analytics user with actions {12, 69}
                    // passes, while one with only {12} gets "You Don't Have Permission".
                    if (CustomRoleIds == "SuperAdmin" || customActionRoleIds.Contains(69))
                    {
                        // Ids of zero or below are rejected before the database is queried,
                        // reusing the "Invalid Credential" message.
                        if (Id <= 0)
                        {
                            var resultValue = new { Status = "0", Message = "Invalid Credential" };

                            var resultString = JsonConvert.SerializeObject(resultValue);
                            return BadRequest(resultString);
                        }

                        // Create Query
                        var query = context.ReportDevices.Where(x => x.Id == Id)
                            .Select(x => new
                            {
                                Id = x.Id,
                                ReportId = x.Reports.Id,
                                ReportName = x.Reports.Name,
                                ApplicationUserId = x.Reports.ApplicationUsers.Id,
                                ApplicationUserName = x.Reports.ApplicationUsers.Name,
                                DeviceId = x.Devices.Id,
                                DeviceName = x.Devices.Name,
                                DeviceParametersCount = x.ReportDeviceParameters.Count(),
                                DeviceParameters = x.ReportDeviceParameters.Select(x => new
                                {
                                    Id = x.Id,
                                    DeviceParameterId = x.DeviceParameters.Id,
                                    DeviceParameterName = x.DeviceParameters.Name,
                                    UomsCount = x.ReportDeviceParameterUoms.Count(),
                                    Uoms = x.ReportDeviceParameterUoms.Select(x => new
                                    {
                                        Id = x.Id,
                                        UomId = x.Uoms.Id,
                                        UomName = x.Uoms.Name,
                                        UomSymbol = x.Uoms.Symbol
                                    }).ToList()
                                }).ToList(),
                                DeviceCustomParametersCount = x.ReportDeviceCustomParameters.Count(),
                                DeviceCustomParameters = x.ReportDeviceCustomParameters.Select(x => new
                                {
                                    Id = x.Id,
                                    DeviceCustomParameterId = x.DeviceCustomParameters.Id,
                                    DeviceCustomParameterName = x.DeviceCustomParameters.Name,
                                    DeviceCustomParameterUomId = x.DeviceCustomParameters.Uoms.Id,
                                    DeviceCustomParameterUomName = x.DeviceCustomParameters.Uoms.Name,
                                    DeviceCustomParameterUomSymbol = x.DeviceCustomParameters.Uoms.Symbol
                                }).ToList()
                            }).ToList();

                        // Check Query
                        if (query != null)
                        {
                            // Configure the result output
                            var resultValue = new { status = "1", query };
                            // The success payload uses a lowercase "status" key while failures use
                            // "Status", so clients reading both must match each casing. "query" is
                            // a list, even though at most the rows matching Id are selected.
                            var resultString = JsonConvert.SerializeObject(resultValue);

                            // The body is already-serialized JSON text, so the framework sends a
                            // string rather than re-serializing an object.
                            return Ok(resultString);
                        }

                        // Data not found response
                        var resultValue1 = new { Status = "0", Message = "Invalid Credential" };
                        var resultString1 = JsonConvert.SerializeObject(resultValue1);
                        return BadRequest(resultString1);
                    }

                    // Missing action permission response
                    var resultValue2 = new { Status = "0", Message = "You Don't Have Permission" };
                    // Reached only by the Digital Monitoring And Analytics role when action 69 is
                    // absent from its action ids.
                    var resultString2 = JsonConvert.SerializeObject(resultValue2);
                    return BadRequest(resultString2);
                }

                // Role not allowed response
                var resultValue3 = new { Status = "0", Message = "You Don't Have The Right To Access" };
                // Reached by any non-null role other than the two allowed names.
                var resultString3 = JsonConvert.SerializeObject(resultValue3);
                return BadRequest(resultString3);

            }
            catch (Exception)
            {
                // The exception is discarded, so the caller sees the same message whatever failed.
                var resultValue = new { Status = "0", Message = "Something Went Wrong" };

                var resultString = JsonConvert.SerializeObject(resultValue);
                return BadRequest(resultString);
            }
        }


        #endregion
    }
}
