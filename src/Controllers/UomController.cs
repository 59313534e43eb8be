/*
 * Exposes HTTP endpoints under api/Uom for listing, creating or updating, deleting and viewing Uom
 * records through ApplicationDbContext. Every action first reads the caller's id from the sub
 * claim of the bearer token. It then asks UserCustomRoleIdsGetService for that user's role and
 * action ids, and lets through only three named roles; SuperAdmin skips the per-action id check.
 * Writes are staged on the shared context, handed to EntityOperationsLoggerService while still
 * pending, and then saved. Each outcome is an anonymous object serialized to a JSON string, with
 * status "1" for success or "0" plus a message for failure.
 */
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
using System.Security.Claims;


namespace PharmaApi.Controllers
{

    /// <summary>
    /// Carries a Uom's id, name and symbol, each nullable so any of them may be absent from a
    /// payload.
    /// </summary>
    public class UomsDtoNew
    {
        public long? Id { get; set; }
        public string? Name { get; set; }

        public string? Symbol { get; set; }
    }

    /// <summary>
    /// The route template resolves to api/Uom, so the actions answer at api/Uom/UomList,
    /// api/Uom/UomCreateUpdate, api/Uom/UomDelete/{Id} and api/Uom/UomView/{Id}.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class UomController : ControllerBase
    {

        /// <summary>
        /// Injected database context; every read and write in this controller goes through it, and
        /// each write is committed by its SaveChanges call.
        /// </summary>
        private readonly ApplicationDbContext context;


        /// <summary>
        /// Is handed the context after each write is staged and before SaveChanges, so it runs
        /// while the entity operation is still pending.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Turns a user id into a role name and a collection of action ids; the field shares its
        /// type's name, so calls on it read like static calls but go to this injected instance.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        /// <summary>
        /// All three dependencies arrive through constructor injection and are kept unchanged for
        /// the controller's lifetime.
        /// </summary>
        public UomController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {

            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Get List Uom
        /// </summary>
        /// <returns></returns>
        [HttpGet("UomList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UomList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? symbol, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = null)
        {
            // The steps run in order: identify the caller from the token, check the role and
            // action id 13, build a filtered, sorted and paged query, then return the page with
            // the total match count. Any exception, including a token that cannot be read, lands
            // in the catch below.
            try
            {
                string? baererToken = string.Empty;
                string? authHeader = Request.Headers["Authorization"].ToString();
                // A header that is missing or lacks the Bearer prefix leaves the token empty;
                // ReadJwtToken then throws, and the catch turns that into "Something Went Wrong".
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    baererToken = authHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                // Parses the compact JWT into header and payload so its claims can be read.
                var jwtSecurityToken = handler.ReadJwtToken(baererToken);
                // userId is null when the token has no sub claim, and it is passed on to the role
                // service as is.
                var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(userId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);


                // A null role stops the request before any role-name or action check.
                if (role == null)
                {
                    var response = new { status = "0", message = "Not Authorized" };
                    var jsonResponse = JsonConvert.SerializeObject(response);
                    return BadRequest(jsonResponse);
                }
                // Only these three role names get past this point; any other non-null role gets
                // "You Don't Have The Right To Access".
                if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without consulting Actions; the other two roles need
                    // action id 13 in their list, otherwise the reply is "You Don't Have
                    // Permission".
                    if (role == "SuperAdmin" || Actions.Contains(13))
                    {

                        // The filters below are added one after another, so they combine with AND.
                        // The query only runs at Count and ToList.
                        IQueryable<Uom> query = context.Uoms.AsQueryable();

                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            // globalSearch matches a substring of either Name or Symbol; for
                            // example, "g" matches both a row named Gram and a row whose symbol is
                            // kg.
                            query = query.Where(p => p.Name.Contains(globalSearch) || p.Symbol.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Name.Contains(name));
                        }
                        if (!string.IsNullOrEmpty(symbol))
                        {
                            query = query.Where(p => p.Symbol.Contains(symbol));
                        }
                        // A missing sortDesc means ascending order.
                        var isDescending = sortDesc ?? false;

                        // sortBy is lower-cased, so "Name" and "NAME" both sort by name. A null or
                        // unknown value falls back to Id, which keeps page order stable between
                        // calls.
                        query = sortBy?.ToLower() switch
                        {
                            "name" => isDescending ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name),
                            "symbol" => isDescending ? query.OrderByDescending(p => p.Symbol) : query.OrderBy(p => p.Symbol),
                            _ => isDescending ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id)
                        };

                        // The count is taken after filtering but before Skip and Take, so
                        // totalRecord is the full number of matches. With 25 matches, skip=20 and
                        // take=10, the page holds 5 rows while totalRecord stays 25.
                        var totalRecords = query.Count();
                        // With no paging parameters, the first 10 rows in sort order are returned.
                        query = query.Skip(skip ?? 0).Take(take ?? 10);

                        // Projects only Id, Name and Symbol, so no other Uom columns are loaded or
                        // serialized.
                        var UomList = query.Select(x => new { x.Id, x.Name, x.Symbol }).ToList();
                        // An empty page still answers 200, but with status "0". This happens even
                        // when matches exist and skip runs past them, for example skip=30 with 25
                        // matches.
                        if (UomList.Any())
                        {

                            var responseData = new { status = "1", totalRecord = totalRecords, UomList = UomList };
                            var jsonResponse = JsonConvert.SerializeObject(responseData);
                            return Ok(jsonResponse);
                        }
                        var response = new { status = "0", message = "No Data Found" };
                        var jsonResponseNoData = JsonConvert.SerializeObject(response);
                        return Ok(jsonResponseNoData);

                    }
                    else
                    {
                        var response = new { status = "0", message = "You Don't Have Permission" };
                        var jsonResponse = JsonConvert.SerializeObject(response);
                        return BadRequest(jsonResponse);
                    }
                }


                else
                {
                    var response = new { status = "0", message = "You Don't Have The Right To Access" };
                    var jsonResponse = JsonConvert.SerializeObject(response);

                    return BadRequest(jsonResponse);
                }
            }
            catch (Exception)
            {
                // Any failure in this method, from token parsing to the database query, returns
                // this same message with no detail.
                var response = new { status = "0", message = "Something Went Wrong" };
                var jsonResponse = JsonConvert.SerializeObject(response);
                return BadRequest(jsonResponse);

            }
        }

        /// <summary>
        /// Create Uom
        /// </summary>
        /// <param name="UomDto"></param>
        /// <returns></returns>
        [HttpPost("UomCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UomCreate([FromBody] UomDto UomDto)
        {
            // Validation runs before the try block and before the caller is identified, so invalid
            // input is rejected with a validator message whatever the caller's role.
            var validator = new UomDto.UomDtoValidator();
            var validationResult = validator.Validate(UomDto);
            if (validationResult.IsValid)
            {
                try
                {
                    // A null Id selects the create branch, which needs action id 14; any Id value
                    // selects the update branch, which needs action id 15. Both branches repeat
                    // the same token and role steps.
                    if (UomDto.Id == null)
                    {
                        string? baererToken = string.Empty;
                        string? authHeader = Request.Headers["Authorization"];
                        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                        {
                            baererToken = authHeader.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(baererToken);
                        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var role = UserCustomRoleIdsGetService.GetRole(userId);
                        var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);

                        if (role == null)
                        {
                            var response = new { status = "0", message = "Not Authorized" };
                            var jsonResponse = JsonConvert.SerializeObject(response);
                            return BadRequest(jsonResponse);
                        }
                        if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                        {
                            if (role == "SuperAdmin" || Actions.Contains(14))
                            {

                                // Only Name and Symbol are copied from the request; Id is not set
                                // here.
                                Uom uom_new = new Uom
                                {
                                    Name = UomDto.Name,
                                    Symbol = UomDto.Symbol

                                };
                                context.Uoms.Add(uom_new);
                                // DetectChanges runs first, then the logger gets the context while
                                // the new entity is still pending, and only then does SaveChanges
                                // commit it.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();
                                // uom_new.Id is read after SaveChanges, when EF Core fills in a
                                // store-generated key, and is returned so the client can refer to
                                // the new record.
                                var response = new { status = "1", message = "Uom Created", Id = uom_new.Id };
                                var jsonResponse = JsonConvert.SerializeObject(response);
                                return Ok(jsonResponse);
                            }
                            else
                            {
                                var response = new { status = "0", message = "You Don't Have Permission" };
                                var jsonResponse = JsonConvert.SerializeObject(response);
                                return BadRequest(jsonResponse);
                            }
                        }
                        else
                        {
                            var response = new { status = "0", message = "You Don't Have The Right To Access" };
                            var jsonResponse = JsonConvert.SerializeObject(response);

                            return BadRequest(jsonResponse);
                        }

                    }
                    // update Uom
                    else
                    {
                        string? baererToken = string.Empty;
                        string? authHeader = Request.Headers["Authorization"];
                        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                        {
                            baererToken = authHeader.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(baererToken);
                        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var role = UserCustomRoleIdsGetService.GetRole(userId);
                        var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);

                        if (role == null)
                        {
                            var response = new { status = "0", message = "Not Authorized" };
                            var jsonResponse = JsonConvert.SerializeObject(response);
                            return BadRequest(jsonResponse);
                        }
                        if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                        {
                            if (role == "SuperAdmin" || Actions.Contains(15))
                            {

                                // The row found here is tracked by the context, so the edits below
                                // apply to that same instance.
                                var uom = context.Uoms.Where(x => x.Id == UomDto.Id).FirstOrDefault();

                                // When no row has that Id, the update does not create one; it
                                // falls through to the "Invalid Credential" BadRequest.
                                if (uom != null)
                                {
                                    uom.Name = UomDto.Name;
                                    uom.Symbol = UomDto.Symbol;
                                    // Update marks the whole entity as modified, so every mapped
                                    // column is written on save, not only Name and Symbol.
                                    context.Uoms.Update(uom);
                                    context.ChangeTracker.DetectChanges();
                                    // As in the create branch, the logger runs after DetectChanges
                                    // and before the save.
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var response = new { status = "1", message = "Uom Updated", Id = uom.Id };
                                    var jsonResponse = JsonConvert.SerializeObject(response);
                                    return Ok(jsonResponse);

                                }
                                var response1 = new { status = "0", message = "Invalid Credential" };
                                var jsonResponse1 = JsonConvert.SerializeObject(response1);
                                return BadRequest(jsonResponse1);

                            }
                            else
                            {
                                var response = new { status = "0", message = "You Don't Have Permission" };
                                var jsonResponse = JsonConvert.SerializeObject(response);
                                return BadRequest(jsonResponse);
                            }
                        }
                        else
                        {
                            var response = new { status = "0", message = "You Don't Have The Right To Access" };
                            var jsonResponse = JsonConvert.SerializeObject(response);

                            return BadRequest(jsonResponse);
                        }
                    }
                }
                catch
                {
                    // This catch only covers failures after validation has passed, such as token
                    // parsing, role lookup or the database save.
                    var response = new { status = "0", message = "Something Went Wrong" };
                    var jsonResponse = JsonConvert.SerializeObject(response);
                    return BadRequest(jsonResponse);
                }
            }
            else
            {
                // Only the first failure message is sent back, even when several rules fail.
                var firstError = validationResult.Errors.FirstOrDefault();
                var response = new { status = "0", message = firstError.ErrorMessage };
                var jsonResponse = JsonConvert.SerializeObject(response);
                return BadRequest(jsonResponse);

            }
        }

        /// <summary>
        /// Uom Delete 
        /// </summary>
        [HttpGet("UomDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UomDelete(long Id)
        {

            // Uses the same caller checks as the list, with action id 16. Non-positive ids are
            // rejected before any query, and an id with no matching row gets the same "Invalid
            // Credential" reply.
            try
            {
                string? baererToken = string.Empty;
                string? authHeader = Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    baererToken = authHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(baererToken);
                var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(userId);
                var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);

                if (role == null)
                {
                    var response = new { status = "0", message = "Not Authorized" };
                    var jsonResponse = JsonConvert.SerializeObject(response);
                    return BadRequest(jsonResponse);
                }
                if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || Actions.Contains(16))
                    {
                        if (Id <= 0)
                        {
                            var response = new { status = "0", message = "Invalid Credential" };
                            var jsonResponse = JsonConvert.SerializeObject(response);
                            return BadRequest(jsonResponse);
                        }
                        // Loads the entity so that it is tracked and can be passed to Remove.
                        var uom = context.Uoms.Where(x => x.Id == Id).FirstOrDefault();
                        if (uom != null)
                        {
                            // Remove marks the row as deleted. Here the logger is called before
                            // DetectChanges, and SaveChanges then issues the delete.
                            context.Uoms.Remove(uom);
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();
                            var response = new { status = "1", message = "Uom Deleted" };
                            var jsonResponse = JsonConvert.SerializeObject(response);
                            return Ok(jsonResponse);
                        }
                        var response1 = new { status = "0", message = "Invalid Credential" };
                        var jsonResponse1 = JsonConvert.SerializeObject(response1);
                        return BadRequest(jsonResponse1);
                    }
                    else
                    {
                        var data = new { status = "0", message = "You Don't Have Permission" };
                        var result = JsonConvert.SerializeObject(data);


                        return BadRequest(result);
                    }
                }
                else
                {
                    var data = new { status = "0", message = "You Don't Have The Right To Access" };
                    var result = JsonConvert.SerializeObject(data);


                    return BadRequest(result);
                }

            }
            catch (Exception)
            {
                // Any exception, including one raised by SaveChanges, ends here with no detail.
                var data = new { status = "0", message = "Something Went Wrong" };
                var result = JsonConvert.SerializeObject(data);


                return BadRequest(result);
            }





        }

		/// <summary>
		/// View Uom 
		/// </summary>
		[HttpGet("UomView/{Id}")]
		[Authorize(Policy = "ApiUser")]
		public IActionResult UomView(long Id)
		{
			// Uses the same caller checks with action id 17. On success, the record's Id, Name and
			// Symbol are returned under the key uom.
			try
			{
				string? baererToken = string.Empty;
		        string? authHeader = Request.Headers["Authorization"];
		        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
		        {
			        baererToken = authHeader.Substring("Bearer ".Length).Trim();
		        }
		        var handler = new JwtSecurityTokenHandler();
		        var jwtSecurityToken = handler.ReadJwtToken(baererToken);
		        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
		        var role = UserCustomRoleIdsGetService.GetRole(userId);
		        var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);

		        if (role == null)
		        {
			        var response = new { status = "0", message = "Not Authorized" };
			        var jsonResponse = JsonConvert.SerializeObject(response);
			        return BadRequest(jsonResponse);
		        }
		        if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
		        {
			        if (role == "SuperAdmin" || Actions.Contains(17))
			        {
				        // Ids of zero or below are rejected without querying the database.
				        if (Id <= 0)
				        {
					        var response = new { status = "0", message = "Invalid Credential" };
					        var jsonResponse = JsonConvert.SerializeObject(response);
					        return BadRequest(jsonResponse);
				        }
					        // The projection is part of the query, so only the three columns are
					        // read. FirstOrDefault yields null when no row has that Id.
					        var uom = context.Uoms.Where(x => x.Id == Id).Select(x => new { x.Id, x.Name, x.Symbol }).FirstOrDefault();
				        if (uom != null)
				        {
					        var response = new {  status = "1", uom = uom };
					        var jsonResponse = JsonConvert.SerializeObject(response);
					        return Ok(jsonResponse);
				        }
				        var response1 = new { status = "0", message = "Invalid Credential" };
				        var jsonResponse1 = JsonConvert.SerializeObject(response1);
				        return BadRequest(jsonResponse1);
			        }
			        else
			        {
				        var data = new { status = "0", message = "You Don't Have Permission" };
				        var result = JsonConvert.SerializeObject(data);


				        return BadRequest(result);
			        }
		        }
		        else
		        {
			        var data = new { status = "0", message = "You Don't Have The Right To Access" };
			        var result = JsonConvert.SerializeObject(data);


			        return BadRequest(result);
		        }

	        }
	        catch (Exception)
	        {
		        // Any exception in the view path ends here with the same generic message the other
		        // actions use.
		        var data = new { status = "0", message = "Something Went Wrong" };
		        var result = JsonConvert.SerializeObject(data);


		        return BadRequest(result);
	        }





		}
	}
}
