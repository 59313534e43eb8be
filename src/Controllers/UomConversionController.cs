/*
 * Serves HTTP endpoints that list, create or update, delete and view Uom conversion rows. Each
 * conversion is stored as a parent row, whose ParentUomId is null, paired with one child row that
 * points back to it through ParentUomId. Each endpoint reads the sub claim from the bearer token
 * and asks UserCustomRoleIdsGetService for the role and action ids. It goes on only for
 * SuperAdmin, or for the two other named roles when they hold the action id that endpoint checks.
 * Writes go through the shared ApplicationDbContext, and before each SaveChanges the change
 * tracker is refreshed and the context is passed to EntityOperationsLoggerService. Replies are
 * JSON strings built with Newtonsoft.Json; most refusals and caught exceptions come back as 400
 * with id "0" and a message.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so every
    /// action sits under api/UomConversion/ followed by that action's own route template.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class UomConversionController : ControllerBase
    {
        /// <summary>
        /// Shared EF Core context used for every query and save in this controller; the same
        /// instance is handed to the logger right before each save.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Receives the context after DetectChanges and before SaveChanges on every write path
        /// (create, update and delete).
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Resolves the role name and the allowed action ids for the user id taken from the token's
        /// sub claim; a null role leads to the Not Authorized reply.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// All three dependencies come from the DI container and are stored without null checks.
        /// </summary>
        public UomConversionController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Returns one page of child conversions, each paired with its parent. Filters and sorting
        /// apply before paging, and totalItems counts every child that passes the filters.
        /// Non-SuperAdmin roles need action id 18.
        /// </summary>
        [HttpGet("UomConversionList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UomConversionList([FromQuery] string? globalSearch, [FromQuery] string? fromUom, [FromQuery] string? toUom, [FromQuery] double? baseRate, [FromQuery] double? conversionRate,  [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc=false)
        {
            try
            {
                // Stays empty when the header is missing or lacks the Bearer prefix; ReadJwtToken
                // then throws on the empty string, and the catch at the end answers Something Went
                // Wrong.
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    // The prefix test is case-sensitive, so a header starting with lower-case
                    // "bearer " also leaves the token empty.
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the compact token here; the only value used from it is
                // the sub claim, taken as the user id for the role lookups.
                var jwtSecurityToken = handler.ReadJwtToken(token);
                // UserId is null when the token carries no sub claim, and that null is passed
                // straight to the role service.
                var UserId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var userRole = UserCustomRoleIdsGetService.GetRole(UserId);
                var UserActivityIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                // Tested before the role names so that a user with no role gets Not Authorized
                // rather than the generic access refusal further down.
                if (userRole == null)
                {
                    var KeyPair = new { id = "0", msg = "Not Authorized" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }

                // Only these three role names can reach the data; any other role falls through to
                // the You Don't Have The Right To Access reply.
                if (userRole == "SuperAdmin" || userRole == "Monitoring System" || userRole == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action check; the other two roles need action id 18 in
                    // their list.
                    if (userRole == "SuperAdmin" || UserActivityIds.Contains(18L))
                    {
                        // Eager-loads both Uom sides of the row and of its parent, so the
                        // projection below finds names and symbols loaded. The query stays
                        // deferred until Count and ToList run.
                        IQueryable<UomConversion> uomItems = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Include(x => x.ParentUomConversions).ThenInclude(x => x.FromUoms).Include(x => x.ParentUomConversions).ThenInclude(x => x.ToUoms);

                        // The search term is matched with Contains against eight fields, including
                        // the parent's, so a child also appears when only its parent matches.
                        // Rates are compared as text, so a search for 100 also matches a rate of
                        // 1000.
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            uomItems = uomItems.Where(p => p.FromUoms.Name.Contains(globalSearch) ||
                                                            p.ToUoms.Name.Contains(globalSearch) ||
                                                            p.BaseRate.ToString().Contains(globalSearch) ||
                                                            p.ConversionRate.ToString().Contains(globalSearch) ||
                                                            p.ParentUomConversions.FromUoms.Name.Contains(globalSearch) ||
                                                            p.ParentUomConversions.ToUoms.Name.Contains(globalSearch) ||
                                                            p.ParentUomConversions.BaseRate.ToString().Contains(globalSearch) ||
                                                            p.ParentUomConversions.ConversionRate.ToString().Contains(globalSearch)
                                                            );
                        }

                        // fromUom and toUom are substring filters on the Uom names, not matches on
                        // ids.
                        if (!string.IsNullOrEmpty(fromUom))
                        {
                            uomItems = uomItems.Where(p => p.FromUoms.Name.Contains(fromUom));
                        }

                        if (!string.IsNullOrEmpty(toUom))
                        {
                            uomItems = uomItems.Where(p => p.ToUoms.Name.Contains(toUom));
                        }

                        // Exact equality on the stored rate; when the query value is absent, the
                        // filter is skipped.
                        if(baseRate != null)
                        {
                            uomItems = uomItems.Where(p => p.BaseRate == baseRate);
                        }

                        if(conversionRate != null)
                        {
                            uomItems = uomItems.Where(p => p.ConversionRate == conversionRate);
                        }


                        // sortDesc defaults to false, and the is true test also treats an explicit
                        // null as ascending. sortBy is lower-cased, so FromUom and fromuom pick
                        // the same key, and a null or unknown key falls back to Id.
                        if (sortDesc is true)
                        {
                            switch (sortBy?.ToLower())
                            {
                                case "fromuom": uomItems = uomItems.OrderByDescending(p => p.FromUoms.Name); break;
                                case "touom": uomItems = uomItems.OrderByDescending(p => p.ToUoms.Name); break;
                                case "baserate": uomItems = uomItems.OrderByDescending(p => p.BaseRate); break;
                                case "conversionrate": uomItems = uomItems.OrderByDescending(p => p.ConversionRate); break;
                                default: uomItems = uomItems.OrderByDescending(p => p.Id); break;
                            }
                        }
                        else
                        {
                            // Uses the same keys as the descending branch, in ascending order.
                            switch (sortBy?.ToLower())
                            {
                                case "fromuom": uomItems = uomItems.OrderBy(p => p.FromUoms.Name); break;
                                case "touom": uomItems = uomItems.OrderBy(p => p.ToUoms.Name); break;
                                case "baserate": uomItems = uomItems.OrderBy(p => p.BaseRate); break;
                                case "conversionrate": uomItems = uomItems.OrderBy(p => p.ConversionRate); break;
                                default: uomItems = uomItems.OrderBy(p => p.Id); break;
                            }
                        }


                        // Counts only child rows, those with ParentUomId set, that pass the
                        // filters and before paging, so totalItems is the full number the client
                        // pages through.
                        var totalItem = uomItems.Where(x=>x.ParentUomId != null).Count();
                        // The child filter is applied again because uomItems still holds parent
                        // rows. skip defaults to 0 and take to 10; for example, skip 20 with take
                        // 10 returns the 21st to 30th matching children in the chosen order.
                        uomItems = uomItems.Where(x => x.ParentUomId != null).Skip(skip ?? 0).Take(take ?? 10);                        
                        // Runs the query; the projection that follows works on objects in memory,
                        // so its null-conditional operators are evaluated in C#.
                        var uomItemsList = uomItems.ToList();
                        // Each item uses the parent's id as its top-level id, holds the parent
                        // under ParentUomConversion and the row itself as childUomConversion.
                        // childUomConversion is null when the row has no FromUoms, as with the
                        // placeholder children written for additive-inverse parents.
                        var AllUomConversions = uomItemsList.Select(x => new
                        {
                            id = x.ParentUomConversions?.Id,
                            ParentUomConversion = new
                            {
                                id = x.ParentUomConversions?.Id,
                                fromUomId = x.ParentUomConversions?.FromUoms?.Id,
                                fromUomName = x.ParentUomConversions?.FromUoms?.Name,
                                fromUomSymbol = x.ParentUomConversions?.FromUoms?.Symbol,
                                toUomId = x.ParentUomConversions?.ToUoms?.Id,
                                toUomName = x.ParentUomConversions?.ToUoms?.Name,
                                toUomIdSymbol = x.ParentUomConversions?.ToUoms?.Symbol,
                                baseRate = x.ParentUomConversions?.BaseRate,
                                conversionRate = x.ParentUomConversions?.ConversionRate,
                                isAdditiveInverse = x.ParentUomConversions?.IsAdditiveInverse,
                                expression = x.ParentUomConversions?.Expression,
                            },
                            childUomConversion = x.FromUoms == null ? null : new
                            {
                                id = x?.Id,
                                fromUomId = x?.FromUoms?.Id,
                                fromUomName = x?.FromUoms?.Name,
                                fromUomSymbol = x?.FromUoms?.Symbol,
                                toUomId = x?.ToUoms?.Id,
                                toUomName = x?.ToUoms?.Name,
                                toUomIdSymbol = x?.ToUoms?.Symbol,
                                baseRate = x?.BaseRate,
                                conversionRate = x?.ConversionRate,
                                isAdditiveInverse = x?.IsAdditiveInverse,
                                expression = x?.Expression,
                            },
                        }).ToList();

                    // An empty page, from no matches or from a skip past the end, is answered with
                    // 200 and id "0", not as an error.
                    if(AllUomConversions.Any())
                        {
                            // totalItems is the count before paging, so it can be larger than the
                            // number of entries in data.
                            var Response = new { status = "1", totalItems = totalItem, data = AllUomConversions };
                            var Json = JsonConvert.SerializeObject(Response);

                            return Ok(Json);
                        }
                        else
                        {
                            var KeyPair = new { id = "0", msg = "No Data Found" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return Ok(Json);
                        }
                    }
                    else
                    {
                        // Reached by the two non-SuperAdmin roles when action id 18 is missing
                        // from their list.
                        var KeyPair = new { id = "0", msg = "You Don't Have Permission" };
                        var Json = JsonConvert.SerializeObject(KeyPair);
                        return BadRequest(Json);
                    }
                }
                else
                {
                    var KeyPair = new { id = "0", msg = "You Don't Have The Right To Access" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }
            }
            catch (Exception)
            {
                // Any exception inside the try, such as an unparseable token or a database
                // failure, is swallowed and answered with this fixed message and 400.
                var KeyPair = new { id = "0", msg = "Something Went Wrong" };
                var Json = JsonConvert.SerializeObject(KeyPair);

                return BadRequest(Json);
            }
        }


        /// <summary>
        /// Creates a parent conversion and its paired child when Id is null, otherwise updates an
        /// existing parent and its child. Validation runs first; non-SuperAdmin roles need action
        /// id 19 to create and 20 to update. Both paths answer with the parent and child read back
        /// from the database.
        /// </summary>
        [HttpPost("UomConversionCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UomConversionCreate([FromBody] UomConversionDto UomConversionDto)
        {
            // Validation runs outside the try and before any token is read; when it fails, only
            // the first error message is returned at the end of the method.
            UomConversionDto.UomConversionDtoValidator Validator = new UomConversionDto.UomConversionDtoValidator();
            var ValidateResult = Validator.Validate(UomConversionDto);

            if (ValidateResult.IsValid)
            {
                try
                {
                    // Normalises the DTO before both paths: an additive-inverse conversion keeps
                    // only Expression, and any other keeps only the two rates. The rows written
                    // later copy these cleared values.
                    if(UomConversionDto.IsAdditiveInverse == true)
                    {
                        UomConversionDto.BaseRate = null;
                        UomConversionDto.ConversionRate = null;
                    }
                    else
                    {
                        UomConversionDto.Expression = null;
                    }

                    // A null Id means create; any other Id is treated as an update of the parent
                    // with that Id.
                    if (UomConversionDto.Id == null)
                    {
                        // The create path repeats the same token parsing and role lookup as the
                        // list endpoint, with the same failure replies.
                        string token = string.Empty;
                        string authorizationHeader = Request.Headers["Authorization"].ToString();

                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            token = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }

                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(token);
                        var UserId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var userRole = UserCustomRoleIdsGetService.GetRole(UserId);
                        var UserActivityIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                        if (userRole == null)
                        {
                            var KeyPair = new { id = "0", msg = "Not Authorized" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }

                        if (userRole == "SuperAdmin" || userRole == "Monitoring System" || userRole == "Digital Monitoring And Analytics")
                        {
                            // Creating needs action id 19 for the non-SuperAdmin roles.
                            if (userRole == "SuperAdmin" || UserActivityIds.Contains(19L))
                            {
                                // The anonymous wrapper only holds the new entity; ParentUomId
                                // null is what marks the row as a parent.
                                var parentUomConversion = new
                                {
                                    ParentUomConversion = new UomConversion
                                    {
                                        ParentUomId = null,
                                        FromUomId = UomConversionDto.FromUomId,
                                        ToUomId = UomConversionDto.ToUomId,
                                        BaseRate = UomConversionDto.BaseRate,
                                        ConversionRate = UomConversionDto.ConversionRate,
                                        IsAdditiveInverse = UomConversionDto.IsAdditiveInverse,
                                        Expression = UomConversionDto.Expression
                                    }
                                };

                                context.UomConversions.Add(parentUomConversion.ParentUomConversion);

                                // DetectChanges refreshes the tracker before the context goes to
                                // the logger, and the save comes after the logging call.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                // This first save must run before the child is built, because it
                                // fills in the parent's Id that the child's ParentUomId needs.
                                context.SaveChanges();

                                // Either branch adds exactly one child for the new parent.
                                if (UomConversionDto.IsAdditiveInverse == true)
                                {
                                    // For an additive-inverse parent, the child is a placeholder
                                    // that only links back to the parent, with every other field
                                    // null.
                                    var OppositeData = new UomConversion()
                                    {
                                        ParentUomId = parentUomConversion.ParentUomConversion.Id,
                                        FromUomId = null,
                                        ToUomId = null,
                                        BaseRate = null,
                                        ConversionRate = null,
                                        IsAdditiveInverse = null,
                                        Expression = null,
                                    };

                                    context.UomConversions.Add(OppositeData);
                                }
                                else
                                {
                                    // Otherwise the child is the reverse conversion: from and to
                                    // swap, BaseRate is copied, and ConversionRate becomes
                                    // BaseRate divided by the parent's ConversionRate. For
                                    // example, BaseRate 1 and ConversionRate 1000 give 0.001; if
                                    // either rate is null, the result is null. Expression is
                                    // already null from the normalisation.
                                    var OppositeData = new UomConversion()
                                    {
                                        ParentUomId = parentUomConversion.ParentUomConversion.Id,
                                        FromUomId = UomConversionDto.ToUomId,
                                        ToUomId = UomConversionDto.FromUomId,
                                        BaseRate = UomConversionDto.BaseRate,
                                        ConversionRate = UomConversionDto.BaseRate / UomConversionDto.ConversionRate,
                                        IsAdditiveInverse = UomConversionDto.IsAdditiveInverse,
                                        Expression = UomConversionDto.Expression,
                                    };

                                    context.UomConversions.Add(OppositeData);
                                }

                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                // The second save is separate from the first; if it throws, the
                                // parent saved above stays in the table and the catch answers
                                // Something Went Wrong.
                                context.SaveChanges();

                                // Both rows are read back with their Uom navigations loaded, so
                                // the reply carries names and symbols as well as ids.
                                var uomConversionDetails = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Where(x => x.Id == parentUomConversion.ParentUomConversion.Id && x.ParentUomId == null).FirstOrDefault();

                                // The child is found by ParentUomId. For an additive-inverse
                                // parent its FromUoms is null, so childUomConversion is serialised
                                // as null.
                                var childUomConversion = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Where(x => x.ParentUomId == parentUomConversion.ParentUomConversion.Id).FirstOrDefault();
                                var Response = new // create a new object that contains both UomConversion details and its children
                                {
                                    Status = "1",
                                    msg = "UomConversion Created",
                                    id = uomConversionDetails?.Id,
                                    ParentUomConversion = new
                                    {
                                        id = uomConversionDetails?.Id,
                                        fromUomId = uomConversionDetails?.FromUoms?.Id,
                                        fromUomName = uomConversionDetails?.FromUoms?.Name,
                                        fromUomSymbol = uomConversionDetails?.FromUoms?.Symbol,
                                        toUomId = uomConversionDetails?.ToUoms?.Id,
                                        toUomName = uomConversionDetails?.ToUoms?.Name,
                                        toUomIdSymbol = uomConversionDetails?.ToUoms?.Symbol,
                                        baseRate = uomConversionDetails?.BaseRate,
                                        conversionRate = uomConversionDetails?.ConversionRate,
                                        isAdditiveInverse = uomConversionDetails?.IsAdditiveInverse,
                                        expression = uomConversionDetails?.Expression,
                                    },
                                    childUomConversion = childUomConversion?.FromUoms == null ? null : new
                                    {
                                        id = childUomConversion?.Id,
                                        fromUomId = childUomConversion?.FromUoms?.Id,
                                        fromUomName = childUomConversion?.FromUoms?.Name,
                                        fromUomSymbol = childUomConversion?.FromUoms?.Symbol,
                                        toUomId = childUomConversion?.ToUoms?.Id,
                                        toUomName = childUomConversion?.ToUoms?.Name,
                                        toUomIdSymbol = childUomConversion?.ToUoms?.Symbol,
                                        baseRate = childUomConversion?.BaseRate,
                                        conversionRate = childUomConversion?.ConversionRate,
                                        isAdditiveInverse = childUomConversion?.IsAdditiveInverse,
                                        expression = childUomConversion?.Expression,
                                    },
                                };

                                // The reply is a JSON string serialised here, so Ok returns a
                                // string body rather than letting MVC serialise an object.
                                var Json = JsonConvert.SerializeObject(Response);

                                return Ok(Json); // return the combined object as a JSON string
                            }
                            else
                            {
                                // Reached when a non-SuperAdmin role lacks action id 19.
                                var KeyPair = new { id = "0", msg = "You Don't Have Permission" };
                                var Json = JsonConvert.SerializeObject(KeyPair);

                                return BadRequest(Json);
                            }
                        }
                        else
                        {
                            var KeyPair = new { id = "0", msg = "You Don't Have The Right To Access" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }
                    }
                    else
                    {
                        // The update path repeats the same token parsing and role lookup as the
                        // create path.
                        string token = string.Empty;
                        string authorizationHeader = Request.Headers["Authorization"].ToString();

                        if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                        {
                            token = authorizationHeader.Substring("Bearer ".Length).Trim();
                        }

                        var handler = new JwtSecurityTokenHandler();
                        var jwtSecurityToken = handler.ReadJwtToken(token);
                        var UserId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var userRole = UserCustomRoleIdsGetService.GetRole(UserId);
                        var UserActivityIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                        if (userRole == null)
                        {
                            var KeyPair = new { id = "0", msg = "Not Authorized" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }

                        if (userRole == "SuperAdmin" || userRole == "Monitoring System" || userRole == "Digital Monitoring And Analytics")
                        {
                            // Updating needs action id 20 for the non-SuperAdmin roles.
                            if (userRole == "SuperAdmin" || UserActivityIds.Contains(20L))
                            {
                                // Only a parent can be updated: the lookup requires ParentUomId
                                // null, so a child's Id finds nothing.
                                var parentUomConversion = new
                                {
                                    ParentUomConversion = context.UomConversions.Where(x => x.Id == UomConversionDto.Id && x.ParentUomId == null).FirstOrDefault()
                                };

                                if (parentUomConversion.ParentUomConversion != null)
                                {
                                    // The parent takes the normalised DTO values, so switching to
                                    // additive inverse clears its rates and switching away clears
                                    // its Expression.
                                    parentUomConversion.ParentUomConversion.FromUomId = UomConversionDto.FromUomId;
                                    parentUomConversion.ParentUomConversion.ToUomId = UomConversionDto.ToUomId;
                                    parentUomConversion.ParentUomConversion.BaseRate = UomConversionDto.BaseRate;
                                    parentUomConversion.ParentUomConversion.ConversionRate = UomConversionDto.ConversionRate;
                                    parentUomConversion.ParentUomConversion.IsAdditiveInverse = UomConversionDto.IsAdditiveInverse;
                                    parentUomConversion.ParentUomConversion.Expression = UomConversionDto.Expression;
                                    // Update marks the tracked entity as modified; nothing is
                                    // written until the SaveChanges inside the child branch below.
                                    context.UomConversions.Update(parentUomConversion.ParentUomConversion);

                                    // The child is found again by ParentUomId rather than by an id
                                    // from the request.
                                    var childUomConversion = context.UomConversions.Where(x => x.ParentUomId == parentUomConversion.ParentUomConversion.Id).FirstOrDefault();

                                    // Parent and child are written by the single SaveChanges in
                                    // this block, which runs only when a child exists. EF Core
                                    // wraps that call in one transaction, so both rows change
                                    // together.
                                    if (childUomConversion != null)
                                    {
                                        // An additive-inverse update turns the child back into a
                                        // null placeholder that is linked only to its parent.
                                        if (UomConversionDto.IsAdditiveInverse == true)
                                        {
                                            childUomConversion.FromUomId = null;
                                            childUomConversion.ToUomId = null;
                                            childUomConversion.BaseRate = null;
                                            childUomConversion.ConversionRate = null;
                                            childUomConversion.IsAdditiveInverse = null;
                                            childUomConversion.Expression = null;
                                            context.UomConversions.Update(childUomConversion);                                            
                                        }
                                        else
                                        {
                                            // Otherwise the child is rebuilt as the reverse
                                            // conversion with the same rule as creation; for
                                            // example, BaseRate 1 and ConversionRate 1000 give
                                            // 0.001.
                                            childUomConversion.FromUomId = UomConversionDto.ToUomId;
                                            childUomConversion.ToUomId = UomConversionDto.FromUomId;
                                            childUomConversion.BaseRate = UomConversionDto.BaseRate;
                                            childUomConversion.ConversionRate = UomConversionDto.BaseRate / UomConversionDto.ConversionRate;
                                            // IsAdditiveInverse is set to false here even when the
                                            // DTO carried null, and Expression is set to null.
                                            childUomConversion.IsAdditiveInverse = false;
                                            childUomConversion.Expression = null;
                                            context.UomConversions.Update(childUomConversion);
                                        }

                                        context.ChangeTracker.DetectChanges();
                                        _loggerService.GenerateOperationsLog(context);
                                        context.SaveChanges();
                                    }

                                    // Reloads parent and child with their Uom navigations for the
                                    // reply, as the create path does.
                                    var uomConversionDetails = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Where(x => x.Id == parentUomConversion.ParentUomConversion.Id && x.ParentUomId == null).FirstOrDefault();

                                    // A child whose FromUoms is null, as the placeholder's is,
                                    // appears as null under childUomConversion.
                                    var childUomConversionDetails = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Where(x => x.ParentUomId == parentUomConversion.ParentUomConversion.Id).FirstOrDefault();
                                    var Response = new // create a new object that contains both UomConversion details and its children
                                    {
                                        Status = "1",
                                        msg = "UomConversion Updated",
                                        id = uomConversionDetails?.Id,
                                        ParentUomConversion = new
                                        {
                                            id = uomConversionDetails?.Id,
                                            fromUomId = uomConversionDetails?.FromUoms?.Id,
                                            fromUomName = uomConversionDetails?.FromUoms?.Name,
                                            fromUomSymbol = uomConversionDetails?.FromUoms?.Symbol,
                                            toUomId = uomConversionDetails?.ToUoms?.Id,
                                            toUomName = uomConversionDetails?.ToUoms?.Name,
                                            toUomIdSymbol = uomConversionDetails?.ToUoms?.Symbol,
                                            baseRate = uomConversionDetails?.BaseRate,
                                            conversionRate = uomConversionDetails?.ConversionRate,
                                            isAdditiveInverse = uomConversionDetails?.IsAdditiveInverse,
                                            expression = uomConversionDetails?.Expression,
                                        },
                                        childUomConversion = childUomConversionDetails?.FromUoms == null ? null : new
                                        {
                                            id = childUomConversionDetails?.Id,
                                            fromUomId = childUomConversionDetails?.FromUoms?.Id,
                                            fromUomName = childUomConversionDetails?.FromUoms?.Name,
                                            fromUomSymbol = childUomConversionDetails?.FromUoms?.Symbol,
                                            toUomId = childUomConversionDetails?.ToUoms?.Id,
                                            toUomName = childUomConversionDetails?.ToUoms?.Name,
                                            toUomIdSymbol = childUomConversionDetails?.ToUoms?.Symbol,
                                            baseRate = childUomConversionDetails?.BaseRate,
                                            conversionRate = childUomConversionDetails?.ConversionRate,
                                            isAdditiveInverse = childUomConversionDetails?.IsAdditiveInverse,
                                            expression = childUomConversionDetails?.Expression,
                                        },
                                    };

                                    var Json = JsonConvert.SerializeObject(Response);

                                    return Ok(Json);
                                }
                                else
                                {
                                    // Reached when no parent row has the given Id; passing a
                                    // child's Id also ends here.
                                    var KeyPair = new { id = "0", msg = "You Don't Have Permission" };
                                    var Json = JsonConvert.SerializeObject(KeyPair);

                                    return BadRequest(Json);
                                }
                            }
                            else
                            {
                                // Reached when a non-SuperAdmin role lacks action id 20.
                                var KeyPair = new { id = "0", msg = "Invalid Credential" };
                                var Json = JsonConvert.SerializeObject(KeyPair);

                                return BadRequest(Json);
                            }
                        }
                        else
                        {
                            var KeyPair = new { id = "0", msg = "You Don't Have The Right To Access" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }
                    }

                }
                catch
                {
                    // Covers both paths, including a failure of the second save during creation
                    // and any token that cannot be parsed.
                    var KeyPair = new { id = "0", msg = "Something Went Wrong" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }
            }
            else
            {
                // Only the first validation error is sent back; any others are dropped.
                var ErrorMessages = ValidateResult.Errors.FirstOrDefault();

                var KeyPair = new { id = "0", msg = ErrorMessages.ErrorMessage };
                var Json = JsonConvert.SerializeObject(KeyPair);

                return BadRequest(Json);
            }
        }


        /// <summary>
        /// Deletes a parent together with its child, and removes nothing unless both rows exist.
        /// The endpoint takes the Id in the path of a GET request; non-SuperAdmin roles need action
        /// id 21.
        /// </summary>
        [HttpGet("UomConversionDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UomConversionDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var UserId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var userRole = UserCustomRoleIdsGetService.GetRole(UserId);
                var UserActivityIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                if (userRole == null)
                {
                    var KeyPair = new { id = "0", msg = "Not Authorized" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }

                if (userRole == "SuperAdmin" || userRole == "Monitoring System" || userRole == "Digital Monitoring And Analytics")
                {
                    if (userRole == "SuperAdmin" || UserActivityIds.Contains(21L))
                    {
                        // Ids of zero or below are refused before any query runs.
                        if (Id <= 0)
                        {
                            var KeyPair = new { id = "0", msg = "Invalid Credential" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }

                        // Only parent rows qualify, so a child's Id finds nothing here and gets
                        // Invalid Credential.
                        var uomConversion = context.UomConversions.Where(x => x.Id == Id && x.ParentUomId == null).FirstOrDefault();

                        if (uomConversion != null)
                        {
                            // The child is the row whose ParentUomId equals the requested Id.
                            var oppositeUomConversion = context.UomConversions.Where(x => x.ParentUomId == Id).FirstOrDefault();

                            // A parent with no child is left in place and reported as Invalid
                            // Credential.
                            if (oppositeUomConversion != null)
                            {
                                // Both removals are committed by the one SaveChanges below, after
                                // the logger has been given the context.
                                context.UomConversions.Remove(oppositeUomConversion);
                                context.UomConversions.Remove(uomConversion);

                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                // Success answers with id "1"; every refusal in this method uses
                                // id "0".
                                var KeyPair = new { id = "1", msg = "Uom Conversion Deleted" };
                                var Json = JsonConvert.SerializeObject(KeyPair);

                                return Ok(Json);
                            }
                            else
                            {
                                var KeyPair = new { id = "0", msg = "Invalid Credential" };
                                var Json = JsonConvert.SerializeObject(KeyPair);

                                return BadRequest(Json);
                            }                                                    
                        }
                        else
                        {
                            var KeyPair = new { id = "0", msg = "Invalid Credential" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }
                    }
                    else
                    {
                        // Reached when a non-SuperAdmin role lacks action id 21.
                        var KeyPair = new { id = "0", msg = "You Don't Have Permission" };
                        var Json = JsonConvert.SerializeObject(KeyPair);

                        return BadRequest(Json);
                    }
                }
                else
                {
                    var KeyPair = new { id = "0", msg = "You Don't Have The Right To Access" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }
            }
            catch (Exception)
            {
                var KeyPair = new { id = "0", msg = "Something Went Wrong" };
                var Json = JsonConvert.SerializeObject(KeyPair);

                return BadRequest(Json);
            }
        }


        /// <summary>
        /// Returns one conversion and its child by the parent's Id; non-SuperAdmin roles need
        /// action id 22. Unlike the other actions, it runs synchronously.
        /// </summary>
        [HttpGet("UomConversionView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult UomConversionView(long Id)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var UserId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var userRole = UserCustomRoleIdsGetService.GetRole(UserId);
                var UserActivityIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                if (userRole == null)
                {
                    var KeyPair = new { id = "0", msg = "Not Authorized" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }

                if (userRole == "SuperAdmin" || userRole == "Monitoring System" || userRole == "Digital Monitoring And Analytics")
                {
                    if (userRole == "SuperAdmin" || UserActivityIds.Contains(22L))
                    {
                        // Ids of zero or below are refused before any query runs.
                        if(Id <= 0)
                        {
                            var KeyPair = new { id = "0", msg = "Invalid Credential" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }

                        // This lookup does not require ParentUomId null, so a child's Id can
                        // match. The child search below then finds no row pointing to it, and the
                        // reply is Invalid Credential.
                        var uomConversion = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Where(x => x.Id == Id).FirstOrDefault();

                        if(uomConversion != null)
                        {
                            // The child is found by ParentUomId equal to the requested Id.
                            var oppositeUomConversion = context.UomConversions.Include(x => x.FromUoms).Include(x => x.ToUoms).Where(x => x.ParentUomId == Id).FirstOrDefault();

                            if(oppositeUomConversion != null)
                            {
                                // This shape differs from the list and create replies: names are
                                // capitalised, the child's id sits in ChildId, and
                                // ChildUomConversion is always an object, with null fields for an
                                // additive-inverse placeholder.
                                var responseObj = new
                                {
                                    Id = uomConversion?.Id,
                                    ParentUomConversion = new
                                    {
                                        FromUomId = uomConversion?.FromUoms?.Id,
                                        FromUomName = uomConversion?.FromUoms?.Name,
                                        FromUomSymbol = uomConversion?.FromUoms?.Symbol,
                                        ToUomId = uomConversion?.ToUoms?.Id,
                                        ToUomName = uomConversion?.ToUoms?.Name,
                                        ToUomSymbol = uomConversion?.ToUoms?.Symbol,
                                        BaseRate = uomConversion?.BaseRate,
                                        ConversionRate = uomConversion?.ConversionRate,
                                        IsAdditiveInverse = uomConversion?.IsAdditiveInverse,
                                        Expression = uomConversion?.Expression,
                                    },
                                    ChildId = oppositeUomConversion?.Id,
                                    ChildUomConversion = new
                                    {
                                        FromUomId = oppositeUomConversion?.FromUoms?.Id,
                                        FromUomName = oppositeUomConversion?.FromUoms?.Name,
                                        FromUomSymbol = oppositeUomConversion?.FromUoms?.Symbol,
                                        ToUomId = oppositeUomConversion?.ToUoms?.Id,
                                        ToUomName = oppositeUomConversion?.ToUoms?.Name,
                                        ToUomSymbol = oppositeUomConversion?.ToUoms?.Symbol,
                                        BaseRate = oppositeUomConversion?.BaseRate,
                                        ConversionRate = oppositeUomConversion?.ConversionRate,
                                        IsAdditiveInverse = oppositeUomConversion?.IsAdditiveInverse,
                                        Expression = oppositeUomConversion?.Expression
                                    }
                                };

                                // The conversion data is wrapped under data, with id "1" on
                                // success.
                                var KeyPair = new { id = "1", data = responseObj };
                                var Json = JsonConvert.SerializeObject(KeyPair);

                                return Ok(Json);
                            }
                            else
                            {
                                // A row with no child, including a child row asked for by its own
                                // Id, ends here.
                                var KeyPair = new { id = "0", msg = "Invalid Credential" };
                                var Json = JsonConvert.SerializeObject(KeyPair);

                                return BadRequest(Json);
                            }
                            
                        }
                        else
                        {
                            var KeyPair = new { id = "0", msg = "Invalid Credential" };
                            var Json = JsonConvert.SerializeObject(KeyPair);

                            return BadRequest(Json);
                        }
                    }
                    else
                    {
                        // Reached when a non-SuperAdmin role lacks action id 22.
                        var KeyPair = new { id = "0", msg = "You Don't Have Permission" };
                        var Json = JsonConvert.SerializeObject(KeyPair);

                        return BadRequest(Json);
                    }
                }
                else
                {
                    var KeyPair = new { id = "0", msg = "You Don't Have The Right To Access" };
                    var Json = JsonConvert.SerializeObject(KeyPair);

                    return BadRequest(Json);
                }
            }
            catch (Exception)
            {
                // Any exception, including a token that cannot be parsed, is answered with this
                // fixed message and 400.
                var KeyPair = new { id = "0", msg = "Something Went Wrong" };
                var Json = JsonConvert.SerializeObject(KeyPair);

                return BadRequest(Json);
            }
        }
    }
}
