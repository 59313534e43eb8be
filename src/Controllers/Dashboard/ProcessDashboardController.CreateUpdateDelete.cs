/*
 * Creates, updates and deletes process dashboards and the rows that link them to device parameters
 * and custom parameters. The create/update action validates the body and each link item, reads the
 * caller's user id from the bearer token's "sub" claim, checks the caller's role and action ids
 * through UserCustomRoleIdsGetService, and then writes the dashboard and its link rows inside one
 * database transaction. The delete action runs the same token and role checks, then removes the
 * links and the dashboard in one save. Each response these actions build is a JSON string with
 * StatusText "1" on success, or "0" with a Message on failure, and every failure is sent through
 * BadRequest.
 */
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaCommon.Data;
using System.IdentityModel.Tokens.Jwt;
using PharmaApi.Services; 
using PharmaCommon.Services;
using PharmaCommon.Models.Log;
using PharmaCommon.Models.Dashboard.ProcessDashboard;
using PharmaCommon.Models.Setting;

namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {
        /// <summary>
        /// A null Id in the body means create and a non-null Id means update. Both paths end by
        /// replacing the dashboard's link rows with the lists sent in the request.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost("ProcessDashboardCreateUpdate")]
        public async Task<IActionResult> ProcessDashboardCreateUpdate([FromBody] ProcessDashboardDto ProcessDashboardDto)
        {
            // Only the first validation error is returned. When IsValid is false the Errors list
            // is not empty, so FirstOrDefault in the else branch finds a failure.
            ProcessDashboardDto.ProcessDashboardDtoValidator validator = new ProcessDashboardDto.ProcessDashboardDtoValidator();
            FluentValidation.Results.ValidationResult results = validator.Validate(ProcessDashboardDto);

            if (results.IsValid)
            {
                // Each device parameter item is checked before anything is written, and the first
                // invalid item ends the request. Its validator depends on the parameter's type, so
                // the type is looked up per item.
                foreach (var item in ProcessDashboardDto.ProcessDashboardDeviceParameterDtos)
                {
                    // This goes from the device parameter to its Parameters row and takes that
                    // row's ParameterTypeId. If no device parameter has this Id, FirstOrDefault
                    // returns the default value of that type, and the validator is built with it.
                    var ParameterTypeId = context.DeviceParameters.Where(x => x.Id == item.DeviceParameterId).Select(x => x.Parameters.ParameterTypeId).FirstOrDefault();
                    ProcessDashboardDeviceParameterDto.ProcessDashboardDeviceParameterDtoValidator validatorDetail = new ProcessDashboardDeviceParameterDto.ProcessDashboardDeviceParameterDtoValidator(ParameterTypeId);
                    FluentValidation.Results.ValidationResult resultsDetail = validatorDetail.Validate(item);
                    if (!resultsDetail.IsValid)
                    {
                        var failure = resultsDetail.Errors.FirstOrDefault();
                        var obj = new { StatusText = "0", Message = failure.ErrorMessage };
                        string error = JsonConvert.SerializeObject(obj);
                        return BadRequest(error);
                    }
                }

                // Custom parameter items use a validator that takes no arguments, so no database
                // lookup is needed here.
                foreach (var data in ProcessDashboardDto.ProcessDashboardDeviceCustomParameterDtos)
                {
                    ProcessDashboardDeviceCustomParameterDto.ProcessDashboardDeviceCustomParameterDtoValidator validatorDetail = new ProcessDashboardDeviceCustomParameterDto.ProcessDashboardDeviceCustomParameterDtoValidator();
                    FluentValidation.Results.ValidationResult resultsDetail = validatorDetail.Validate(data);
                    if (!resultsDetail.IsValid)
                    {
                        var failure = resultsDetail.Errors.FirstOrDefault();
                        var obj = new { StatusText = "0", Message = failure.ErrorMessage };
                        string error = JsonConvert.SerializeObject(obj);
                        return BadRequest(error);
                    }
                }

                // The catch covers every exception raised from here on, including token parsing
                // and database errors, and answers with a generic "Something Went Wrong" message.
                try
                {
                    long? ProcessDashboardId = null;
                    string Operation;
                    // The three saves below share this transaction, so the dashboard and all of
                    // its link changes are committed together. If an exception escapes, or a
                    // permission check returns early, the using block disposes the transaction
                    // without a commit and its changes are rolled back.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        if (ProcessDashboardDto.Id == null)
                        {
                            // If the header is missing or does not start with "Bearer ",
                            // tokenString stays empty. ReadJwtToken then throws, and the catch
                            // turns that into "Something Went Wrong".
                            string tokenString = string.Empty;
                            var authorizationHeaders = Request.Headers["Authorization"];
                            string authorization = authorizationHeaders.ToString();
                            if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                            {
                                tokenString = authorization.Substring("Bearer ".Length).Trim();
                            }

                            var handler = new JwtSecurityTokenHandler();
                            JwtSecurityToken token = handler.ReadJwtToken(tokenString);

                            // The "sub" claim is taken as the user id. If the claim is absent,
                            // UserId is null, and that null is passed on to the role lookups.
                            string? UserId = token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                            var role = UserCustomRoleIdsGetService.GetRole(UserId!);
                            List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(UserId!);

                            // A null role is rejected before the role name is checked, so an
                            // unknown user gets "Not Authorized" instead of the access message.
                            if (role == null)
                            {
                                var objt = new { StatusText = "0", Message = "Not Authorized" };
                                string error = JsonConvert.SerializeObject(objt);
                                return BadRequest(error);
                            }

                            // Only these three role names can create a dashboard. SuperAdmin skips
                            // the action check. The other two roles also need action id 77 in the
                            // caller's list.
                            if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                            {
                                if (role == "SuperAdmin" || actionIds.Contains(77L))
                                {
                                    ProcessDashboard ProcessDashboard = new ProcessDashboard()
                                    {
                                        Name = ProcessDashboardDto.Name,
                                        Layout = ProcessDashboardDto.Layout,
                                    };
                                    context.ProcessDashboards.Add(ProcessDashboard);
                                    // This save is needed here and not only at the end, because it
                                    // makes the database assign the dashboard's Id. The link rows
                                    // inserted below need that Id as their foreign key.
                                    await context.SaveChangesAsync();
                                    ProcessDashboardId = ProcessDashboard.Id;
                                    Operation = "Created";
                                }
                                else
                                {
                                    var objt = new { StatusText = "0", Message = "You Don't Have Permission" };
                                    string error = JsonConvert.SerializeObject(objt);
                                    return BadRequest(error);
                                }
                            }
                            else
                            {
                                var objt = new { StatusText = "0", Message = "You Don't Have The Right To Access" };
                                string error = JsonConvert.SerializeObject(objt);
                                return BadRequest(error);
                            }
                        }
                        else
                        {
                            // The update path reads the token and role in the same way as the
                            // create path. It differs only in the action id it requires (78) and
                            // in loading an existing row instead of adding one.
                            string tokenString = string.Empty;
                            var authorizationHeaders = Request.Headers["Authorization"];
                            string authorization = authorizationHeaders.ToString();
                            if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                            {
                                tokenString = authorization.Substring("Bearer ".Length).Trim();
                            }

                            var handler = new JwtSecurityTokenHandler();
                            JwtSecurityToken token = handler.ReadJwtToken(tokenString);

                            string? UserId = token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                            var role = UserCustomRoleIdsGetService.GetRole(UserId!);
                            List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(UserId!);

                            if (role == null)
                            {
                                var objt = new { StatusText = "0", Message = "Not Authorized" };
                                string error = JsonConvert.SerializeObject(objt);
                                return BadRequest(error);
                            }

                            if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                            {
                                // For example, a "Monitoring System" user whose action ids include
                                // 77 but not 78 can create dashboards but gets "You Don't Have
                                // Permission" when updating one.
                                if (role == "SuperAdmin" || actionIds.Contains(78L))
                                {
                                    Operation = "Updated";
                                    // If no dashboard has this Id, the request is rejected before
                                    // any link rows are changed.
                                    ProcessDashboard? ProcessDashboard = context.ProcessDashboards.Where(x => x.Id == ProcessDashboardDto.Id).FirstOrDefault();
                                    if (ProcessDashboard != null)
                                    {
                                        ProcessDashboardId = ProcessDashboard.Id;
                                        Operation = "Updated";

                                        ProcessDashboard.Name = ProcessDashboardDto.Name;
                                        ProcessDashboard.Layout = ProcessDashboardDto.Layout;

                                        // Update only marks the entity as modified. The new name
                                        // and layout are written by the first SaveChangesAsync
                                        // below, together with removal of the old parameter links.
                                        context.ProcessDashboards.Update(ProcessDashboard);
                                    }
                                    else
                                    {
                                        var objt = new { StatusText = "0", Message = "Invalid Credential" };
                                        string error = JsonConvert.SerializeObject(objt);
                                        return BadRequest(error);
                                    }
                                }
                                else
                                {
                                    var objt = new { StatusText = "0", Message = "You Don't Have Permission" };
                                    string error = JsonConvert.SerializeObject(objt);
                                    return BadRequest(error);
                                }
                            }
                            else
                            {
                                var objt = new { StatusText = "0", Message = "You Don't Have The Right To Access" };
                                string error = JsonConvert.SerializeObject(objt);
                                return BadRequest(error);
                            }
                        }

                        // The link rows are replaced wholesale: every existing device parameter
                        // row for this dashboard is deleted, then the request's list is inserted,
                        // so an empty list clears them all. By this point ProcessDashboardId holds
                        // the Id of the created or matched dashboard.
                        var ProcessDashboardDeviceParameters = context.ProcessDashboardDeviceParameters.Where(x => x.ProcessDashboardId == ProcessDashboardId).ToList();
                        context.ProcessDashboardDeviceParameters.RemoveRange(ProcessDashboardDeviceParameters);
                        // DetectChanges is run first so the change tracker's entries are current
                        // when the context is passed to the operations logger just before each
                        // save.
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        await context.SaveChangesAsync();

                        // New link rows are only added to the context here. They are inserted by a
                        // later save, once the custom parameter links have also been replaced.
                        foreach (var item in ProcessDashboardDto.ProcessDashboardDeviceParameterDtos)
                        {
                            ProcessDashboardDeviceParameter ProcessDashboardDeviceParameters1 = new ProcessDashboardDeviceParameter
                            {
                                ProcessDashboardId = ProcessDashboardId,
                                DeviceParameterId = item.DeviceParameterId,
                                UomId = item.UomId,
                            };

                            context.ProcessDashboardDeviceParameters.Add(ProcessDashboardDeviceParameters1);
                        }

                        // The custom parameter links are replaced the same way as the device
                        // parameter links: delete every existing row for the dashboard, then
                        // insert the request's list, so an empty list clears them all.
                        var ProcessDashboardDeviceCustomParameters1 = context.ProcessDashboardDeviceCustomParameters.Where(x => x.ProcessDashboardId == ProcessDashboardId).ToList();
                        context.ProcessDashboardDeviceCustomParameters.RemoveRange(ProcessDashboardDeviceCustomParameters1);
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        await context.SaveChangesAsync();

                        foreach (var item in ProcessDashboardDto.ProcessDashboardDeviceCustomParameterDtos)
                        {
                            ProcessDashboardDeviceCustomParameter ProcessDashboardDeviceCustomParameter1 = new ProcessDashboardDeviceCustomParameter
                            {
                                ProcessDashboardId = ProcessDashboardId,
                                DeviceCustomParameterId = item.DeviceCustomParameterId,
                            };

                            context.ProcessDashboardDeviceCustomParameters.Add(ProcessDashboardDeviceCustomParameter1);
                        }

                        // This final save inserts both sets of new link rows, the device parameter
                        // rows added earlier and the custom parameter rows just added.
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        await context.SaveChangesAsync();

                        // Commit runs only after all three saves succeed. Until it does, none of
                        // the changes made inside the transaction are committed.
                        transaction.Commit();
                    }

                    // For example, creating a dashboard that gets Id 12 returns
                    // {"StatusText":"1","Message":"Process Dashboard
                    // Created","ProcessDashboardId":12}. Operation is "Created" or "Updated"
                    // depending on which branch ran.
                    var obje = new { StatusText = "1", Message = "Process Dashboard " + Operation, ProcessDashboardId = ProcessDashboardId };
                    string success = JsonConvert.SerializeObject(obje);
                    return Ok(success);
                }
                catch
                {
                    var errorObj = new { StatusText = "0", Message = "Something Went Wrong" };
                    string error = JsonConvert.SerializeObject(errorObj);
                    return BadRequest(error);
                }

            }
            else
            {
                // This branch runs when the top-level DTO itself fails validation, before any item
                // validation, token reading or database work.
                var failure = results.Errors.FirstOrDefault();
                var obj = new { StatusText = "0", Message = failure.ErrorMessage };
                string error = JsonConvert.SerializeObject(obj);
                return BadRequest(error);
            }
        }

        /// <summary>
        /// The delete endpoint uses GET with the Id in the route. It requires action id 79 unless
        /// the caller is a SuperAdmin, with the same role set as create and update.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("ProcessDashboardDelete/{Id}")]
        public async Task<IActionResult> ProcessDashboardDelete(long Id)
        {
            try
            {                

                // Token reading is the same as in the create/update action. Here it sits inside
                // the try, so a missing or malformed header ends in "Something Went Wrong".
                string tokenString = string.Empty;
                var authorizationHeaders = Request.Headers["Authorization"];

                string authorization = authorizationHeaders.ToString();

                if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer "))
                {
                    tokenString = authorization.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                JwtSecurityToken token = handler.ReadJwtToken(tokenString);

                string? UserId = token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var role = UserCustomRoleIdsGetService.GetRole(UserId!);
                List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(UserId!);

                if (role == null)
                {
                    var objt = new { StatusText = "0", Message = "Not Authorized" };
                    string error = JsonConvert.SerializeObject(objt);
                    return BadRequest(error);
                }

                if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || actionIds.Contains(79L))
                    {
                        // An Id of zero or below is rejected before the database is queried. It
                        // gets the same message as an Id that matches no dashboard.
                        if (Id <= 0)
                        {
                            var objt = new { StatusText = "0", Message = "Invalid Credential" };
                            string error = JsonConvert.SerializeObject(objt);
                            return BadRequest(error);
                        }

                        ProcessDashboard? ProcessDashboard = context.ProcessDashboards.Where(x => x.Id == Id).FirstOrDefault();
                        if (ProcessDashboard != null)
                        {
                            // Both kinds of link rows are loaded and removed together with the
                            // dashboard, so the rows that point at it are deleted in the same
                            // save.
                            List<ProcessDashboardDeviceParameter> ProcessDashboardDeviceParameters = context.ProcessDashboardDeviceParameters.Where(x => x.ProcessDashboardId == Id).ToList();
                            List<ProcessDashboardDeviceCustomParameter> ProcessDashboardDeviceCustomParameters = context.ProcessDashboardDeviceCustomParameters.Where(x => x.ProcessDashboardId == Id).ToList();

                            context.ProcessDashboardDeviceParameters.RemoveRange(ProcessDashboardDeviceParameters);
                            context.ProcessDashboardDeviceCustomParameters.RemoveRange(ProcessDashboardDeviceCustomParameters);
                            context.ProcessDashboards.Remove(ProcessDashboard);
                            // Here the logger is called before DetectChanges. RemoveRange and
                            // Remove have already marked the entities as deleted at this point.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            // This single synchronous save deletes the links and the dashboard
                            // together. No explicit transaction is opened, because one SaveChanges
                            // call already applies its changes as a unit.
                            context.SaveChanges();

                            var obj = new { StatusText = "1", Message = "Process Dashboard Deleted" };
                            string success = JsonConvert.SerializeObject(obj);
                            return Ok(success);
                        }
                        else
                        {
                            var objt = new { StatusText = "0", Message = "Invalid Credential" };
                            string error = JsonConvert.SerializeObject(objt);
                            return BadRequest(error);
                        }
                    }
                    else
                    {
                        var objt = new { StatusText = "0", Message = "You Don't Have Permission" };
                        string error = JsonConvert.SerializeObject(objt);
                        return BadRequest(error);
                    }
                }
                else
                {
                    var objt = new { StatusText = "0", Message = "You Don't Have The Right To Access" };
                    string error = JsonConvert.SerializeObject(objt);
                    return BadRequest(error);
                }

            }
            catch (Exception)
            {
                // Any exception during token parsing, role lookup or the delete itself ends here.
                // The response does not include the exception's details.
                var objt = new { StatusText = "0", Message = "Something Went Wrong" };
                string error = JsonConvert.SerializeObject(objt);
                return BadRequest(error);
            }
        }
    }
}
