/*
 * Exposes HTTP endpoints to list, create or update, delete and view Icon rows stored through
 * ApplicationDbContext. Each endpoint reads the caller's "sub" claim from the bearer token and
 * asks UserCustomRoleIdsGetService for a role and a set of action ids. A role of SuperAdmin passes
 * on its own; the "Digital Monitoring And Analytics" role passes only with the endpoint's action
 * id; any other role, or none, is refused. Writes go through the change tracker, then
 * EntityOperationsLoggerService, then SaveChanges. Every reply is an anonymous object serialized
 * to a JSON string with Newtonsoft.Json and returned through Ok or BadRequest.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Mvc;
using PharmaCommon.Data;
using PharmaApi.Dtos;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;
using PharmaApi.Services;
using Microsoft.AspNetCore.Authorization;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// Routes resolve under api/Icon, so the actions answer at paths such as api/Icon/IconList and
    /// api/Icon/IconView/{Id}.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class IconController : ControllerBase
    {
        /// <summary>
        /// Injected dependencies shared by all actions: the EF context that holds the Icons set,
        /// the logger that receives the context before each save, and the service that maps a user
        /// id to a role name and action ids.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly EntityOperationsLoggerService _loggerService;
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        /// <summary>
        /// All three dependencies come from dependency injection, and the constructor only stores
        /// them.
        /// </summary>
        public IconController(ApplicationDbContext context, EntityOperationsLoggerService loggerService,UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;

        }


        // List Item

        [HttpGet("IconList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> IconList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? color,[FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = null)
        {

            // Lists icons after the role and action-id 59 check. The filters are applied, then
            // sorting, then a count, then paging, and only the projected page is loaded. Any
            // exception, including one from reading the token, ends in the catch block's
            // "Something Went Wrong" reply.
            try
            {

                // The token stays empty unless the header begins with the exact, case-sensitive
                // text "Bearer ". ReadJwtToken then throws on the empty string, and the catch
                // handles that.
                string token = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                // ReadJwtToken only parses the token so its claims can be read here.
                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                // The "sub" claim is taken as the user id. If the claim is absent, null is passed
                // to both service calls.
                var userIdClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var UserRole = UserCustomRoleIdsGetService.GetRole(userIdClaim);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userIdClaim);

                // A null role is answered with "Not Authorized", and the action ids are not
                // consulted.
                if (UserRole == null)
                {
                    var Response11 = new { response = "0", message = "Not Authorized" };
                    var resp11 = Newtonsoft.Json.JsonConvert.SerializeObject(Response11);
                    return BadRequest(resp11);
                }
                else
                {
                    // Only these two role names go on to the permission check; any other non-null
                    // role gets "You Don't Have The Right To Access".
                    if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                    {

                        // SuperAdmin short-circuits the OR, so its action ids are never inspected.
                        // The other role needs 59 among its action ids.
                        if (UserRole == "SuperAdmin" || actionIds.Contains(59))
                        {

                            // The query stays an IQueryable, so each filter and the ordering below
                            // become part of one database query, run later by Count and ToList.
                            var query = context.Icons.AsQueryable();

                            // globalSearch matches when either Name or Color contains it. The
                            // named filters below are then ANDed on top, so globalSearch "re" with
                            // color "blue" keeps only rows whose Color contains "blue" and whose
                            // Name or Color contains "re".
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                query = query.Where(p => p.Name.Contains(globalSearch) || p.Color.Contains(globalSearch));

                            }

                            // Empty or null filter values are skipped entirely rather than
                            // matching everything through Contains("").
                            if (!string.IsNullOrEmpty(name))
                            {
                                query = query.Where(p => p.Name.Contains(name));
                            }
                            if (!string.IsNullOrEmpty(color))
                            {
                                query = query.Where(p => p.Color.Contains(color));
                            }

                            // A missing sortDesc means ascending.
                            bool SortDescending = sortDesc ?? false;
                            // sortBy is compared in lower case, so "Name", "NAME" and "name" all
                            // sort by Name. A null sortBy yields null and falls to the default
                            // case.
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    query = SortDescending ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                                    break;
                                case "color":
                                    query = SortDescending ? query.OrderByDescending(p => p.Color) : query.OrderBy(p => p.Color);
                                    break;
                                // Any unrecognised sortBy, or none at all, orders by Id, which
                                // gives Skip and Take a stable order.
                                default:
                                    query = SortDescending ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                    break;
                            }

                            // The count runs before Skip and Take, so total is the number of all
                            // filtered rows and not the page size. For example, 35 matches with
                            // skip 20 and take 10 return rows 21 to 30 with total 35.
                            int total = query.Count();

                            // Missing paging values default to skipping 0 and taking 10, so a
                            // request with no query string returns the first ten icons by Id.
                            query = query.Skip(skip ?? 0).Take(take ?? 10);

                            // Only Id, Name, Color and Image are selected, so the database returns
                            // just these columns and ToList runs the query.
                            var getData = query.Select(x => new { x.Id, x.Name, x.Color, x.Image }).ToList();

                            // A page past the end is empty and goes to the else branch. With 35
                            // matches and skip 40, the caller gets "No Data Found" and no total.
                            if (getData.Any())
                            {
                                var response = new { responseCode = "1", total = total, data = getData };
                                var jsonRes = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return Ok(jsonRes);
                            }
                            else
                            {
                                // The empty result still returns 200 OK, but it uses the
                                // "response" key with "0" instead of "responseCode".
                                var response = new { response = "0", message = "No Data Found" };
                                var jsonRes = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return Ok(jsonRes);
                            }

                        }
                        else
                        {
                            var Response = new { response = "0", message = "You Don't Have Permission" };
                            var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                            return BadRequest(resp);
                        }
                    }
                    else
                    {
                        var Response = new { response = "0", message = "You Don't Have The Right To Access" };
                        var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                        return BadRequest(resp);
                    }
                }
            }
            catch (Exception)
            {
                var response = new { response = "0", message = "Something Went Wrong" };
                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                return BadRequest(resp);
            }
        }

        /// <summary>
        /// A single POST handles both operations: a DTO with a null Id creates an icon under action
        /// id 60, and a DTO with an Id updates that icon under action id 61. Validation runs before
        /// the token is read, so an invalid body is refused even when the caller has no role.
        /// </summary>
        [HttpPost("IconCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> IconCreate([FromBody] IconDto IconDto)
        {
            IActionResult result;
            // The validator is built and run on every call. Its rules sit with IconDto and are not
            // repeated here.
            IconDto.IconDtoValidator validationRules = new IconDto.IconDtoValidator();
            var validationResult = validationRules.Validate(IconDto);

            // Only the valid branch is wrapped in try. The invalid branch assigns result, the only
            // path that reaches the return at the end of the method.
            if (validationResult.IsValid)
            {
                try
                {

                    // A null Id selects creation; any value, zero included, selects the update
                    // branch and its lookup.
                    if (IconDto.Id == null)
                    {
                        string token = string.Empty;
                        var authorizationHeader = Request.Headers["Authorization"].ToString();
                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            token = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(token);
                        var userIdClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var UserRole = UserCustomRoleIdsGetService.GetRole(userIdClaim);
                        var actionIds = UserCustomRoleIdsGetService.GetActionIds(userIdClaim);

                        if (UserRole == null)
                        {
                            var Response11 = new { response = "0", message = "Not Authorized" };
                            var resp11 = Newtonsoft.Json.JsonConvert.SerializeObject(Response11);
                            return BadRequest(resp11);
                        }
                        else
                        {
                            if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                            {

                                // Creating needs action id 60 unless the role is SuperAdmin.
                                if (UserRole == "SuperAdmin" || actionIds.Contains(60))
                                {
                                    // Only Name, Color and Image are copied from the DTO. Id is
                                    // left for the database to assign on save.
                                    var CreateData = new Icon

                                    {
                                        Name = IconDto.Name,
                                        Color = IconDto.Color,
                                        Image = IconDto.Image
                                    };

                                    // Add puts the new entity in the Added state; nothing is
                                    // written until SaveChanges.
                                    context.Icons.Add(CreateData);
                                    // DetectChanges brings the change tracker's entries up to date
                                    // before the context is handed to the logger, so the logger
                                    // sees the pending insert.
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    // SaveChanges writes the insert, along with anything the
                                    // logger added to the same context, in one call. After it the
                                    // generated key is set on CreateData.
                                    context.SaveChanges();
                                    // The reply carries the new Id, read from CreateData only
                                    // after SaveChanges has filled it in.
                                    var response = new { responseCode = "1", message = "Icon Created", Id = CreateData.Id };
                                    var _Resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                    return Ok(_Resp);
                                }
                                else
                                {
                                    var Response1 = new { response = "0", message = "You Don't Have Permission" };
                                    var resp1 = Newtonsoft.Json.JsonConvert.SerializeObject(Response1);
                                    return BadRequest(resp1);
                                }
                            }
                            else
                            {
                                var Response1 = new { response = "0", message = "You Don't Have The Right To Access" };
                                var resp1 = Newtonsoft.Json.JsonConvert.SerializeObject(Response1);
                                return BadRequest(resp1);
                            }

                        }
                    }
                    else
                    {
                        // The update branch repeats the same token and role steps as creation but
                        // checks action id 61.
                        string token = string.Empty;
                        var authorizationHeader = Request.Headers["Authorization"].ToString();
                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            token = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(token);
                        var userIdClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var UserRole = UserCustomRoleIdsGetService.GetRole(userIdClaim);
                        var actionIds = UserCustomRoleIdsGetService.GetActionIds(userIdClaim);
                        if (UserRole == null)
                        {
                            var Response11 = new { response = "0", message = "Not Authorized" };
                            var resp11 = Newtonsoft.Json.JsonConvert.SerializeObject(Response11);
                            return BadRequest(resp11);
                        }
                        else
                        {
                            if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                            {

                                // Updating needs action id 61 unless the role is SuperAdmin.
                                if (UserRole == "SuperAdmin" || actionIds.Contains(61))
                                {

                                    // The row is loaded and tracked first, so the assignments
                                    // below change the tracked entity in place.
                                    var data = context.Icons.Where(x => x.Id == IconDto.Id).FirstOrDefault();
                                    if (data != null)
                                    {
                                        data.Name = IconDto.Name;
                                        data.Color = IconDto.Color;
                                        data.Image = IconDto.Image;

                                        // Update marks the whole entity as modified, so all its
                                        // columns are written even if a value did not change.
                                        context.Icons.Update(data);
                                        context.ChangeTracker.DetectChanges();
                                        _loggerService.GenerateOperationsLog(context);
                                        context.SaveChanges();
                                        var response = new { responseCode = "1", message = "Icon Updated", Id = data.Id };
                                        var _Resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                        return Ok(_Resp);
                                    }
                                    else
                                    {
                                        // An Id with no matching row is refused with "Invalid
                                        // Credential" and nothing is saved.
                                        var response = new { response = "0", message = "Invalid Credential" };
                                        var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                        return BadRequest(resp);
                                    }
                                }
                                else
                                {
                                    var Response1 = new { response = "0", message = "You Don't Have Permission" };
                                    var resp1 = Newtonsoft.Json.JsonConvert.SerializeObject(Response1);
                                    return BadRequest(resp1);
                                }
                            }
                            else
                            {
                                var Response1 = new { response = "0", message = "You Don't Have The Right To Access" };
                                var resp1 = Newtonsoft.Json.JsonConvert.SerializeObject(Response1);
                                return BadRequest(resp1);
                            }

                        }

                    }

                }
                catch
                {
                    // Exceptions from the token, the services, the logger or SaveChanges all end
                    // here with a generic message and no detail.
                    var Response = new { response = "0", message = "Something Went Wrong" };
                    var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                    return BadRequest(resp);
                }
            }
            else
            {
                // Only the first validation error is reported, so a body with several bad fields
                // shows just one message per request.
                var message = validationResult.Errors.FirstOrDefault();
                var Response = new { response = "0", message = message.ErrorMessage };
                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                result = BadRequest(resp);
            }
            // Every path inside the valid branch returns directly, so this line is reached only
            // after a validation failure.
            return result;

        }


        /// <summary>
        /// Deletes one icon by route Id after the role and action-id 62 check. It is exposed as a
        /// GET, so a plain GET to api/Icon/IconDelete/5 removes icon 5 when the caller is allowed.
        /// </summary>
        [HttpGet("IconDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> IconDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var userIdClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var UserRole = UserCustomRoleIdsGetService.GetRole(userIdClaim);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userIdClaim);
                if (UserRole == null)
                {
                    var Response11 = new { response = "0", message = "Not Authorized" };
                    var resp11 = Newtonsoft.Json.JsonConvert.SerializeObject(Response11);
                    return BadRequest(resp11);
                }
                else
                {
                    if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                    {

                        if (UserRole == "SuperAdmin" || actionIds.Contains(62))
                        {

                            // Ids of zero or below are refused before any query. The check comes
                            // after the permission checks, so an unauthorised caller sees the
                            // permission message instead.
                            if (Id <= 0)
                            {
                                var response = new { response = "0", message = "Invalid Credential" };
                                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return BadRequest(resp);
                            }

                            // The entity is loaded first because Remove needs a tracked instance.
                            // A missing row leads to "Invalid Credential" below.
                            var DeleteQuery = context.Icons.Where(x => x.Id == Id).FirstOrDefault();

                            if (DeleteQuery != null)
                            {
                                // Remove marks the entity as Deleted. In this action the logger is
                                // called after Remove and before DetectChanges.
                                context.Icons.Remove(DeleteQuery);
                                _loggerService.GenerateOperationsLog(context);
                                context.ChangeTracker.DetectChanges();
                                // SaveChanges issues the delete together with any changes the
                                // logger made to the context.
                                context.SaveChanges();
                                var response = new { responseCode = "1", message = "Icon Deleted" };
                                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return Ok(resp);
                            }
                            else
                            {
                                var response = new { response = "0", message = "Invalid Credential" };
                                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return BadRequest(resp);
                            }
                        }
                        else
                        {
                            var Response = new { response = "0", message = "You Don't Have Permission" };
                            var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                            return BadRequest(resp);
                        }
                    }
                    else
                    {
                        var Response = new { response = "0", message = "You Don't Have The Right To Access" };
                        var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                        return BadRequest(resp);
                    }
                }
            }
            catch (Exception)
            {
                var response = new { response = "0", message = "Something Went Wrong" };
                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                return BadRequest(resp);
            }
        }

        /// <summary>
        /// Returns one icon's Id, Name, Color and Image after the role and action-id 63 check. This
        /// action is synchronous and uses the same token and role flow as the others.
        /// </summary>
        [HttpGet("IconView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult IconView(long Id)
        {
            try
            {
                string token = string.Empty;
                var authorizationHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var userIdClaim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var UserRole = UserCustomRoleIdsGetService.GetRole(userIdClaim);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userIdClaim);
                if (UserRole == null)
                {
                    var Response11 = new { response = "0", message = "Not Authorized" };
                    var resp11 = Newtonsoft.Json.JsonConvert.SerializeObject(Response11);
                    return BadRequest(resp11);
                }
                else
                {
                    if (UserRole == "SuperAdmin" || UserRole == "Digital Monitoring And Analytics")
                    {
                        if (UserRole == "SuperAdmin" || actionIds.Contains(63))
                        {
                            // Non-positive Ids get the same "Invalid Credential" reply as an Id
                            // that matches no row, so callers cannot tell the two apart.
                            if (Id <= 0)
                            {
                                var response = new { response = "0", message = "Invalid Credential" };
                                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return BadRequest(resp);
                            }


                            // The projection runs in the query, so only these four columns are
                            // read and no entity is tracked.
                            var getData = context.Icons.Where(x => x.Id == Id).Select(x => new {
                                x.Id,
                                x.Name,
                                x.Color,
                                x.Image
                            }).FirstOrDefault();

                            if (getData != null)
                            {
                                var response = new { responseCode = "1", data = getData };
                                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return Ok(resp);
                            }
                            else
                            {
                                // A missing icon is answered with 400 Bad Request, not 404.
                                var response = new { response = "0", message = "Invalid Credential" };
                                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                                return BadRequest(resp);
                            }
                        }
                        else
                        {
                            var Response = new { response = "0", message = "You Don't Have Permission" };
                            var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                            return BadRequest(resp);
                        }
                    }
                    else
                    {
                        var Response = new { response = "0", message = "You Don't Have The Right To Access" };
                        var resp = Newtonsoft.Json.JsonConvert.SerializeObject(Response);
                        return BadRequest(resp);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from parsing an empty or malformed token, is
                // reported with the same generic message as the other actions.
                var response = new { response = "0", message = "Something Went Wrong" };
                var resp = Newtonsoft.Json.JsonConvert.SerializeObject(response);
                return BadRequest(resp);
            }
        }
    }
}
