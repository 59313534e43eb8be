/*
 * Exposes HTTP endpoints to list, create, update, delete and view Alert records. Each one returns
 * a JSON string built with Newtonsoft.Json in a Status/Message shape, where Status "1" means
 * success and "0" means failure. Every action reads the bearer token from the Authorization
 * header, takes its subject claim as the user id, and asks UserCustomRoleIdsGetService for that
 * user's role and action ids. A null role is refused, SuperAdmin passes with no further checks,
 * the "Digital Monitoring And Analytics" role passes only when it holds the action id tied to that
 * endpoint, and any other role is refused.
 */
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Newtonsoft.Json;
using PharmaCommon.Services;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// Routes resolve to api/Alert plus each action's template, for example GET
    /// api/Alert/AlertView/7. Failures are mostly answered with a 400 and Status "0". An empty list
    /// page is the one Status "0" reply sent with a 200.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AlertController : ControllerBase
    {
        /// <summary>
        /// Shared EF Core context used for all Alert queries and saves. Each write action tracks
        /// its change and calls SaveChanges within the same request.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Resolves a user id to a role name and a collection of action ids. Both lookups are made
        /// on every request, before the role is tested.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// Receives the context after a change is tracked and before SaveChanges, in the create,
        /// update and delete paths.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;

        /// <summary>
        /// All three dependencies come from dependency injection and are stored unchanged on the
        /// controller instance.
        /// </summary>
        public AlertController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Returns one page of alerts, filtered by optional search terms and sorted by a chosen
        /// column, together with the total match count before paging. Only SuperAdmin, or the
        /// monitoring role holding action id 49, gets past the permission checks.
        /// </summary>
        [HttpGet("AlertList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AlertList([FromQuery] string? globalSearch, [FromQuery] string? name,
          [FromQuery] string? color, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = null)
        {
            try
            {
                // The token stays empty when the header is missing or lacks the "Bearer " prefix.
                // ReadJwtToken then throws, and the catch block answers "Something Went Wrong".
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken parses the compact JWT into its claims, and the sub claim supplies
                // the user id. A token with no sub claim leaves UserId null.
                var jwtToken = handler.ReadJwtToken(token);
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;

                // GetActionIds is called before the role is tested, so it also runs for users who
                // will be refused.
                var UserRole = UserCustomRoleIdsGetService.GetRole(UserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(UserId);
                // A null role is a separate case from a known role that is not listed. A known but
                // unlisted role falls through to the final "You Don't Have The Right To Access"
                // reply.
                if (UserRole == null)
                {
                    var res = new { Status = "0", Message = "Not Authorized" };
                    var jso = JsonConvert.SerializeObject(res);
                    return BadRequest(jso);
                }
                else if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check, while the monitoring role needs 49 among
                    // its action ids.
                    if (UserRole == "SuperAdmin" || Actions.Contains(49L))
                    {
                        var query = context.Alerts.AsQueryable();

                        // globalSearch matches when either Name or Color contains it, while name
                        // and color each narrow a single column. All supplied filters combine with
                        // AND. For example, globalSearch "red" with name "low" keeps only rows
                        // whose Name contains "low" and whose Name or Color contains "red".
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            query = query.Where(p => p.Name.Contains(globalSearch) || p.Color.Contains(globalSearch));
                        }

                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Name.Contains(name));
                        }

                        if (!string.IsNullOrEmpty(color))
                        {
                            query = query.Where(p => p.Color.Contains(color));
                        }

                        bool isSortDesc = sortDesc ?? false;
                        // sortBy is lowercased, so "Name" and "NAME" both sort by name. A null
                        // sortBy or any other value sorts by Id. An omitted sortDesc means
                        // ascending order.
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                query = !isSortDesc
                                    ? query.OrderBy(p => p.Name)
                                    : query.OrderByDescending(p => p.Name);
                                break;
                            case "color":
                                query = !isSortDesc
                                    ? query.OrderBy(p => p.Color)
                                    : query.OrderByDescending(p => p.Color);
                                break;
                            default:
                                query = !isSortDesc
                                    ? query.OrderBy(p => p.Id)
                                    : query.OrderByDescending(p => p.Id);
                                break;
                        }

                        // The count is taken after filtering but before Skip/Take, so TotalItems
                        // is the full match count. With 25 matches, skip 20 and take 10, the reply
                        // holds 5 rows and TotalItems is 25.
                        var totalItems = query.Count();

                        // Missing skip and take default to 0 and 10, which gives the first ten
                        // rows.
                        query = query
                        .Skip(skip ?? 0)
                            .Take(take ?? 10);
                        // The projection limits the query to Id, Name and Color, and ToList
                        // executes it.
                        var AlertList = query.Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            Color = x.Color
                        }).ToList();

                        // A page past the end, such as skip 30 with 25 matches, is empty. It
                        // yields "No Data Found" with a 200 status rather than a 400.
                        if (AlertList.Any())
                        {
                            var response = new { Status = "1", TotalItems = totalItems, AlertList = AlertList };
                            var json = JsonConvert.SerializeObject(response);
                            return Ok(json);
                        }
                        var response2 = new { Status = "0", Message = "No Data Found" };
                        var json2 = JsonConvert.SerializeObject(response2);
                        return Ok(json2);
                    }
                    var response3 = new { Status = "0", Message = "You Don't Have Permission" };
                    var json3 = JsonConvert.SerializeObject(response3);
                    return BadRequest(json3);
                }
                // Reached by any role other than the two named ones.
                var res4 = new { Status = "0", Message = "You Don't Have The Right To Access" };
                var json4 = JsonConvert.SerializeObject(res4);
                return BadRequest(json4);
            }
            catch (Exception)
            {
                // Any exception, including a missing or malformed token or a database error,
                // becomes the same generic 400 reply.
                var response = new { Status = "0", Message = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }



        /// <summary>
        /// Creates an alert when the body has no Id and updates the existing alert when it has one.
        /// Each branch checks its own permission id: 50 for create and 51 for update.
        /// </summary>
        [HttpPost("AlertCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AlertCreateUpdate([FromBody] AlertDto AlertDto)
        {
            // Validation runs before the token is read, so an invalid body gets the first
            // validator error whatever the caller's role.
            AlertDto.AlertDtoValidator validator = new AlertDto.AlertDtoValidator();
            var validationResult = validator.Validate(AlertDto);
            if (validationResult.IsValid)
            {
                try
                {
                    // A null Id selects the create branch. Any other value goes to the update
                    // lookup, where an id with no matching row ends in "Invalid Credential".
                    if (AlertDto.Id == null)
                    {
                        string token = string.Empty;
                        string authorizationHeader = Request.Headers["Authorization"];
                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            token = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }

                        var handler = new JwtSecurityTokenHandler();
                        var jwtToken = handler.ReadJwtToken(token);
                        var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;
                        var UserRole = UserCustomRoleIdsGetService.GetRole(UserId);
                        var Actions = UserCustomRoleIdsGetService.GetActionIds(UserId);
                        if (UserRole == null)
                        {
                            var res = new { Status = "0", Message = "Not Authorized" };
                            var jso = JsonConvert.SerializeObject(res);
                            return BadRequest(jso);
                        }
                        else if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                        {
                            if (UserRole == "SuperAdmin" || Actions.Contains(50L))
                            {
                                // Only Name and Color are copied from the body. The reply reads Id
                                // back from this entity after SaveChanges.
                                var data = new Alert
                                {
                                    Name = AlertDto.Name,
                                    Color = AlertDto.Color
                                };
                                context.Alerts.Add(data);
                                // DetectChanges runs before the logger receives the context, so
                                // the tracker state is current at that point. SaveChanges comes
                                // last, so the logger is called before anything is written.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();
                                
                                var res4 = new { Status = "1", Message = "Alert Created", Id = data.Id };
                                var jso = JsonConvert.SerializeObject(res4);
                                return Ok(jso);
                            }
                            var res6 = new { Status = "0", Message = "You Don't Have Permission" };
                            var jso2 = JsonConvert.SerializeObject(res6);
                            return BadRequest(jso2);
                        }
                        var res5 = new { Status = "0", Message = "You Don't Have The Right To Access" };
                        var jso3 = JsonConvert.SerializeObject(res5);
                        return BadRequest(jso3);
                    }
                    else
                    {
                        string token = string.Empty;
                        string authorizationHeader = Request.Headers["Authorization"];
                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            token = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }

                        var handler = new JwtSecurityTokenHandler();
                        var jwtToken = handler.ReadJwtToken(token);
                        var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;
                        var UserRole = UserCustomRoleIdsGetService.GetRole(UserId);
                        var Actions = UserCustomRoleIdsGetService.GetActionIds(UserId);
                        if (UserRole == null)
                        {
                            var res = new { Status = "0", Message = "Not Authorized" };
                            var jso = JsonConvert.SerializeObject(res);
                            return BadRequest(jso);
                        }
                        else if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                        {
                            if (UserRole == "SuperAdmin" || Actions.Contains(51L))
                            {
                                // The entity is loaded first so that a missing row can be reported
                                // as an error instead of updating a key that does not exist.
                                var data = context.Alerts.Where(x => x.Id == AlertDto.Id).FirstOrDefault();
                                if (data != null)
                                {
                                    data.Name = AlertDto.Name;
                                    data.Color = AlertDto.Color;
                                    // The entity is already tracked from the query above. Update
                                    // marks it Modified, and DetectChanges refreshes tracker state
                                    // before logging and saving.
                                    context.Alerts.Update(data);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();

                                    var res4 = new { Status = "1", Message = "Alert Updated", Id = data.Id };
                                    var jso = JsonConvert.SerializeObject(res4);
                                    return Ok(jso);
                                }
                                // A missing alert id is reported as "Invalid Credential", the same
                                // message this controller uses for other not-found cases.
                                var res3 = new { Status = "0", Message = "Invalid Credential" };
                                var jso2 = JsonConvert.SerializeObject(res3);
                                return BadRequest(jso2);
                            }
                            var res6 = new { Status = "0", Message = "You Don't Have Permission" };
                            var jso3 = JsonConvert.SerializeObject(res6);
                            return BadRequest(jso3);
                        }
                        var res5 = new { Status = "0", Message = "You Don't Have The Right To Access" };
                        var jso4 = JsonConvert.SerializeObject(res5);
                        return BadRequest(jso4);
                    }
                }
                catch
                {
                    var res = new { Status = "0", Message = "Something Went Wrong" };
                    var json = JsonConvert.SerializeObject(res);
                    return BadRequest(json);
                }
            }
            // Only the first validation error is returned, even when several rules fail.
            var failureMessage = validationResult.Errors.FirstOrDefault();
            var res2 = new { Status = "0", Message = failureMessage.ErrorMessage };
            var json2 = JsonConvert.SerializeObject(res2);
            return BadRequest(json2);
        }


        /// <summary>
        /// Deletes an alert by id through an HTTP GET route. The monitoring role needs action id
        /// 52.
        /// </summary>
        [HttpGet("AlertDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AlertDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;
                var UserRole = UserCustomRoleIdsGetService.GetRole(UserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(UserId);
                if (UserRole == null)
                {
                    var res = new { Status = "0", Message = "Not Authorized" };
                    var jso = JsonConvert.SerializeObject(res);
                    return BadRequest(jso);
                }
                else if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                {
                    if (UserRole == "SuperAdmin" || Actions.Contains(52L))
                    {
                        // The id check comes after the permission checks, so a user without rights
                        // gets a permission message even for id 0.
                        if (Id <= 0)
                        {
                            var responseValue = new { Status = "0", Message = "Invalid Credential" };
                            var json = JsonConvert.SerializeObject(responseValue);
                            return BadRequest(json);
                        }
                        var data = context.Alerts.Where(x=>x.Id == Id).FirstOrDefault();

                        if (data != null)
                        {
                            // Remove marks the entity Deleted directly. Here the logger is called
                            // before DetectChanges, the reverse of the order in the create and
                            // update paths.
                            context.Alerts.Remove(data);
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();
                            var responseValue = new { Status = "1", Message = "Alert Deleted" };
                            var json = JsonConvert.SerializeObject(responseValue);
                            return Ok(json);
                        }
                        // An id with no matching row gets the same reply as a non-positive id.
                        var response3 = new { Status = "0", Message = "Invalid Credential" };
                        var json3 = JsonConvert.SerializeObject(response3);
                        return BadRequest(json3);
                    }
                    var response4 = new { Status = "0", Message = "You Don't Have Permission" };
                    var json4 = JsonConvert.SerializeObject(response4);
                    return BadRequest(json4);
                }
                var res5 = new { Status = "0", Message = "You Don't Have The Right To Access" };
                var json5 = JsonConvert.SerializeObject(res5);
                return BadRequest(json5);
            }
            catch (Exception)
            {
                var response = new { Status = "0", Message = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Returns one alert's Id, Name and Color wrapped under Data. The monitoring role needs
        /// action id 53. This action is synchronous, unlike the other three.
        /// </summary>
        [HttpGet("AlertView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult AlertView(long Id)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;
                var UserRole = UserCustomRoleIdsGetService.GetRole(UserId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(UserId);
                if (UserRole == null)
                {
                    var res = new { Status = "0", Message = "Not Authorized" };
                    var jso = JsonConvert.SerializeObject(res);
                    return BadRequest(jso);
                }
                else if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                {
                    if (UserRole == "SuperAdmin" || Actions.Contains(53L))
                    {
                        // As in delete, a non-positive id is rejected only after the permission
                        // checks pass.
                        if (Id <= 0)
                        {
                            var responseValue = new { Status = "0", Message = "Invalid Credential" };
                            var json = JsonConvert.SerializeObject(responseValue);
                            return BadRequest(json);
                        }
                        // Projecting inside the query reads only the three returned columns.
                        // FirstOrDefault yields null when no row matches.
                        var data = context.Alerts.Where(x=>x.Id == Id).Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            Color = x.Color
                        }).FirstOrDefault();

                        // A null result means no alert has this id. It is answered as "Invalid
                        // Credential" with a 400.
                        if (data != null)
                        {
                            var responseValue = new { Status = "1", Data = data };
                            var json = JsonConvert.SerializeObject(responseValue);
                            return Ok(json);
                        }
                        var response3 = new { Status = "0", Message = "Invalid Credential" };
                        var json3 = JsonConvert.SerializeObject(response3);
                        return BadRequest(json3);
                    }
                    var response4 = new { Status = "0", Message = "You Don't Have Permission" };
                    var json4 = JsonConvert.SerializeObject(response4);
                    return BadRequest(json4);
                }
                var res5 = new { Status = "0", Message = "You Don't Have The Right To Access" };
                var json5 = JsonConvert.SerializeObject(res5);
                return BadRequest(json5);
            }
            catch (Exception)
            {
                var response = new { Status = "0", Message = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }
    }
}
