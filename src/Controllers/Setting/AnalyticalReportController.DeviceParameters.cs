/*
 * Four HTTP endpoints add, change and delete the links between an analytical report device and its
 * device parameters or custom parameters. The two create/update endpoints first validate the body,
 * and all four then read the caller's id from the "sub" claim of the bearer token. That id is used
 * to look up a role and a list of action ids, and only the SuperAdmin role, or the "Digital
 * Monitoring And Analytics" role holding action id 75, gets past the checks. A null body Id
 * creates a row after a duplicate check, and any other Id updates the row with that key. Writes
 * run change detection, build an operations log from the shared context through _loggerService,
 * then save. Every reply is a JSON string: status "1" with Ok on success, status "0" with a
 * message in BadRequest otherwise.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using PharmaCommon.Data;
using PharmaApi.Dtos.AnalyticalReporting;

using PharmaCommon.Services;
using PharmaApi.Services;
using PharmaCommon.Models.AnalyticalReporting;

namespace PharmaApi.Controllers.Setting;

public partial class AnalyticalReportController : ControllerBase
{
    /// <summary>
    /// Creates or updates one device-parameter link on an analytical report device; the validator
    /// depends on the parameter's type, so that type is read from the database before validation.
    /// </summary>
    [HttpPost("AnalyticalReportDeviceParameterCreateUpdate")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> AnalyticalReportDeviceParameterCreateUpdate([FromBody] AnalyticalReportDeviceParameterDto AnalyticalReportDeviceParameterDto)
    {
        // Follows the requested DeviceParameterId to its Parameters row and takes its
        // ParameterTypeId; if no device parameter has that id, FirstOrDefault yields the type's
        // default value and the validator is built with that.
        var inputDatatypeId = context.DeviceParameters.Where(x => x.Id == AnalyticalReportDeviceParameterDto.DeviceParameterId).Select(x => x.Parameters.ParameterTypeId).FirstOrDefault();

        // The validator is built per request because its rules take the parameter type id found
        // above.
        var AnalyticalReportDeviceParameterValidator = new AnalyticalReportDeviceParameterDto.AnalyticalReportDeviceParameterDtoValidator(inputDatatypeId);
        var validationResult = AnalyticalReportDeviceParameterValidator.Validate(AnalyticalReportDeviceParameterDto);

        // Authorization and database work run only after validation passes; a failed validation
        // returns its first message without reading the token.
        if (validationResult.IsValid)
        {
            try
            {
                string token = string.Empty;

                // The header must start with "Bearer " exactly, case and space included; otherwise
                // token stays empty and ReadJwtToken throws, which ends in the "Something Went
                // Wrong" reply below.
                var authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                // The handler only decodes the token to read its claims; the [Authorize] policy on
                // the action runs before this code.
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = tokenHandler.ReadJwtToken(token);

                // The subject claim holds the user id; if the claim is missing, ID is null and
                // that null is passed to both lookups.
                string ID = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Get Role
                string Role = UserCustomRoleIdsGetService.GetRole(usersID: ID);

                // Get Action Ids By User ID
                List<long> resultActionId = UserCustomRoleIdsGetService.GetActionIds(usersID: ID);

                // A user with no role is rejected before either role name is compared.
                if (Role == null)
                {
                    var result = new { status = "0", message = "Not Authorized" };
                    var resultjson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultjson);
                }

                // Only these two role names may continue; any other non-null role gets the "Right
                // To Access" reply.
                if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without any action id; the other role needs 75 in its
                    // action id list, e.g. a list [12, 75] passes and [12, 40] gets "You Don't
                    // Have Permission".
                    if (Role == "SuperAdmin" || resultActionId.Contains(75))
                    {
                        // A null Id means create; any value means update of the row with that key.
                        if (AnalyticalReportDeviceParameterDto.Id == null)
                        {
                            // Get Device Parameters Already Added To The Analytical Report Device
                            var DeviceParameterList = context.AnalyticalReportDeviceParameters
                                .Where(x => x.AnalyticalReportDeviceId == AnalyticalReportDeviceParameterDto.AnalyticalReportDeviceId)
                                .Select(x => x.DeviceParameterId)
                                .ToList();

                            // Duplicates are checked only within the same report device: if device
                            // 5 already lists parameters [10, 12], adding 12 to device 5 is
                            // refused, while adding 12 to device 6 is allowed.
                            if (DeviceParameterList.Contains(AnalyticalReportDeviceParameterDto.DeviceParameterId))
                            {
                                var result = new { status = "0", message = "Already Added" };
                                var resultjson = JsonConvert.SerializeObject(result);
                                return BadRequest(resultjson);
                            }

                            // Id is left unset so the database supplies the key; appId in the
                            // reply is read after SaveChanges for that reason.
                            AnalyticalReportDeviceParameter AnalyticalReportDeviceParameter = new()
                            {
                                AnalyticalReportDeviceId = AnalyticalReportDeviceParameterDto.AnalyticalReportDeviceId,
                                DeviceParameterId = AnalyticalReportDeviceParameterDto.DeviceParameterId,
                                UomId = AnalyticalReportDeviceParameterDto.UomId
                            };

                            context.AnalyticalReportDeviceParameters.Add(AnalyticalReportDeviceParameter);

                            // Change detection runs before the operations log is generated, so the
                            // log is built from a tracker that holds the new row; SaveChanges
                            // comes last and writes the row.
                            context.ChangeTracker.DetectChanges();
                            _loggerService.GenerateOperationsLog(context);
                            context.SaveChanges();

                            var results = new { status = "1", message = "Analytical Report Device Parameter Created", appId = AnalyticalReportDeviceParameter.Id };
                            var resultjsons = JsonConvert.SerializeObject(results);
                            return Ok(resultjsons);
                        }

                        else
                        {
                            // Get AnalyticalReportDeviceParameter For Updating
                            var specificUpdateAnalyticalReportDeviceParameter = context.AnalyticalReportDeviceParameters
                                .Where(x => x.Id == AnalyticalReportDeviceParameterDto.Id).FirstOrDefault();

                            // An Id that matches no row is answered with "Invalid Credential" and
                            // nothing is written.
                            if (specificUpdateAnalyticalReportDeviceParameter is not null)
                            {
                                // All three fields are overwritten from the body, so an update can
                                // move the link to another report device or parameter and can
                                // clear or change the unit of measure.
                                specificUpdateAnalyticalReportDeviceParameter.AnalyticalReportDeviceId = AnalyticalReportDeviceParameterDto.AnalyticalReportDeviceId;
                                specificUpdateAnalyticalReportDeviceParameter.DeviceParameterId = AnalyticalReportDeviceParameterDto.DeviceParameterId;
                                specificUpdateAnalyticalReportDeviceParameter.UomId = AnalyticalReportDeviceParameterDto.UomId;

                                // Update marks the whole entity as modified, so every column is
                                // written, not only the ones whose values changed.
                                context.AnalyticalReportDeviceParameters.Update(specificUpdateAnalyticalReportDeviceParameter);

                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                var results = new { status = "1", message = "Analytical Report Device Parameter Updated", appId = specificUpdateAnalyticalReportDeviceParameter.Id };
                                var resultjsons = JsonConvert.SerializeObject(results);
                                return Ok(resultjsons);
                            }

                            else
                            {
                                // Same status "0" shape as the other failures; callers tell the
                                // cases apart by the message text only.
                                var results = new { status = "0", message = "Invalid Credential" };
                                var resultjsons = JsonConvert.SerializeObject(results);
                                return BadRequest(resultjsons);
                            }
                        }
                    }
                    else
                    {
                        // Reached by the "Digital Monitoring And Analytics" role without action id
                        // 75.
                        var result = new { status = "0", message = "You Don't Have Permission" };
                        var resultjson = JsonConvert.SerializeObject(result);
                        return BadRequest(resultjson);
                    }
                }
                else
                {
                    // Reached by any non-null role other than the two accepted names.
                    var result = new { status = "0", message = "You Don't Have The Right To Access" };
                    var resultjson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultjson);
                }
            }
            catch
            {
                // Any exception in the try block, from token decoding, the role lookups or saving,
                // ends here, and its details are not included in the reply.
                var results = new { status = "0", message = "Something Went Wrong" };
                var resultjsons = JsonConvert.SerializeObject(results);
                return BadRequest(resultjsons);
            }
        }
        else
        {
            // Only the first validation error is reported, even when several rules failed.
            var error = validationResult.Errors.FirstOrDefault();
            var results = new { status = "0", message = error.ErrorMessage };
            var resultjsons = JsonConvert.SerializeObject(results);
            return BadRequest(resultjsons);
        }
    }

    /// <summary>
    /// Same flow as the device-parameter endpoint, for custom parameters: the link row has no unit
    /// of measure, and validation does not depend on a parameter type, so no lookup runs before it.
    /// </summary>
    [HttpPost("AnalyticalReportDeviceCustomParameterCreateUpdate")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> AnalyticalReportDeviceCustomParameterCreateUpdate([FromBody] AnalyticalReportDeviceCustomParameterDto AnalyticalReportDeviceCustomParameterDto)
    {
        // Built without arguments, unlike the device-parameter validator, which takes a parameter
        // type id.
        var AnalyticalReportDeviceCustomParameterValidator = new AnalyticalReportDeviceCustomParameterDto.AnalyticalReportDeviceCustomParameterDtoValidator();
        var validationResult = AnalyticalReportDeviceCustomParameterValidator.Validate(AnalyticalReportDeviceCustomParameterDto);

        if (validationResult.IsValid)
        {
            try
            {
                // Same header parsing as above: a missing header or one without the "Bearer "
                // prefix leaves the token empty, and decoding it fails into the catch block.
                string token = string.Empty;

                var authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = tokenHandler.ReadJwtToken(token);

                // A missing "sub" claim gives a null user id for both lookups below.
                string ID = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Get Role
                string Role = UserCustomRoleIdsGetService.GetRole(usersID: ID);

                // Get Action Ids By User ID
                List<long> resultActionId = UserCustomRoleIdsGetService.GetActionIds(usersID: ID);

                // Rejects a caller with no role before the role names are compared.
                if (Role == null)
                {
                    var result = new { status = "0", message = "Not Authorized" };
                    var resultjson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultjson);
                }

                // The same two role names as the other endpoints are accepted here.
                if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                {
                    // Custom parameters use the same action id, 75, as device parameters, so one
                    // permission covers both kinds of link.
                    if (Role == "SuperAdmin" || resultActionId.Contains(75))
                    {
                        // A null Id creates a link; any other value updates the existing row with
                        // that key.
                        if (AnalyticalReportDeviceCustomParameterDto.Id == null)
                        {
                            // Get Custom Parameters Already Added To The Analytical Report Device
                            var DeviceCustomParameterList = context.AnalyticalReportDeviceCustomParameters
                                .Where(x => x.AnalyticalReportDeviceId == AnalyticalReportDeviceCustomParameterDto.AnalyticalReportDeviceId)
                                .Select(x => x.DeviceCustomParameterId)
                                .ToList();

                            // A custom parameter may appear only once per report device; the same
                            // custom parameter on another report device is not checked.
                            if (DeviceCustomParameterList.Contains(AnalyticalReportDeviceCustomParameterDto.DeviceCustomParameterId))
                            {
                                var result = new { status = "0", message = "Already Added" };
                                var resultjson = JsonConvert.SerializeObject(result);
                                return BadRequest(resultjson);
                            }

                            // Only the two foreign keys are set; the key comes from the database
                            // and is read back into appId after saving.
                            AnalyticalReportDeviceCustomParameter AnalyticalReportDeviceCustomParameter = new()
                            {
                                AnalyticalReportDeviceId = AnalyticalReportDeviceCustomParameterDto.AnalyticalReportDeviceId,
                                DeviceCustomParameterId = AnalyticalReportDeviceCustomParameterDto.DeviceCustomParameterId,
                            };

                            context.AnalyticalReportDeviceCustomParameters.Add(AnalyticalReportDeviceCustomParameter);

                            // As in the create path above, changes are detected before the log is
                            // built and saved afterwards.
                            context.ChangeTracker.DetectChanges();
                            _loggerService.GenerateOperationsLog(context);
                            context.SaveChanges();

                            var results = new { status = "1", message = "Analytical Report Custom Parameter Created", appId = AnalyticalReportDeviceCustomParameter.Id };
                            var resultjsons = JsonConvert.SerializeObject(results);
                            return Ok(resultjsons);
                        }

                        else
                        {
                            // Get AnalyticalReportDeviceCustomParameter For Updating
                            var specificUpdateAnalyticalReportDeviceCustomParameter = context.AnalyticalReportDeviceCustomParameters
                                .Where(x => x.Id == AnalyticalReportDeviceCustomParameterDto.Id).FirstOrDefault();

                            // A missing row gives "Invalid Credential" and leaves the database
                            // unchanged.
                            if (specificUpdateAnalyticalReportDeviceCustomParameter is not null)
                            {
                                specificUpdateAnalyticalReportDeviceCustomParameter.AnalyticalReportDeviceId = AnalyticalReportDeviceCustomParameterDto.AnalyticalReportDeviceId;
                                specificUpdateAnalyticalReportDeviceCustomParameter.DeviceCustomParameterId = AnalyticalReportDeviceCustomParameterDto.DeviceCustomParameterId;

                                // The whole entity is marked modified, so both key columns are
                                // written.
                                context.AnalyticalReportDeviceCustomParameters.Update(specificUpdateAnalyticalReportDeviceCustomParameter);

                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                var results = new { status = "1", message = "Analytical Report Custom Parameter Updated", appId = specificUpdateAnalyticalReportDeviceCustomParameter.Id };
                                var resultjsons = JsonConvert.SerializeObject(results);
                                return Ok(resultjsons);
                            }

                            else
                            {
                                // The reply to an unknown Id uses the same message as an Id of
                                // zero or below in the delete endpoints.
                                var results = new { status = "0", message = "Invalid Credential" };
                                var resultjsons = JsonConvert.SerializeObject(results);
                                return BadRequest(resultjsons);
                            }
                        }
                    }
                    else
                    {
                        var result = new { status = "0", message = "You Don't Have Permission" };
                        var resultjson = JsonConvert.SerializeObject(result);
                        return BadRequest(resultjson);
                    }
                }
                else
                {
                    var result = new { status = "0", message = "You Don't Have The Right To Access" };
                    var resultjson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultjson);
                }
            }
            catch
            {
                var results = new { status = "0", message = "Something Went Wrong" };
                var resultjsons = JsonConvert.SerializeObject(results);
                return BadRequest(resultjsons);
            }
        }
        else
        {
            // Reports only the first failed rule's message.
            var error = validationResult.Errors.FirstOrDefault();
            var results = new { status = "0", message = error.ErrorMessage };
            var resultjsons = JsonConvert.SerializeObject(results);
            return BadRequest(resultjsons);
        }
    }



    /// <summary>
    /// Deletes one device-parameter link by its key taken from the route, with the same token, role
    /// and action-id checks as the create/update endpoints.
    /// </summary>
    [HttpGet("AnalyticalReportDeviceParameterDelete/{Id}")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> AnalyticalReportDeviceParameterDelete(long Id)
    {
        try
        {
            string token = string.Empty;

            var authorizationHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
            {
                token = authorizationHeader.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);

            string ID = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

            // Get Role
            string Role = UserCustomRoleIdsGetService.GetRole(usersID: ID);

            // Get Action Ids By User ID
            List<long> resultActionId = UserCustomRoleIdsGetService.GetActionIds(usersID: ID);

            if (Role == null)
            {
                var result = new { status = "0", message = "Not Authorized" };
                var resultjson = JsonConvert.SerializeObject(result);
                return BadRequest(resultjson);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || resultActionId.Contains(75))
                {
                    // Keys of zero or below are refused before the database is queried, e.g. Id 0
                    // or -3 gives "Invalid Credential".
                    if (Id <= 0)
                    {
                        var result = new { status = "0", message = "Invalid Credential" };
                        var resultjson = JsonConvert.SerializeObject(result);
                        return BadRequest(resultjson);
                    }
                    // Get AnalyticalReportDeviceParameter For Deleting
                    var deleteAnalyticalReportDeviceParameter = context.AnalyticalReportDeviceParameters.Where(x => x.Id == Id).FirstOrDefault();

                    // Remove AnalyticalReportDeviceParameter
                    context.AnalyticalReportDeviceParameters.Remove(deleteAnalyticalReportDeviceParameter);

                    // Check Changed And Save Into Database
                    _loggerService.GenerateOperationsLog(context);
                    // Remove has already marked the entity Deleted in the tracker, so the log call
                    // just above finds the deletion even though DetectChanges runs after it;
                    // SaveChanges then issues the delete.
                    context.ChangeTracker.DetectChanges();
                    context.SaveChanges();

                    var results = new { status = "1", message = "Analytical Report Device Parameter Deleted" };
                    var resultjsons = JsonConvert.SerializeObject(results);
                    // The reply carries no appId, unlike the create and update replies.
                    return Ok(resultjsons);
                }
                else
                {
                    var result = new { status = "0", message = "You Don't Have Permission" };
                    var resultjson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultjson);
                }

            }
            else
            {
                var result = new { status = "0", message = "You Don't Have The Right To Access" };
                var resultjson = JsonConvert.SerializeObject(result);
                return BadRequest(resultjson);
            }

        }
        catch (Exception)
        {
            // Exceptions from token decoding, the lookups or the delete all end here with the same
            // generic message.
            var result = new { status = "0", message = "Something Went Wrong" };
            var resultjson = JsonConvert.SerializeObject(result);
            return BadRequest(resultjson);
        }

    }

    /// <summary>
    /// Deletes one custom-parameter link by its route key; checks and steps match the
    /// device-parameter delete above.
    /// </summary>
    [HttpGet("AnalyticalReportDeviceCustomParameterDelete/{Id}")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> AnalyticalReportDeviceCustomParameterDelete(long Id)
    {
        try
        {
            string token = string.Empty;

            var authorizationHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
            {
                token = authorizationHeader.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);

            string ID = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

            // Get Role
            string Role = UserCustomRoleIdsGetService.GetRole(usersID: ID);

            // Get Action Ids By User ID
            List<long> resultActionId = UserCustomRoleIdsGetService.GetActionIds(usersID: ID);

            if (Role == null)
            {
                var result = new { status = "0", message = "Not Authorized" };
                var resultjson = JsonConvert.SerializeObject(result);
                return BadRequest(resultjson);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || resultActionId.Contains(75))
                {
                    // A key of zero or below is refused before any query runs.
                    if (Id <= 0)
                    {
                        var result = new { status = "0", message = "Invalid Credential" };
                        var resultjson = JsonConvert.SerializeObject(result);
                        return BadRequest(resultjson);
                    }
                    // Get AnalyticalReportDeviceCustomParameter For Deleting
                    var deleteAnalyticalReportDeviceCustomParameter = context.AnalyticalReportDeviceCustomParameters.Where(x => x.Id == Id).FirstOrDefault();

                    // Remove AnalyticalReportDeviceCustomParameter
                    context.AnalyticalReportDeviceCustomParameters.Remove(deleteAnalyticalReportDeviceCustomParameter);

                    // Check Changed And Save Into Database
                    _loggerService.GenerateOperationsLog(context);
                    // As in the other delete, the entity is already marked Deleted when the log is
                    // built, and SaveChanges writes the removal.
                    context.ChangeTracker.DetectChanges();
                    context.SaveChanges();

                    var results = new { status = "1", message = "Analytical Report Device Custom Parameter Deleted" };
                    var resultjsons = JsonConvert.SerializeObject(results);
                    return Ok(resultjsons);
                }
                else
                {
                    var result = new { status = "0", message = "You Don't Have Permission" };
                    var resultjson = JsonConvert.SerializeObject(result);
                    return BadRequest(resultjson);
                }

            }
            else
            {
                var result = new { status = "0", message = "You Don't Have The Right To Access" };
                var resultjson = JsonConvert.SerializeObject(result);
                return BadRequest(resultjson);
            }

        }
        catch (Exception)
        {
            // Any failure inside the try block returns this generic status "0" reply.
            var result = new { status = "0", message = "Something Went Wrong" };
            var resultjson = JsonConvert.SerializeObject(result);
            return BadRequest(resultjson);
        }

    }


}
