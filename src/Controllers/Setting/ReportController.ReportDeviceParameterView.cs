/*
 * Looks up one report device parameter by id and returns it as a JSON string, after checking who
 * the caller is. The caller's user id comes from the "sub" claim of the bearer token, and
 * UserCustomRoleIdsGetService turns it into a role and a set of action ids. Only SuperAdmin, or
 * Digital Monitoring And Analytics holding action 69, reaches the database query. Every reply is
 * serialized by hand, with Status "1" for success and Status "0" plus a message for every
 * rejection or error, each sent as 400 Bad Request.
 */
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using Newtonsoft.Json;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {

        /// <summary>
        /// The route segment binds to Id, and the ApiUser policy must pass before the body runs.
        /// </summary>
        [HttpGet("ReportDeviceParameterView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult ReportDeviceParameterView(long Id)
        {
            try
            {
                #region "Auth"
                // Stays empty when the header is missing or lacks the "Bearer " prefix, so the
                // next read gets an empty string.
                string token = string.Empty;
                var Header = Request.Headers["Authorization"];
                string authorizationHeader = Header.ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken throws on an empty or malformed token, and the outer catch turns
                // that into "Something Went Wrong".
                var jwtToken = handler.ReadJwtToken(token);
                // When there is no "sub" claim, User_Id is null and is passed to the role and
                // action lookups as null.
                var User_Id = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(User_Id);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(User_Id);
                #endregion
                // A null role is the only case reported as "Not Authorized", before any role name
                // is compared.
                if (role == null)
                {
                    var Reply2 = new
                    {
                        Status = "0",
                        Message = "Not Authorized"
                    };
                    var Convert2 = JsonConvert.SerializeObject(Reply2);
                    return BadRequest(Convert2);
                }
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check, while Digital Monitoring And Analytics
                    // needs 69 among ActionIds; for example, ActionIds {12, 69} passes and {12}
                    // gets "You Don't Have Permission".
                    if (role == "SuperAdmin" || ActionIds.Contains(69))
                    {
                        // Ids of zero or below are rejected here, so they never reach the query.
                        if (Id <= 0)
                        {
                            var Reply2 = new
                            {
                                Status = "0",
                                Message = "Invalid Credential"
                            };
                            var Convert2 = JsonConvert.SerializeObject(Reply2);
                            return BadRequest(Convert2);
                        }

                       
                        // Entity Framework builds this projection into a query, following
                        // ReportDevices to its report, that report's user and its device, and
                        // DeviceParameters to its name. UomsCount and the nested Uoms list come
                        // from the same ReportDeviceParameterUoms rows.
                        var ReportDeviceParameter = context.ReportDeviceParameters
                        .Where(x => x.Id == Id)
                        .Select(x => new
                        {
                            x.Id,                             
                            ReportId = x.ReportDevices.Reports.Id,
                            ReportName = x.ReportDevices.Reports.Name,
                            ApplicationUserId = x.ReportDevices.Reports.ApplicationUsers.Id,
                            ApplicationUserName = x.ReportDevices.Reports.ApplicationUsers.Name,
                            DeviceId = x.ReportDevices.Devices.Id,
                            DeviceName = x.ReportDevices.Devices.Name,
                            DeviceParameterId = x.DeviceParameters.Id,   
                            DeviceParameterName = x.DeviceParameters.Name,
                            UomsCount = x.ReportDeviceParameterUoms.Count(),
                            Uoms = x.ReportDeviceParameterUoms.Select(x=>new 
                            {
                                Id = x.Id,
                                UomId = x.Uoms.Id,
                                UomName =   x.Uoms.Name,
                                UomSymbol = x.Uoms.Symbol
                            }).ToList()
                        })
                        .ToList();

                        // ToList returns a list, so Data is a JSON array; when no row has this Id
                        // it is an empty array, still sent with Status "1".
                        if (ReportDeviceParameter != null)
                        {
                            var Rep = new
                            {
                                Status = "1",
                                Data = ReportDeviceParameter,
                            };
                            var ReplyS = JsonConvert.SerializeObject(Rep);
                            return Ok(ReplyS);
                        }
                        else
                        {
                            var ReplyB = new
                            {
                                Status = "0",
                                Message = "Invalid Credential"
                            };
                            var ConvertB = JsonConvert.SerializeObject(ReplyB);
                            return BadRequest(ConvertB);
                        }
                    }
                    else
                    {
                        var Reply2 = new
                        {
                            Status = "0",
                            Message = "You Don't Have Permission"
                        };
                        var Convert2 = JsonConvert.SerializeObject(Reply2);
                        return BadRequest(Convert2);
                    }
                }
                else
                {
                        // Any non-null role other than the two accepted ones ends here.
                        var ReplyError = new
                        {
                            Status = "0",
                            Message = "You Don't Have The Right To Access"
                        };
                        var ConvertError = JsonConvert.SerializeObject(ReplyError);
                        return BadRequest(ConvertError);
                    }
            }
            catch (Exception)
            {
                // Any exception in the try block, from token parsing to the query, gives this one
                // generic reply, with no detail sent to the client.
                var Reply6 = new
                {
                    Status = "0",
                    Message = "Something Went Wrong"
                };
                var Convert6 = JsonConvert.SerializeObject(Reply6);
                return BadRequest(Convert6);
            }
        }                 
    }
}
