/*
 * Exposes HTTP endpoints to list, create or update, delete and view alert action records stored
 * through ApplicationDbContext. Each action (the create/update one only after its input validates)
 * reads the "sub" claim from the bearer token, asks UserCustomRoleIdsGetService for that user's
 * role name and list of numeric ids, and proceeds only for the "SuperAdmin" role, or for the
 * "Digital Monitoring And Analytics" role when that endpoint's id is in the list. Writes stage the
 * change on the context, pass the context to EntityOperationsLoggerService.GenerateOperationsLog
 * and then call SaveChanges. Every reply the actions build is an anonymous object serialized with
 * Newtonsoft into a string carrying IsSuccess "1" or "0", wrapped in Ok or BadRequest.
 */
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;
using System.IdentityModel.Tokens.Jwt;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// The route template resolves to api/AlertAction. ApiController turns on attribute routing and
    /// the framework's automatic model-state checks for the actions below.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AlertActionController : ControllerBase
    {
        /// <summary>
        /// Shared by all four actions. The list, update, delete and view queries read through it,
        /// and create, update and delete stage changes on it before SaveChanges.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Receives the whole context while changes are still pending, before SaveChanges, so it
        /// can inspect tracked entries. Create, update and delete call it; the list and view
        /// actions do not.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Maps a user id string to a role name through GetRole and to a list of numeric ids
        /// through GetActionIds. Each action treats a null role as "Not Authorized" and looks up
        /// one fixed id in the list.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        /// <summary>
        /// All three dependencies arrive through constructor injection. The third parameter has the
        /// same name as its field, which is why the assignment below qualifies the field with this.
        /// </summary>
        public AlertActionController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }


        #region AlertActionList
        /// <summary>
        /// Alert Action List
        /// </summary>
        [HttpGet("AlertActionList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AlertActionList([FromQuery] string globalSearch, [FromQuery] string alertName, [FromQuery] string deviceParameterName, [FromQuery] string deviceCustomParameterName, [FromQuery] string comparisonSymbol, [FromQuery] string value, [FromQuery] string message, [FromQuery] string action, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string sortBy, [FromQuery] bool? sortDesc = null)
        {
            // Everything from header parsing to the query runs inside this try. A missing or
            // malformed token, a service failure or a database error all end in the same
            // "Something Went Wrong" BadRequest.
            try
            {
                // Stays empty when the header is absent or is not a Bearer header. ReadJwtToken
                // cannot parse an empty string, so it throws, and the catch below handles it.
                string accesstoken = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];

                // The prefix check is case-sensitive and includes the trailing space. "bearer abc"
                // or a bare "Bearer" therefore leave accesstoken empty.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    // Example: "Bearer abc.def.ghi" becomes "abc.def.ghi" once the seven-character
                    // prefix is dropped and surrounding spaces are trimmed.
                    accesstoken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // Parses the token only to reach its claims. The Authorize attribute's policy is
                // applied by the framework before this body runs.
                var jwtSecurityToken = handler.ReadJwtToken(accesstoken);

                // Takes the first "sub" claim. When there is none, userId is null and is passed to
                // both service calls as is.
                var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // A null role is the only case this action answers with "Not Authorized". Any
                // non-null role goes on to the role-name checks.
                string? result = UserCustomRoleIdsGetService.GetRole(userId);
                // The id list is fetched even when the role turns out to be SuperAdmin, in which
                // case it is never consulted.
                List<long> customRoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (result == null)
                {
                    var json = new
                    {
                        IsSuccess = "0",
                        Message = "Not Authorized"
                    };
                    string response = JsonConvert.SerializeObject(json);
                    return BadRequest(response);
                }
                else
                {
                    // Only these two exact, case-sensitive role names pass. Any other non-null
                    // role receives "You Don't Have The Right To Access".
                    if (result == "SuperAdmin" || result == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin skips the id lookup; the other role needs id 54 in its list.
                        // The create, update, delete and view actions check 55, 56, 57 and 58 in
                        // the same way.
                        if (result == "SuperAdmin" || customRoleIds.Contains(54))
                        {
                            // The query stays an IQueryable, so every filter, sort and page below
                            // is composed before anything runs. EF Core turns the navigation
                            // access in the later Where, OrderBy and Select clauses into joins.
                            var data = context.AlertActions.Include(x => x.Alerts).Include(x => x.DeviceParameters).Include(x => x.DeviceCustomParameters).AsQueryable();


                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                // One term is tested as a substring against seven columns joined
                                // with OR, so a row matches if any of them contains it. Rows whose
                                // optional parameter link is unset fail that part of the test in
                                // SQL rather than throwing.
                                data = data.Where(p => p.Alerts.Name.Contains(globalSearch) || p.DeviceParameters.Name.Contains(globalSearch) || p.DeviceCustomParameters.Name.Contains(globalSearch) || p.ComparisonSymbol.Contains(globalSearch) || p.Value.Contains(globalSearch) || p.Message.Contains(globalSearch) || p.Action.Contains(globalSearch));
                            }

                            // Each field filter is ANDed onto the query, including after
                            // globalSearch. For example, alertName "Temp" with action "Email"
                            // keeps only rows matching both.
                            if (!string.IsNullOrEmpty(alertName))
                            {
                                data = data.Where(p => p.Alerts.Name.Contains(alertName));
                            }

                            if (!string.IsNullOrEmpty(deviceParameterName))
                            {
                                data = data.Where(p => p.DeviceParameters.Name.Contains(deviceParameterName));
                            }

                            if (!string.IsNullOrEmpty(deviceCustomParameterName))
                            {
                                data = data.Where(p => p.DeviceCustomParameters.Name.Contains(deviceCustomParameterName));
                            }

                            if (!string.IsNullOrEmpty(comparisonSymbol))
                            {
                                data = data.Where(p => p.ComparisonSymbol.Contains(comparisonSymbol));
                            }

                            if (!string.IsNullOrEmpty(value))
                            {
                                data = data.Where(p => p.Value.Contains(value));
                            }

                            if (!string.IsNullOrEmpty(message))
                            {
                                data = data.Where(p => p.Message.Contains(message));
                            }

                            if (!string.IsNullOrEmpty(action))
                            {
                                data = data.Where(p => p.Action.Contains(action));
                            }

                            // A missing sortDesc means ascending order.
                            bool isDesc = sortDesc ?? false;
                            // sortBy is lowercased before matching, so "AlertName" and "alertname"
                            // pick the same case. Null, empty or unknown values fall to the
                            // default branch.
                            switch (sortBy?.ToLower())
                            {
                                case "alertname":
                                    data = isDesc ? data.OrderByDescending(p => p.Alerts.Name) : data.OrderBy(p => p.Alerts.Name);
                                    break;
                                case "deviceparametername":
                                    data = isDesc ? data.OrderByDescending(p => p.DeviceParameters.Name) : data.OrderBy(p => p.DeviceParameters.Name);
                                    break;
                                case "devicecustomparametername":
                                    data = isDesc ? data.OrderByDescending(p => p.DeviceCustomParameters.Name) : data.OrderBy(p => p.DeviceCustomParameters.Name);
                                    break;
                                case "comparisonsymbol":
                                    data = isDesc ? data.OrderByDescending(p => p.ComparisonSymbol) : data.OrderBy(p => p.ComparisonSymbol);
                                    break;
                                case "value":
                                    data = isDesc ? data.OrderByDescending(p => p.Value) : data.OrderBy(p => p.Value);
                                    break;
                                case "message":
                                    data = isDesc ? data.OrderByDescending(p => p.Message) : data.OrderBy(p => p.Message);
                                    break;
                                case "action":
                                    data = isDesc ? data.OrderByDescending(p => p.Action) : data.OrderBy(p => p.Action);
                                    break;
                                default:
                                    // Sorting by Id when no column is requested gives Skip and
                                    // Take below a defined order.
                                    data = isDesc ? data.OrderByDescending(p => p.Id) : data.OrderBy(p => p.Id);
                                    break;
                            }

                            // The count runs as its own query after filtering and before paging,
                            // so TotalRow reports every match, not just the page. With 25 matches,
                            // skip 20 and take 10, five rows come back with TotalRow 25.
                            var totalRow = data.Count();
                            // Defaults are skip 0 and take 10, so a request with neither gets the
                            // first ten rows in sort order.
                            data = data.Skip(skip ?? 0).Take(take ?? 10);
                            // Flattens related names into each row, giving a null id and name for
                            // either parameter link that is unset. The alert's Id and Name are
                            // read without such a check. ToList executes the paged query here.
                            var list = data.Select(x => new
                            {
                                x.Id,
                                AlertId = x.Alerts.Id,
                                AlertName = x.Alerts.Name,
                                DeviceParameterId = x.DeviceParameters != null ? (long?)x.DeviceParameters.Id : null,
                                DeviceParameterName = x.DeviceParameters != null ? x.DeviceParameters.Name : null,
                                DeviceCustomParameterId = x.DeviceCustomParameters != null ? (long?)x.DeviceCustomParameters.Id : null,
                                DeviceCustomParameterName = x.DeviceCustomParameters != null ? x.DeviceCustomParameters.Name : null,
                                x.ComparisonSymbol,
                                x.Value,
                                x.Message,
                                x.Action,
                            }).ToList();

                            // An empty page, whether nothing matches or skip runs past the last
                            // match, still gets Ok, but with IsSuccess "0" and no TotalRow.
                            if (list.Any())
                            {
                                var json = new
                                {
                                    IsSuccess = "1",
                                    TotalRow = totalRow,
                                    Data = list
                                };
                                // Newtonsoft serializes the object here, so Ok receives a
                                // ready-made JSON string rather than an object for the framework's
                                // own formatter.
                                string response = JsonConvert.SerializeObject(json);
                                return Ok(response);
                            }
                            else
                            {
                                var json = new
                                {
                                    IsSuccess = "0",
                                    Message = "No Data Found"
                                };
                                string response = JsonConvert.SerializeObject(json);
                                return Ok(response);
                            }
                        }
                        // Reached only by the "Digital Monitoring And Analytics" role when id 54
                        // is absent from its list.
                        var json1 = new
                        {
                            IsSuccess = "0",
                            Message = "You Don't Have Permission"
                        };
                        string response1 = JsonConvert.SerializeObject(json1);
                        return BadRequest(response1);
                    }
                    // Reached by any non-null role other than the two accepted names.
                    var json2 = new
                    {
                        IsSuccess = "0",
                        Message = "You Don't Have The Right To Access"
                    };
                    string response2 = JsonConvert.SerializeObject(json2);
                    return BadRequest(response2);
                }
            }
            catch (Exception ex)
            {
                // The exception's details are not put into the response, so every failure here,
                // including an unparsable token, gives the same message.
                var json = new
                {
                    IsSuccess = "0",
                    Message = "Something Went Wrong"
                };
                string response = JsonConvert.SerializeObject(json);
                return BadRequest(response);
            }

        }
        #endregion


        #region AlertActionCreateUpdate
        /// <summary>
        /// Alert Action Create And Update
        /// </summary>
        [HttpPost("AlertActionCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AlertActionCreateUpdate([FromBody] AlertActionDto AlertActionDto)
        {
            // Validation runs before the try and before any token handling. Invalid input is
            // rejected with a validation message even for callers who would fail the role checks.
            AlertActionDto.AlertActionDtoValidator thisValidator = new AlertActionDto.AlertActionDtoValidator();
            ValidationResult results = thisValidator.Validate(AlertActionDto);
            // The validator's rules are defined on AlertActionDto. When any rule fails, the else
            // branch at the end reports only the first failure.
            if (results.IsValid == true)
            {
                // Only the create and update work sits inside this try. A failure there, such as
                // an unreadable token or an exception from SaveChanges, becomes "Something Went
                // Wrong".
                try
                {
                    // A null Id selects create. Any non-null Id, including zero or a negative
                    // value, takes the update path and is looked up.
                    if (AlertActionDto.Id == null)// create
                    {
                        string accesstoken = string.Empty;
                        string authorizationHeader = Request.Headers["Authorization"];

                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            accesstoken = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }

                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(accesstoken);

                        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        string? result = UserCustomRoleIdsGetService.GetRole(userId);
                        List<long> customRoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                        if (result == null)
                        {
                            var json = new
                            {
                                IsSuccess = "0",
                                Message = "Not Authorized"
                            };
                            string response = JsonConvert.SerializeObject(json);
                            return BadRequest(response);
                        }
                        else
                        {
                            if (result == "SuperAdmin" || result == "Digital Monitoring And Analytics")
                            {
                                // Creating requires SuperAdmin, or id 55 for the other accepted
                                // role. Token and role lookup above follow the same steps as
                                // AlertActionList.
                                if (result == "SuperAdmin" || customRoleIds.Contains(55))
                                {
                                    // Copies every field from the DTO. Id is not set here, so the
                                    // key is whatever EF and the database assign on insert.
                                    AlertAction obj = new AlertAction
                                    {
                                        AlertId = AlertActionDto.AlertId,
                                        DeviceParameterId = AlertActionDto.DeviceParameterId,
                                        DeviceCustomParameterId = AlertActionDto.DeviceCustomParameterId,
                                        ComparisonSymbol = AlertActionDto.ComparisonSymbol,
                                        Value = AlertActionDto.Value,
                                        Message = AlertActionDto.Message,
                                        Action = AlertActionDto.Action,
                                    };
                                    // Add marks the entity as Added in the change tracker. Nothing
                                    // reaches the database until SaveChanges.
                                    context.AlertActions.Add(obj);
                                    // Detecting changes first makes the tracker's entries reflect
                                    // the pending insert when GenerateOperationsLog reads the
                                    // context.
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    // obj.Id is read only after this call, so a key generated on
                                    // insert is available for the response.
                                    context.SaveChanges();

                                    var json = new
                                    {
                                        IsSuccess = "1",
                                        Message = "Alert Action Created",
                                        Id = obj.Id,
                                    };
                                    string response = JsonConvert.SerializeObject(json);
                                    return Ok(response);
                                }
                                var json1 = new
                                {
                                    IsSuccess = "0",
                                    Message = "You Don't Have Permission"
                                };
                                string response1 = JsonConvert.SerializeObject(json1);
                                return BadRequest(response1);
                            }
                            var json2 = new
                            {
                                IsSuccess = "0",
                                Message = "You Don't Have The Right To Access"
                            };
                            string response2 = JsonConvert.SerializeObject(json2);
                            return BadRequest(response2);
                        }
                    }
                    else // update
                    {
                        string accesstoken = string.Empty;
                        string authorizationHeader = Request.Headers["Authorization"];

                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            accesstoken = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(accesstoken);

                        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        string? result = UserCustomRoleIdsGetService.GetRole(userId);
                        List<long> customRoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                        if (result == null)
                        {
                            var json = new
                            {
                                IsSuccess = "0",
                                Message = "Not Authorized"
                            };
                            string response = JsonConvert.SerializeObject(json);
                            return BadRequest(response);
                        }
                        else
                        {
                            if (result == "SuperAdmin" || result == "Digital Monitoring And Analytics")
                            {
                                // Updating requires SuperAdmin, or id 56 for the other accepted
                                // role.
                                if (result == "SuperAdmin" || customRoleIds.Contains(56))
                                {
                                    // The row is loaded with tracking, so the property assignments
                                    // below are recorded against it.
                                    var obj = context.AlertActions.Where(x => x.Id == AlertActionDto.Id).FirstOrDefault();

                                    // An Id that matches no row gets BadRequest with "Invalid
                                    // Credential", the same message the delete and view actions
                                    // use for an unknown Id.
                                    if (obj is not null)
                                    {
                                        obj.AlertId = AlertActionDto.AlertId;
                                        obj.DeviceParameterId = AlertActionDto.DeviceParameterId;
                                        obj.DeviceCustomParameterId = AlertActionDto.DeviceCustomParameterId;
                                        obj.ComparisonSymbol = AlertActionDto.ComparisonSymbol;
                                        obj.Value = AlertActionDto.Value;
                                        obj.Message = AlertActionDto.Message;
                                        obj.Action = AlertActionDto.Action;
                                        // Update marks the entity and all its properties as
                                        // modified, so every column is written even where the
                                        // value did not change.
                                        context.AlertActions.Update(obj);
                                        context.ChangeTracker.DetectChanges();
                                        // As in create, the logger runs after DetectChanges and
                                        // before SaveChanges, while the new values are still
                                        // pending.
                                        _loggerService.GenerateOperationsLog(context);
                                        context.SaveChanges();

                                        var json = new
                                        {
                                            IsSuccess = "1",
                                            Message = "Alert Action Updated",
                                            Id = obj.Id,
                                        };
                                        string response = JsonConvert.SerializeObject(json);
                                        return Ok(response);
                                    }
                                    var json1 = new
                                    {
                                        IsSuccess = "0",
                                        Message = "Invalid Credential"
                                    };
                                    string response1 = JsonConvert.SerializeObject(json1);
                                    return BadRequest(response1);
                                }
                                var json2 = new
                                {
                                    IsSuccess = "0",
                                    Message = "You Don't Have Permission"
                                };
                                string response2 = JsonConvert.SerializeObject(json2);
                                return BadRequest(response2);
                            }
                            var json3 = new
                            {
                                IsSuccess = "0",
                                Message = "You Don't Have The Right To Access"
                            };
                            string response3 = JsonConvert.SerializeObject(json3);
                            return BadRequest(response3);
                        }
                    }

                }
                catch
                {
                    // This catch takes any exception from either the create or the update branch,
                    // token parsing and database errors alike.
                    var json = new
                    {
                        IsSuccess = "0",
                        Message = "Something Went Wrong"
                    };
                    string response1 = JsonConvert.SerializeObject(json);
                    return BadRequest(response1);
                }
            }
            else
            {
                // Reached only when validation failed, so Errors holds at least one failure. Its
                // message becomes the response text.
                ValidationFailure errors = results.Errors.FirstOrDefault();
                var json = new
                {
                    IsSuccess = "0",
                    Message = errors.ErrorMessage
                };
                string response1 = JsonConvert.SerializeObject(json);
                return BadRequest(response1);
            }
        }
        #endregion


        #region AlertActionDelete
        /// <summary>
        /// Alert Action Delete
        /// </summary>
        [HttpGet("AlertActionDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AlertActionDelete(long Id)
        {
            // As in the list action, a missing or unreadable token throws inside this try and ends
            // in the generic failure reply.
            try
            {
                string accesstoken = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    accesstoken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(accesstoken);

                var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string? result = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> customRoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (result == null)
                {
                    var json = new
                    {
                        IsSuccess = "0",
                        Message = "Not Authorized"
                    };
                    string response = JsonConvert.SerializeObject(json);
                    return BadRequest(response);
                }
                else
                {
                    if (result == "SuperAdmin" || result == "Digital Monitoring And Analytics")
                    {
                        // Deleting requires SuperAdmin, or id 57 for the other accepted role.
                        if (result == "SuperAdmin" || customRoleIds.Contains(57))
                        {
                            // An Id of zero or below is refused before any query, with the same
                            // reply as an Id that matches no row.
                            if (Id <= 0)
                            {
                                var json = new
                                {
                                    IsSuccess = "0",
                                    Message = "Invalid Credential"
                                };
                                string response = JsonConvert.SerializeObject(json);
                                return BadRequest(response);
                            }
                            // Despite its name, the variable holds the whole tracked entity, which
                            // Remove needs.
                            var alertActionId = context.AlertActions.Where(x => x.Id == Id).FirstOrDefault();

                            if (alertActionId is not null)
                            {
                                // Remove marks the entity as Deleted. The logger then sees a
                                // pending deletion, and SaveChanges issues the delete.
                                context.AlertActions.Remove(alertActionId);
                                _loggerService.GenerateOperationsLog(context);
                                context.ChangeTracker.DetectChanges();
                                context.SaveChanges();

                                var json = new
                                {
                                    IsSuccess = "1",
                                    Message = "Alert Action Deleted"
                                };
                                string response = JsonConvert.SerializeObject(json);
                                return Ok(response);
                            }
                            var json1 = new
                            {
                                IsSuccess = "0",
                                Message = "Invalid Credential"
                            };
                            string response1 = JsonConvert.SerializeObject(json1);
                            return BadRequest(response1);
                        }
                        var json2 = new
                        {
                            IsSuccess = "0",
                            Message = "You Don't Have Permission"
                        };
                        string response2 = JsonConvert.SerializeObject(json2);
                        return BadRequest(response2);
                    }
                    var json3 = new
                    {
                        IsSuccess = "0",
                        Message = "You Don't Have The Right To Access"
                    };
                    string response3 = JsonConvert.SerializeObject(json3);
                    return BadRequest(response3);
                }
            }
            catch (Exception ex)
            {
                var json = new
                {
                    IsSuccess = "0",
                    Message = "Something Went Wrong"
                };
                string response1 = JsonConvert.SerializeObject(json);
                return BadRequest(response1);
            }
        }
        #endregion


        #region AlertActionView
        /// <summary>
        /// Alert Action View
        /// </summary>
        [HttpGet("AlertActionView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult AlertActionView(long Id)
        {
            // Unlike the other actions this one is synchronous. It performs no writes, so it
            // neither calls the logger nor SaveChanges.
            try
            {
                string accesstoken = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    accesstoken = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(accesstoken);

                var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string? result = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> customRoleIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (result == null)
                {
                    var json = new
                    {
                        IsSuccess = "0",
                        Message = "Not Authorized"
                    };
                    string response = JsonConvert.SerializeObject(json);
                    return BadRequest(response);
                }
                else
                {
                    if (result == "SuperAdmin" || result == "Digital Monitoring And Analytics")
                    {
                        // Viewing requires SuperAdmin, or id 58 for the other accepted role.
                        if (result == "SuperAdmin" || customRoleIds.Contains(58))
                        {
                            // An Id of zero or below is refused before the database is queried.
                            if (Id <= 0)
                            {
                                var json = new
                                {
                                    IsSuccess = "0",
                                    Message = "Invalid Credential"
                                };
                                string response = JsonConvert.SerializeObject(json);
                                return BadRequest(response);
                            }

                            // Uses the same row shape as the list action, filtered to one Id.
                            // FirstOrDefault executes the query and returns the first match or
                            // null.
                            var data = context.AlertActions
                                .Where(x => x.Id == Id)
                                .Select(x => new
                                {
                                    x.Id,
                                    AlertId = x.Alerts.Id,
                                    AlertName = x.Alerts.Name,
                                    DeviceParameterId = x.DeviceParameters != null ? (long?)x.DeviceParameters.Id : null,
                                    DeviceParameterName = x.DeviceParameters != null ? x.DeviceParameters.Name : null,
                                    DeviceCustomParameterId = x.DeviceCustomParameters != null ? (long?)x.DeviceCustomParameters.Id : null,
                                    DeviceCustomParameterName = x.DeviceCustomParameters != null ? x.DeviceCustomParameters.Name : null,
                                    x.ComparisonSymbol,
                                    x.Value,
                                    x.Message,
                                    x.Action,
                                })
                                .FirstOrDefault();

                            // Null means no row has that Id and leads to the "Invalid Credential"
                            // reply. A found row is returned alone under Data, without TotalRow.
                            if (data != null)
                            {
                                var json = new
                                {
                                    IsSuccess = "1",
                                    Data = data
                                };
                                string response = JsonConvert.SerializeObject(json);
                                return Ok(response);
                            }
                            var json1 = new
                            {
                                IsSuccess = "0",
                                Message = "Invalid Credential"
                            };
                            string response1 = JsonConvert.SerializeObject(json1);
                            return BadRequest(response1);
                        }
                        var json2 = new
                        {
                            IsSuccess = "0",
                            Message = "You Don't Have Permission"
                        };
                        string response2 = JsonConvert.SerializeObject(json2);
                        return BadRequest(response2);
                    }
                    var json3 = new
                    {
                        IsSuccess = "0",
                        Message = "You Don't Have The Right To Access"
                    };
                    string response3 = JsonConvert.SerializeObject(json3);
                    return BadRequest(response3);
                }
            }
            catch (Exception ex)
            {
                // As in the other actions, the exception is not surfaced, and the caller sees only
                // the generic message.
                var json = new
                {
                    IsSuccess = "0",
                    Message = "Something Went Wrong"
                };
                string response1 = JsonConvert.SerializeObject(json);
                return BadRequest(response1);
            }
        }
        #endregion




    }
}
