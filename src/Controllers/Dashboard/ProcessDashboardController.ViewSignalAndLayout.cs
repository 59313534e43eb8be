/*
 * Serves three endpoints that read a process dashboard, publish a device signal over MQTT, and
 * return a dashboard's stored layout. Each one takes the bearer token from the Authorization
 * header, reads its "sub" claim, and gets the caller's role and action ids from
 * UserCustomRoleIdsGetService. A request passes only if the role is one of three named roles, and
 * then only if it is SuperAdmin or holds the endpoint's action id. The view and layout endpoints
 * then query context.ProcessDashboards, and the signal endpoint hands the validated body to
 * MqttSendService.Publish. Every reply is a Newtonsoft-serialized string: Ok with status "1" on
 * success, and BadRequest with status "0" and a message otherwise.
 */
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaMqtt.MQTTDefine;
using PharmaMqtt.Services;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {

        /// <summary>
        /// Returns one dashboard with its device parameters (including unit id, name and symbol),
        /// its custom parameters and its linked users, flattened into plain objects. Callers need
        /// action id 80 unless their role is SuperAdmin.
        /// </summary>
        [HttpGet("ProcessDashboardView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult ProcessDashboardView(long Id)
        {
            // The try covers token parsing as well as the query, so a missing header or an
            // unreadable token ends in the same "Something Went Wrong" reply as a database
            // failure.
            try
            {
                string accessToken = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"];
                string authorizationHeaderValue = authorizationHeader.ToString();
                // The prefix test is case-sensitive, so a header such as "bearer abc" leaves
                // accessToken empty, and ReadJwtToken below then throws into the catch.
                if (!string.IsNullOrEmpty(authorizationHeaderValue) && authorizationHeaderValue.StartsWith("Bearer "))
                {
                    accessToken = authorizationHeaderValue.Substring("Bearer ".Length).Trim();
                }
                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                JwtSecurityToken jsonToken = handler.ReadJwtToken(accessToken);
                // If the token has no "sub" claim, id is null, and that null is passed straight to
                // both service lookups.
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleData = UserCustomRoleIdsGetService.GetRole(id);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(id);
                // Only a null role is rejected here, and this check runs before any role name is
                // compared.
                if (roleData == null)
                {
                    var errorMessageResult = new
                    {
                        status = "0",
                        message = "Not Authorized"
                    };
                    string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                    return BadRequest(errorMessageResultDataJson);
                }

                // Any role outside these three names gets "You Don't Have The Right To Access",
                // even if its action ids include 80.
                if (roleData == "SuperAdmin" || roleData == "Monitoring System" || roleData == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check. For example, a "Monitoring System" caller
                    // whose action ids are {5, 6} lacks 80 and gets "You Don't Have Permission".
                    if (roleData == "SuperAdmin" || Actions.Contains(80))
                    {
                        #region get process dashboard data from database

                        // check id
                        if (Id <= 0)
                        {
                            // Zero and negative ids are turned away before any database call, with
                            // the same message a missing row gets further down.
                            var errorMessageResult = new
                            {
                                status = "0",
                                message = "Invalid Credential"
                            };
                            string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                            return BadRequest(errorMessageResultDataJson);
                        }

                        // The Include calls load the parameter collections with their units and the
                        // user collections in the same query. Without them, the projections below
                        // would see unloaded navigation collections.
                        var data = context.ProcessDashboards
                                .Include(x => x.ProcessDashboardDeviceParameters)
                                .ThenInclude(x => x.Uoms)
                                .Include(x => x.ProcessDashboardDeviceCustomParameters)
                                .Include(x => x.ApplicationUserProcessDashboards)
                                .ThenInclude(x => x.ApplicationUsers)
                                .Where(x => x.Id == Id).FirstOrDefault();


                        // A positive id that matches no row also returns "Invalid Credential", so
                        // the caller cannot tell a bad id from an absent dashboard.
                        if (data != null)
                        {
                            // Uoms is read with ?., so a parameter with no unit gives null UomId,
                            // UomName and UomSymbol instead of failing. The user Id is read
                            // through the IdentityUser<string> cast, which selects the Id declared
                            // on that base type.
                            var dataResult = new
                            {
                                Id = data.Id,
                                Name = data.Name,
                                ProcessDashboardDeviceParameter = data.ProcessDashboardDeviceParameters.Select(x => new
                                {
                                    Id = x.Id,
                                    DeviceParameterId = x.DeviceParameterId,
                                    UomId = x.Uoms?.Id,
                                    UomName = x.Uoms?.Name,
                                    UomSymbol = x.Uoms?.Symbol
                                }).ToList(),
                                ProcessDashboardDeviceCustomParameter = data.ProcessDashboardDeviceCustomParameters.Select(x => new
                                {
                                    Id = x.Id,
                                    DeviceCustomParameterId = x.DeviceCustomParameterId
                                }).ToList(),
                                ApplicationUserProcessDashboard = data.ApplicationUserProcessDashboards.Select(x => new
                                {
                                    Id = x.Id,
                                    ApplicationUsersId = ((IdentityUser<string>)x.ApplicationUsers).Id,
                                    ApplicationUsersName = x.ApplicationUsers.Name
                                }).ToList()
                            };

                            // Newtonsoft keeps property names as written, so success replies carry
                            // "Status" with a capital S while every error reply carries lowercase
                            // "status". Clients reading both must handle each spelling.
                            var response = new
                            {
                                Status = "1",
                                responseData = dataResult

                            };

                            // The JSON is built here and passed to Ok as a string, so the response
                            // body is this exact text rather than an object for ASP.NET Core's
                            // output formatter to serialize.
                            string responseJson = JsonConvert.SerializeObject(response);
                            return Ok(responseJson);
                        }
                        else
                        {
                            var errorMessageResult = new
                            {
                                status = "0",
                                message = "Invalid Credential"

                            };

                            string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                            return BadRequest(errorMessageResultDataJson);
                        }
                        #endregion
                    }
                    else
                    {
                        var errorMessageResult = new
                        {
                            status = "0",
                            message = "You Don't Have Permission"
                        };
                        string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                        return BadRequest(errorMessageResultDataJson);
                    }
                }
                else
                {
                    var errorMessageResult = new
                    {
                        status = "0",
                        message = "You Don't Have The Right To Access"
                    };
                    string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                    return BadRequest(errorMessageResultDataJson);

                }
            }
            catch (Exception)
            {
                // Any exception thrown in the try, including one from the token handler, the role
                // service or Entity Framework, is replaced by this fixed message, and its detail
                // is discarded.
                var errorMessageResult = new
                {
                    status = "0",
                    message = "Something Went Wrong"
                };
                string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                return BadRequest(errorMessageResultDataJson);
            }
        }

        /// <summary>
        /// Accepts a device parameter id, a value and a timestamp, and publishes them through
        /// MqttSendService. Callers need action id 6 unless their role is SuperAdmin.
        /// </summary>
        [HttpPost("MqttSignalReceive")]
        [Authorize(Policy = "ApiUser")]

        public async Task<IActionResult> MqttSignalReceive([FromBody] SystemMqttReceive SystemMqttReceive)
        {
            // The body is validated before the token is read. An invalid body therefore gets its
            // validation message even when the caller would fail the role checks.
            var validator = new SystemMqttReceive.SystemMqttReceiveValidator();
            var validationResult = validator.Validate(SystemMqttReceive);
            if (validationResult.IsValid)
            {
                try
                {
                    string accessToken = string.Empty;
                    string authorizationHeader = Request.Headers["Authorization"].ToString();
                    // As in the other endpoints, an absent or differently cased prefix leaves the
                    // token empty, and the parse below throws into the catch.
                    if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                    {
                        accessToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                    }
                    JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                    JwtSecurityToken jsonToken = handler.ReadJwtToken(accessToken);
                    var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var roleData = UserCustomRoleIdsGetService.GetRole(id);
                    var Actions = UserCustomRoleIdsGetService.GetActionIds(id);
                    if (roleData == null)
                    {
                        var errorMessageResult = new
                        {
                            status = "0",
                            message = "Not Authorized"
                        };
                        string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                        return BadRequest(errorMessageResultDataJson);
                    }

                    if (roleData == "SuperAdmin" || roleData == "Monitoring System" || roleData == "Digital Monitoring And Analytics")
                    {
                        // The same role gate as the view endpoint, but it checks action id 6
                        // instead of 80.
                        if (roleData == "SuperAdmin" || Actions.Contains(6))
                        {
                            // The three validated fields are passed to Publish as they are. An
                            // exception from Publish goes to the catch, so "Send Successfully" is
                            // returned only after Publish has returned normally.
                            MqttSendService.Publish(SystemMqttReceive.DeviceParameterId, SystemMqttReceive.Value, SystemMqttReceive.DateTime);

                            var responseData = new
                            {
                                status = "1",
                                message = "Send Successfully"
                            };
                            string responseJson = JsonConvert.SerializeObject(responseData);
                            return Ok(responseJson);
                        }
                        else
                        {
                            var errorMessageResult = new
                            {
                                status = "0",
                                message = "You Don't Have Permission"
                            };
                            string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                            return BadRequest(errorMessageResultDataJson);
                        }
                    }
                    else
                    {
                        var errorMessageResult = new
                        {
                            status = "0",
                            message = "You Don't Have The Right To Access"
                        };
                        string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                        return BadRequest(errorMessageResultDataJson);

                    }
                }
                catch
                {
                    // This bare catch swallows every exception, so a failed publish and an
                    // unreadable token produce the same reply.
                    var errorMessageResult = new
                    {
                        status = "0",
                        message = "Something Went Wrong"
                    };
                    string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                    return BadRequest(errorMessageResultDataJson);
                }
            }
            else
            {
                // FluentValidation sets IsValid false only when Errors is non-empty, so firstError
                // is not null here. Only the first message is returned, and any further failures
                // are dropped.
                var firstError = validationResult.Errors.FirstOrDefault();
                var errorMessageResult = new
                {
                    status = "0",
                    message = firstError.ErrorMessage
                };
                string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                return BadRequest(errorMessageResultDataJson);
            }

        }


        /// <summary>
        /// Returns a dashboard's id, name and stored layout. Callers need action id 5 unless their
        /// role is SuperAdmin, and the role checks match the other two endpoints.
        /// </summary>
        [HttpGet("GetProcessDashboardLayout/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult GetProcessDashboardLayout(long Id)
        {
            try
            {
                string accessToken = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"];
                string authorizationHeaderValue = authorizationHeader.ToString();
                if (!string.IsNullOrEmpty(authorizationHeaderValue) && authorizationHeaderValue.StartsWith("Bearer "))
                {
                    accessToken = authorizationHeaderValue.Substring("Bearer ".Length).Trim();
                }
                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                JwtSecurityToken jsonToken = handler.ReadJwtToken(accessToken);
                var id = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleData = UserCustomRoleIdsGetService.GetRole(id);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(id);
                if (roleData == null)
                {
                    var errorMessageResult = new
                    {
                        status = "0",
                        message = "Not Authorized"
                    };
                    string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                    return BadRequest(errorMessageResultDataJson);
                }

                if (roleData == "SuperAdmin" || roleData == "Monitoring System" || roleData == "Digital Monitoring And Analytics")
                {
                    // Action id 5 gates this endpoint, so a caller may hold layout access without
                    // view access (80), or the reverse.
                    if (roleData == "SuperAdmin" || Actions.Contains(5))
                    {
                        #region get layout from processDashboard table database

                        // check id whether it is 0 or negative
                        if (Id <= 0)
                        {
                            // Zero and negative ids are rejected before the query, with the same
                            // message as a missing row.
                            var errorMessageResult = new
                            {
                                status = "0",
                                message = "Invalid Credential"
                            };
                            string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                            return BadRequest(errorMessageResultDataJson);
                        }

                        // No Include is needed, because only scalar columns of the dashboard row
                        // are read below.
                        var data = context.ProcessDashboards.Where(x => x.Id == Id).FirstOrDefault();

                        if (data != null)
                        {
                            // Layout is copied as stored and serialized along with the id and
                            // name. Nothing here parses or checks its content.
                            var dataResult = new
                            {
                                Id = data.Id,
                                Name = data.Name,
                                Layout = data.Layout
                            };

                            var response = new
                            {
                                Status = "1",
                                responseData = dataResult

                            };
                            string responseJson = JsonConvert.SerializeObject(response);
                            return Ok(responseJson);
                        }
                        else
                        {
                            // A positive id with no matching dashboard gets the same "Invalid
                            // Credential" reply as a non-positive id.
                            var errorMessageResult = new
                            {
                                status = "0",
                                message = "Invalid Credential"

                            };

                            string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                            return BadRequest(errorMessageResultDataJson);
                        }
                        #endregion
                    }
                    else
                    {
                        var errorMessageResult = new
                        {
                            status = "0",
                            message = "You Don't Have Permission"
                        };
                        string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                        return BadRequest(errorMessageResultDataJson);
                    }
                }
                else
                {
                    var errorMessageResult = new
                    {
                        status = "0",
                        message = "You Don't Have The Right To Access"
                    };
                    string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                    return BadRequest(errorMessageResultDataJson);

                }
            }
            catch (Exception)
            {
                // As in the view endpoint, a failure anywhere in the try, from the token parse to
                // the query, collapses into this one generic message.
                var errorMessageResult = new
                {
                    status = "0",
                    message = "Something Went Wrong"
                };
                string errorMessageResultDataJson = JsonConvert.SerializeObject(errorMessageResult);
                return BadRequest(errorMessageResultDataJson);
            }
        }
    }
}
