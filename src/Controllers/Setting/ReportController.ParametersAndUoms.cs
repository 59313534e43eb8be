/*
 * Links device parameters, device custom parameters and parameter units of measure to report
 * devices over HTTP, and removes a unit-of-measure link. Each endpoint reads the user id from the
 * bearer token's "sub" claim and looks up that user's role and action ids. It admits SuperAdmin,
 * or a "Digital Monitoring And Analytics" user who holds action id 69, and then works on the
 * shared EF Core context. The three create-update actions first run the DTO's nested
 * FluentValidation validator, then insert when the DTO Id is null and update otherwise. Each
 * change goes through the operations logger before SaveChanges, and every reply is a Json.NET
 * string with opr "1" for success or "0" plus a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using PharmaApi.Dtos.Reporting;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Services;

using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using PharmaCommon.Models.Reporting;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// Creates or updates one link between a report device and a device parameter. Checks run
        /// in a fixed order: body validation, then token and role, then action id, and finally the
        /// Id choice between insert and update. Every refusal returns 400 with opr "0" and a
        /// message naming the step that stopped it.
        /// </summary>
        [HttpPost("ReportDeviceParameterCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceParameterCreateUpdate([FromBody] ReportDeviceParameterDto ReportDeviceParameterDto)
        {
            // Only the validation-failure branch assigns this. Every other path returns directly
            // from inside the try or the catch.
            IActionResult res;

            // The validator is a nested type of the DTO and is built fresh for each request. Its
            // rules decide which bodies get as far as the token and database steps.
            ReportDeviceParameterDto.ReportDeviceParameterDtoValidator lReportDeviceParameterDtoValidator = new ReportDeviceParameterDto.ReportDeviceParameterDtoValidator();
            ValidationResult lValidationResult = lReportDeviceParameterDtoValidator.Validate(ReportDeviceParameterDto);
            if (lValidationResult.IsValid == true)
            {
                try
                {
                    string token = string.Empty;
                    // A missing header gives null here. A header without the exact, case-sensitive
                    // "Bearer " prefix leaves token as the empty string.
                    string authorizationHeader = Request.Headers["Authorization"];
                    if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                    {
                        token = authorizationHeader.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    // An empty or malformed token string makes ReadJwtToken throw. That lands in
                    // the catch and returns "Something Went Wrong", not "Not Authorized".
                    var jwtToken = handler.ReadJwtToken(token);
                    // userId is null when the token carries no "sub" claim, and it is passed to
                    // both lookups unchanged.
                    var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var role = UserCustomRoleIdsGetService.GetRole(userId);
                    // The action ids are fetched before the role is checked, so both lookups run
                    // even for users refused on the next line.
                    var actins = UserCustomRoleIdsGetService.GetActionIds(userId);

                    // A null role is refused here before the role-name comparisons below are
                    // reached.
                    if (role == null)
                    {
                        var Res = new { opr = "0", msg = "Not Authorized" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                    // The gate has two levels: the role must be one of these two exact names, and
                    // any role other than SuperAdmin must also hold action id 69. For example, a
                    // "Digital Monitoring And Analytics" user with action ids {12, 40} gets "You
                    // Don't Have Permission". A user with any other role name gets "You Don't Have
                    // The Right To Access".
                    if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                    {
                        if (role == "SuperAdmin" || actins.Contains(69))
                        {
                            // A null Id selects insert, and any value selects update of the row
                            // with that key.
                            if (ReportDeviceParameterDto.Id == null)
                            {
                                // Gathers every DeviceParameterId already linked to this
                                // ReportDeviceId so the same pair cannot be added twice. For
                                // example, if report device 5 already holds parameter 12, posting
                                // 5/12 returns "Already Added" while posting 5/13 inserts a new
                                // row.
                                var idlist = context.ReportDeviceParameters.Where(x => x.ReportDeviceId == ReportDeviceParameterDto.ReportDeviceId).Select(x => x.DeviceParameterId).ToList();
                                if (idlist.Contains(ReportDeviceParameterDto.DeviceParameterId))
                                {
                                 
                                    var Res1 = new { opr = "0", msg = "Already Added" };
                                    string output1 = JsonConvert.SerializeObject(Res1);
                                    return BadRequest(output1);
                                }
                                // Only the two foreign ids are copied and Id is left unset. The Id
                                // sent back is read after SaveChanges.
                                var ReportDeviceParameter = new ReportDeviceParameter()
                                {

                                    ReportDeviceId = ReportDeviceParameterDto.ReportDeviceId,
                                    DeviceParameterId = ReportDeviceParameterDto.DeviceParameterId,



                                };

                                context.ReportDeviceParameters.Add(ReportDeviceParameter);
                                // DetectChanges brings the tracker up to date before the context
                                // is handed to the operations logger. The logger runs before
                                // SaveChanges, so the new row is still tracked as Added when the
                                // context reaches it.
                                context.ChangeTracker.DetectChanges();                        
                                   
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                              

                                // Because Id is read after SaveChanges, a key generated by the
                                // database appears in the reply.
                                var Res = new { opr = "1", msg = "Report Device Parameter Created", Id = ReportDeviceParameter.Id };
                                string output = JsonConvert.SerializeObject(Res);
                                return Ok(output);
                            }
                            else
                            {
                                // The row is looked up by primary key and comes back tracked, so
                                // the two assignments below are what SaveChanges writes.
                                var ReportDeviceParameter = context.ReportDeviceParameters.Where(x => x.Id==ReportDeviceParameterDto.Id).FirstOrDefault();
                                if (ReportDeviceParameter != null)
                                {
                                    ReportDeviceParameter.ReportDeviceId = ReportDeviceParameterDto.ReportDeviceId;
                                    ReportDeviceParameter.DeviceParameterId = ReportDeviceParameterDto.DeviceParameterId;


                                    // Update marks the whole entity Modified, so both foreign ids
                                    // are written even when their values did not change.
                                    context.ReportDeviceParameters.Update(ReportDeviceParameter);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var Res = new { opr = "1", msg = "Report Device Parameter Updated", Id = ReportDeviceParameter.Id };
                                    string output = JsonConvert.SerializeObject(Res);
                                    return Ok(output);
                                }
                                else
                                {
                                    // An Id that matches no row is reported with this message, the
                                    // same text the delete action uses for a missing row.
                                    var Res = new { opr = "0", msg = "Invalid Credential" };
                                    string output = JsonConvert.SerializeObject(Res);
                                    return BadRequest(output);
                                }
                            }
                        }
                        else
                        {
                            var Res = new { opr = "0", msg = "You Don't Have Permission" };
                            string output = JsonConvert.SerializeObject(Res);
                            return BadRequest(output);
                        }
                    }
                    else
                    {
                        var Res = new { opr = "0", msg = "You Don't Have The Right To Access" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                }
                catch
                {
                    // Any exception from token parsing, the role lookups or the database ends
                    // here. The exception is dropped and the client sees only this fixed message.
                    var Res = new { opr = "0", msg = "Something Went Wrong" };
                    string output = JsonConvert.SerializeObject(Res);
                    return BadRequest(output);
                }

            }
            else
            {
                // Only the first validation error is sent back, even when several rules failed.
                var Errors = lValidationResult.Errors.FirstOrDefault();
                var Res = new { opr = "0", msg = Errors.ErrorMessage };
                string output = JsonConvert.SerializeObject(Res);
                res = BadRequest(output);
            }
            return res;



        }
        /// <summary>
        /// Works the same way as ReportDeviceParameterCreateUpdate but for custom parameters. The
        /// duplicate rule is on the pair ReportDeviceId and DeviceCustomParameterId, and access
        /// needs the same role names and action id 69.
        /// </summary>
        [HttpPost("ReportDeviceCustomParameterCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceCustomParameterCreateUpdate([FromBody] ReportDeviceCustomParameterDto ReportDeviceCustomParameterDto)
        {
            // This is assigned only when validation fails; the success and error paths inside the
            // try return early.
            IActionResult res;

            ReportDeviceCustomParameterDto.ReportDeviceCustomParameterDtoValidator lReportDeviceCustomParameterDtoValidator = new ReportDeviceCustomParameterDto.ReportDeviceCustomParameterDtoValidator();
            ValidationResult lValidationResult = lReportDeviceCustomParameterDtoValidator.Validate(ReportDeviceCustomParameterDto);
            if (lValidationResult.IsValid == true)
            {
                try
                {
                    string token = string.Empty;
                    string authorizationHeader = Request.Headers["Authorization"];
                    // Without the exact "Bearer " prefix the token stays empty, and the parse
                    // below throws into the catch.
                    if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                    {
                        token = authorizationHeader.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    var jwtToken = handler.ReadJwtToken(token);
                    var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var role = UserCustomRoleIdsGetService.GetRole(userId);
                    var actins = UserCustomRoleIdsGetService.GetActionIds(userId);

                    if (role == null)
                    {
                        var Res = new { opr = "0", msg = "Not Authorized" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                    if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                    {
                        // A SuperAdmin skips the action-id test, while the other allowed role
                        // needs 69 in its list.
                        if (role == "SuperAdmin" || actins.Contains(69))
                        {
                            if (ReportDeviceCustomParameterDto.Id == null)
                            {
                                // Lists the custom parameter ids already linked to this report
                                // device. For example, existing links {3, 8} make a post for id 8
                                // return "Already Added", while id 9 is inserted.
                                var idlist = context.ReportDeviceCustomParameters.Where(x => x.ReportDeviceId == ReportDeviceCustomParameterDto.ReportDeviceId).Select(x=> x.DeviceCustomParameterId).ToList();
                                if (idlist.Contains(ReportDeviceCustomParameterDto.DeviceCustomParameterId))
                                {

                                    var Res1 = new { opr = "0", msg = "Already Added" };
                                    string output1 = JsonConvert.SerializeObject(Res1);
                                    return BadRequest(output1);
                                }
                                var ReportDeviceCustomParameter = new ReportDeviceCustomParameter()
                                {

                                    ReportDeviceId = ReportDeviceCustomParameterDto.ReportDeviceId,
                                    DeviceCustomParameterId = ReportDeviceCustomParameterDto.DeviceCustomParameterId,



                                };

                                context.ReportDeviceCustomParameters.Add(ReportDeviceCustomParameter);
                                // The tracker is synced, then the logger receives the context, and
                                // only after that is the new row saved.
                                context.ChangeTracker.DetectChanges();

                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();



                                // The reply carries the key read back after SaveChanges.
                                var Res = new { opr = "1", msg = "Report Device Custom Parameter Created", Id = ReportDeviceCustomParameter.Id };
                                string output = JsonConvert.SerializeObject(Res);
                                return Ok(output);
                            }
                            else
                            {
                                // A missing row falls through to "Invalid Credential". A found row
                                // is tracked, so editing its fields is enough to queue the update.
                                var ReportDeviceCustomParameter = context.ReportDeviceCustomParameters.Where(x => x.Id == ReportDeviceCustomParameterDto.Id).FirstOrDefault();
                                if (ReportDeviceCustomParameter != null)
                                {
                                    ReportDeviceCustomParameter.ReportDeviceId = ReportDeviceCustomParameterDto.ReportDeviceId;
                                    ReportDeviceCustomParameter.DeviceCustomParameterId = ReportDeviceCustomParameterDto.DeviceCustomParameterId;


                                    // Both foreign ids are overwritten with the DTO values before
                                    // the log and the save.
                                    context.ReportDeviceCustomParameters.Update(ReportDeviceCustomParameter);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var Res = new { opr = "1", msg = "Report Device Custom Parameter Updated", Id = ReportDeviceCustomParameter.Id };
                                    string output = JsonConvert.SerializeObject(Res);
                                    return Ok(output);
                                }
                                else
                                {
                                    var Res = new { opr = "0", msg = "Invalid Credential" };
                                    string output = JsonConvert.SerializeObject(Res);
                                    return BadRequest(output);
                                }
                            }
                        }
                        else
                        {
                            var Res = new { opr = "0", msg = "You Don't Have Permission" };
                            string output = JsonConvert.SerializeObject(Res);
                            return BadRequest(output);
                        }
                    }
                    else
                    {
                        var Res = new { opr = "0", msg = "You Don't Have The Right To Access" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                }
                catch
                {
                    // All failures inside the try, including an empty token, are reduced to this
                    // one message.
                    var Res = new { opr = "0", msg = "Something Went Wrong" };
                    string output = JsonConvert.SerializeObject(Res);
                    return BadRequest(output);
                }

            }
            else
            {
                // The first failing rule's message becomes msg; the rest are not reported.
                var Errors = lValidationResult.Errors.FirstOrDefault();
                var Res = new { opr = "0", msg = Errors.ErrorMessage };
                string output = JsonConvert.SerializeObject(Res);
                res = BadRequest(output);
            }
            return res;



        }
        /// <summary>
        /// Creates or updates a unit-of-measure link. This link hangs off a report-device parameter
        /// row, keyed by ReportDeviceParameterId, rather than off a report device. Access checks
        /// and the choice between insert and update match the other two create-update actions.
        /// </summary>
        [HttpPost("ReportDeviceParameterUomCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceParameterUomCreateUpdate([FromBody] ReportDeviceParameterUomDto ReportDeviceParameterUomDto)
        {
            IActionResult res;

            ReportDeviceParameterUomDto.ReportDeviceParameterUomDtoValidator lReportDeviceParameterUomDtoValidator = new ReportDeviceParameterUomDto.ReportDeviceParameterUomDtoValidator();
            ValidationResult lValidationResult = lReportDeviceParameterUomDtoValidator.Validate(ReportDeviceParameterUomDto);
            if (lValidationResult.IsValid == true)
            {
                try
                {
                    string token = string.Empty;
                    string authorizationHeader = Request.Headers["Authorization"];
                    // A header that does not start with "Bearer " leaves the token empty, and the
                    // read that follows throws.
                    if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                    {
                        token = authorizationHeader.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    var jwtToken = handler.ReadJwtToken(token);
                    var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var role = UserCustomRoleIdsGetService.GetRole(userId);
                    var actins = UserCustomRoleIdsGetService.GetActionIds(userId);

                    if (role == null)
                    {
                        var Res = new { opr = "0", msg = "Not Authorized" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                    if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                    {
                        // Action id 69 grants this action to the non-SuperAdmin role, just as it
                        // does for the parameter links.
                        if (role == "SuperAdmin" || actins.Contains(69))
                        {
                            if (ReportDeviceParameterUomDto.Id == null)
                            {
                                // Lists the unit ids already attached to this report-device
                                // parameter row. For example, if row 21 already has unit 4,
                                // posting 21/4 returns "Already Added" while 21/6 is inserted.
                                var idlist = context.ReportDeviceParameterUoms.Where(x => x.ReportDeviceParameterId == ReportDeviceParameterUomDto.ReportDeviceParameterId).Select(x => x.DeviceParameterUomId).ToList();
                                if (idlist.Contains(ReportDeviceParameterUomDto.DeviceParameterUomId))
                                {

                                    var Res1 = new { opr = "0", msg = "Already Added" };
                                    string output1 = JsonConvert.SerializeObject(Res1);
                                    return BadRequest(output1);
                                }
                                var ReportDeviceParameterUom = new ReportDeviceParameterUom()
                                {

                                    ReportDeviceParameterId = ReportDeviceParameterUomDto.ReportDeviceParameterId,
                                    DeviceParameterUomId = ReportDeviceParameterUomDto.DeviceParameterUomId,



                                };

                                context.ReportDeviceParameterUoms.Add(ReportDeviceParameterUom);
                                // Syncing the tracker before the logger runs means the added unit
                                // link is visible in the context it receives.
                                context.ChangeTracker.DetectChanges();

                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();



                                // The returned Id is the key of the newly saved unit link.
                                var Res = new { opr = "1", msg = "Report Device Parameter Uom Created", Id = ReportDeviceParameterUom.Id };
                                string output = JsonConvert.SerializeObject(Res);
                                return Ok(output);
                            }
                            else
                            {
                                // The row is found by key, and a missing key gives "Invalid
                                // Credential".
                                var ReportDeviceParameterUom = context.ReportDeviceParameterUoms.Where(x => x.Id == ReportDeviceParameterUomDto.Id).FirstOrDefault();
                                if (ReportDeviceParameterUom != null)
                                {
                                    ReportDeviceParameterUom.ReportDeviceParameterId = ReportDeviceParameterUomDto.ReportDeviceParameterId;
                                    ReportDeviceParameterUom.DeviceParameterUomId = ReportDeviceParameterUomDto.DeviceParameterUomId;


                                    // Marks the tracked unit link Modified so both ids are written
                                    // by SaveChanges.
                                    context.ReportDeviceParameterUoms.Update(ReportDeviceParameterUom);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var Res = new { opr = "1", msg = "Report Device Parameter Uom Updated", Id = ReportDeviceParameterUom.Id };
                                    string output = JsonConvert.SerializeObject(Res);
                                    return Ok(output);
                                }
                                else
                                {
                                    var Res = new { opr = "0", msg = "Invalid Credential" };
                                    string output = JsonConvert.SerializeObject(Res);
                                    return BadRequest(output);
                                }
                            }
                        }
                        else
                        {
                            var Res = new { opr = "0", msg = "You Don't Have Permission" };
                            string output = JsonConvert.SerializeObject(Res);
                            return BadRequest(output);
                        }
                    }
                    else
                    {
                        var Res = new { opr = "0", msg = "You Don't Have The Right To Access" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                }
                catch
                {
                    // Exceptions are not logged or rethrown here; the client gets only this text.
                    var Res = new { opr = "0", msg = "Something Went Wrong" };
                    string output = JsonConvert.SerializeObject(Res);
                    return BadRequest(output);
                }

            }
            else
            {
                // With several failing rules, only the first error's message is returned.
                var Errors = lValidationResult.Errors.FirstOrDefault();
                var Res = new { opr = "0", msg = Errors.ErrorMessage };
                string output = JsonConvert.SerializeObject(Res);
                res = BadRequest(output);
            }
            return res;



        }

        /// <summary>
        /// Deletes one unit-of-measure link by the Id taken from the route, and is reached by HTTP
        /// GET. It uses the same token, role and action id 69 checks as the create-update actions
        /// but has no body to validate.
        /// </summary>
        [HttpGet("ReportDeviceParameterUomDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceParameterUomDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];
                // A missing or non-"Bearer " header leaves the token empty, which sends the
                // request to the catch below.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(userId);
                var actins = UserCustomRoleIdsGetService.GetActionIds(userId);

                if (role == null)
                {
                    var Res = new { opr = "0", msg = "Not Authorized" };
                    string output = JsonConvert.SerializeObject(Res);
                    return BadRequest(output);
                }
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || actins.Contains(69))
                    {
                        // Ids of zero or less are refused before any query runs. For example,
                        // ReportDeviceParameterUomDelete/0 returns "Invalid Credential" without
                        // touching the database.
                        if (Id <= 0)
                        {
                            var Res = new { opr = "0", msg = "Invalid Credential" };
                            string output = JsonConvert.SerializeObject(Res);
                            return BadRequest(output);

                        }


                        // A positive Id with no matching row also ends in "Invalid Credential", so
                        // the client cannot tell a bad Id from a missing row.
                        var ReportDeviceParameterUom = context.ReportDeviceParameterUoms.Where(x => x.Id == Id).FirstOrDefault();
                        if (ReportDeviceParameterUom != null)
                        {
                            // Remove sets the tracked row to Deleted at once. That is why the
                            // logger, called here before DetectChanges, already sees the pending
                            // delete.
                            context.ReportDeviceParameterUoms.Remove(ReportDeviceParameterUom);


                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();


                            // Only SaveChanges removes the row from the database. If it throws,
                            // the catch below reports "Something Went Wrong".
                            context.SaveChanges();
                            var Res = new { opr = "1", msg = "Report Device Parameter Uom Deleted" };
                            string output = JsonConvert.SerializeObject(Res);
                            return Ok(output);
                        }
                        else
                        {
                            var Res = new { opr = "0", msg = "Invalid Credential" };
                            string output = JsonConvert.SerializeObject(Res);
                            return BadRequest(output);
                        }

                    }
                    else
                    {
                        var Res = new { opr = "0", msg = "You Don't Have Permission" };
                        string output = JsonConvert.SerializeObject(Res);
                        return BadRequest(output);
                    }
                }
                else
                {
                    var Res = new { opr = "0", msg = "You Don't Have The Right To Access" };
                    string output = JsonConvert.SerializeObject(Res);
                    return BadRequest(output);
                }

            }
            catch (Exception)
            {
                // This catches any exception from the token read, the lookups or the delete, and
                // returns the same fixed message as the other actions.
                var Res = new { opr = "0", msg = "Something Went Wrong" };
                string output = JsonConvert.SerializeObject(Res);
                return BadRequest(output);
            }
        }

    }
}
