/*
 * Serves HTTP endpoints for parameters: paged lookups of parameter types and of the units linked
 * to one parameter, a filtered and sorted parameter list, a view of one parameter, create or
 * update together with its unit links, and delete. Every endpoint returns JSON text made by
 * Newtonsoft, with ReturnFlag "1" on success or "0" plus a ReturnMessage. Apart from the two
 * lookups, each endpoint reads the "sub" claim from the bearer token and gets the role name and
 * action ids from UserCustomRoleIdsGetService. SuperAdmin passes; two other named roles pass only
 * with a specific action id. Create/update and delete pass the shared ApplicationDbContext to
 * EntityOperationsLoggerService before their last save.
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
    /// Routes resolve to api/Parameter/{action route}. Every action also carries the "ApiUser"
    /// authorization policy, which runs before any role checks inside the methods.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ParameterController : ControllerBase
    {
        /// <summary>
        /// Shared by every action and by the logger call, so all changes staged in one request are
        /// saved by the same SaveChanges call.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Called only at the end of ParameterCreateUpdate, inside the open transaction, with the
        /// source unit id and the target unit ids.
        /// </summary>
        private readonly UomConserionCreateService UomConserionCreateService;
        /// <summary>
        /// Receives the context after changes are staged and before they are saved, so the pending
        /// added, modified and deleted entries are still in the change tracker.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Maps the token's "sub" value to a role name and a list of action ids. A null role name
        /// ends a request with "Not Authorized".
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        /// <summary>
        /// All four dependencies come from dependency injection; the controller creates none of
        /// them itself.
        /// </summary>
        public ParameterController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UomConserionCreateService UomConserionCreateService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            this.UomConserionCreateService = UomConserionCreateService;
            _loggerService = loggerService;
        }
        #region GetList

        /// <summary>
        /// Does no role check beyond the attribute policy, unlike the list, view and write
        /// endpoints below.
        /// </summary>
        [HttpGet("GetParameterTypes")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetParameterTypes([FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {
                // The query is composed step by step and only runs at Count and ToList, so every
                // filter is part of the SQL.
                var query = context.ParameterTypes.AsQueryable();

                if (!string.IsNullOrEmpty(name))
                {
                    // Substring match on the type name; an empty or missing name leaves the list
                    // unfiltered.
                    query = query.Where(p => p.Name.Contains(name));
                }

                // Counted before paging so TotalCount reports all matches. For example, 25 matches
                // with skip 20 return 5 rows but TotalCount 25.
                int totalCount = query.Count();

                // Defaults are skip 0 and take 10, so a call with no paging values returns the
                // first ten rows.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var parameters = query.Select(x => new
                {
                    Id = x.Id,
                    Name = x.Name,
                }).ToList();
                // An empty page still returns HTTP 200, but with ReturnFlag "0" and "No Data
                // Found" instead of the list.
                if (parameters.Any())
                {
                    var response = new
                    {
                        ReturnFlag = "1",
                        TotalCount = totalCount,
                        ParameterTypes = parameters,
                    };
                    var json = JsonConvert.SerializeObject(response);
                    return Ok(json);
                }
                else
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(response);
                    return Ok(json);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a database failure, becomes this generic 400 response;
                // the exception is not logged here.
                var response = new { ReturnFlag = "0", ReturnMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }
        #endregion

        #region GetDataAll

        /// <summary>
        /// Returns the parameter's own unit first, followed by one page of the units linked to it
        /// through ParameterUoms.
        /// </summary>
        [HttpGet("GetParameterUom/{ParamterId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetParameterUom(long ParamterId, [FromQuery] string name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {
                // Ids of zero or below are rejected before any query runs.
                if (ParamterId <= 0)
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "Invalid Credential" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }

                // Includes load the related Parameters and Uoms so the in-memory projection below
                // can read the unit's Id, Name and Symbol.
                var query = context.ParameterUoms.Include(p => p.Parameters).Include(p => p.Uoms).Where(x => x.ParameterId == ParamterId).AsQueryable();

                if (!string.IsNullOrEmpty(name))
                {
                    // The name filter applies only to linked units; the parameter's own unit,
                    // added below, is never filtered.
                    query = query.Where(p => p.Uoms.Name.Contains(name));
                }

                // TotalCount counts only ParameterUoms rows. If the parameter has its own unit,
                // the returned list holds one more entry. For example, with 3 links and an own
                // unit the list has 4 items and TotalCount is 3.
                int totalCount = query.Count();

                query = query.Skip(skip ?? 0).Take(take ?? 10);

                // ToList runs the paged query first; the null-conditional projection then runs in
                // memory, so a link with no Uoms gives null fields instead of failing.
                var parameters = query.ToList().Select(x => new
                {
                    Uomsid = x?.Uoms?.Id,
                    Name = x?.Uoms?.Name,
                    Symbol = x?.Uoms?.Symbol
                }).ToList();

                // A second query loads the parameter itself with its Uoms navigation, which
                // supplies the first entry of the result.
                var parameter = context.Parameters.Include(x => x.Uoms).Where(x => x.Id == ParamterId).FirstOrDefault();
                UomsDtoNew uom = null;
                if (parameter.Uoms != null)
                {
                    uom = new UomsDtoNew
                    {
                        Id = parameter.Uoms?.Id,
                        Name = parameter.Uoms?.Name,
                        Symbol = parameter.Uoms?.Symbol
                    };
                }
                // Order matters: the own unit goes in first, then linked units in query order.
                List<UomsDtoNew> uoms = new List<UomsDtoNew>();
                if (uom != null)
                {
                    uoms.Add(uom);
                }
                // Unlike the type lookup, an empty result here still returns ReturnFlag "1", with
                // an empty or own-unit-only list.
                if (parameters.Any())
                {
                    foreach (var item in parameters)
                    {
                        UomsDtoNew getuomby = new UomsDtoNew
                        {
                            Id = item.Uomsid,
                            Name = item.Name,
                            Symbol = item.Symbol
                        };
                        uoms.Add(getuomby);
                    }
                }
                var result = new
                {
                    ReturnFlag = "1",
                    TotalCount = totalCount,
                    ParameterUoms = uoms
                };
                var resultJson = JsonConvert.SerializeObject(result);
                return Ok(resultJson);
            }
            catch (Exception er)
            {
                var response = new { ReturnFlag = "0", ReturnMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Filtered, sorted and paged parameter list, limited to SuperAdmin or to the two other
        /// roles that hold action id 23.
        /// </summary>
        [HttpGet("ParameterList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ParameterList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? type, [FromQuery] string? fromUom, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc)
        {
            try
            {
                // A missing or non-Bearer header leaves the token empty. ReadJwtToken then throws,
                // and the catch turns that into "Something Went Wrong".
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken parses the token to read its claims; the signature check is left to
                // the authorization policy on the action.
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var uniqueId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // Both lookups take the "sub" claim value, which is null if the token has no such
                // claim.
                string userRoleName = UserCustomRoleIdsGetService.GetRole(uniqueId);
                List<long> userRoleActionIds = UserCustomRoleIdsGetService.GetActionIds(uniqueId);
                if (userRoleName == null)
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "Not Authorized" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
                // A role outside these three gets "You Don't Have The Right To Access". A role
                // inside them without the action id gets "You Don't Have Permission". Both are 400
                // responses.
                if (userRoleName == "SuperAdmin" || userRoleName == "Monitoring System" || userRoleName == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action-id check entirely; the other two roles need 23
                    // in their list.
                    if (userRoleName == "SuperAdmin" || userRoleActionIds.Contains(23))
                    {
                        // ThenInclude loads each link's unit, so the nested ParameterUomDtos can
                        // show the target unit's name and symbol.
                        var query = context.Parameters.Include(x => x.ParameterTypes).Include(x => x.Uoms).Include(x => x.ParameterUoms).ThenInclude(x => x.Uoms).AsQueryable();

                        // globalSearch matches if any of the three names contains it. It is then
                        // combined with AND with the separate name, type and fromUom filters.
                        if (!string.IsNullOrEmpty(globalSearch))
                            query = query.Where(p => p.Name.Contains(globalSearch) || p.ParameterTypes.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch));

                        if (!string.IsNullOrEmpty(name))
                            query = query.Where(p => p.Name.Contains(name));

                        if (!string.IsNullOrEmpty(type))
                            query = query.Where(p => p.ParameterTypes.Name.Contains(type));

                        if (!string.IsNullOrEmpty(fromUom))
                            query = query.Where(p => p.Uoms.Name.Contains(fromUom));
                        // sortBy is compared in lower case, so "Name" and "NAME" both sort by
                        // name. A null or unknown value falls back to Id. Only sortDesc == true
                        // sorts descending, so null means ascending.
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                query = sortDesc == true ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                                break;
                            case "type":
                                query = sortDesc == true ? query.OrderByDescending(p => p.ParameterTypes.Name) : query.OrderBy(p => p.ParameterTypes.Name);
                                break;
                            case "fromuom":
                                query = sortDesc == true ? query.OrderByDescending(p => p.Uoms.Name) : query.OrderBy(p => p.Uoms.Name);
                                break;
                            default:
                                query = sortDesc == true ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                break;
                        }
                        // Counted after filtering and ordering but before paging, so TotalCount is
                        // the full filtered size.
                        int totalCount = query.Count();

                        query = query.Skip(skip ?? 0).Take(take ?? 10);

                        // The page is loaded first and projected in memory, where the null checks
                        // on navigations are plain C#. FromUomId and FromUom are filled from
                        // ParameterTypes; ToUomId, ToUom and Symbol come from the parameter's
                        // Uoms.
                        var parameters = query.ToList().Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            FromUomId = x.ParameterTypes != null ? x.ParameterTypes.Id : (long?)null,
                            FromUom = x.ParameterTypes != null ? x.ParameterTypes.Name : null,
                            ToUomId = x.Uoms != null ? x.Uoms.Id : (long?)null,
                            ToUom = x.Uoms != null ? x.Uoms.Name : null,
                            Symbol = x.Uoms != null ? x.Uoms.Symbol : null,
                            ParameterUomDtos = x.ParameterUoms != null ? x.ParameterUoms.Select(c => new
                            {
                                Id = c.Id,
                                ToUomId = c.Uoms != null ? c.Uoms.Id : (long?)null,
                                ToUom = c.Uoms != null ? c.Uoms.Name : null,
                                Symbol = c.Uoms != null ? c.Uoms.Symbol : null,
                            }).ToList() : null
                        }).ToList();

                        // As in the type lookup, an empty page returns HTTP 200 with ReturnFlag
                        // "0".
                        if (parameters.Any())
                        {
                            var response = new
                            {
                                ReturnFlag = "1",
                                TotalCount = totalCount,
                                Parameters = parameters
                            };
                            var json = JsonConvert.SerializeObject(response);
                            return Ok(json);
                        }
                        else
                        {
                            var response = new { ReturnFlag = "0", ReturnMessage = "No Data Found" };
                            var json = JsonConvert.SerializeObject(response);
                            return Ok(json);
                        }
                    }
                    else
                    {
                        var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have Permission" };
                        var json = JsonConvert.SerializeObject(response);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have The Right To Access" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
            }
            catch (Exception er)
            {
                var response = new { ReturnFlag = "0", ReturnMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }
        #endregion

       
        #region InsertUpdate
        /// <summary>
        /// One endpoint for both create and update. A null Id in the body means create (action id
        /// 24); any other value means update of that row (action id 25). Unit links are then synced
        /// in the same transaction.
        /// </summary>
        [HttpPost("ParameterCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ParameterCreateUpdate([FromBody] ParameterDto ParameterDto)
        {
            // The DTO's nested FluentValidation validator runs before any database work. If it
            // fails, the code jumps to the error response at the end of the method.
            var parameterDtoValidator = new ParameterDto.ParameterDtoValidator();
            ValidationResult validator = parameterDtoValidator.Validate(ParameterDto);
            if (validator.IsValid)
            {
                try
                {
                    // A parameter type id of 1 discards any submitted unit links, which also sends
                    // the method to the remove-all branch below and skips the conversion service
                    // call.
                    if (ParameterDto.ParameterTypeId == 1)
                    {
                        ParameterDto.ParameterUomDtos = null;
                    }
                    // Every target unit must already have a UomConversion row from FromUomId. The
                    // first missing pair stops the request before any transaction starts.
                    if (ParameterDto.ParameterUomDtos != null && ParameterDto.ParameterUomDtos.Any())
                    {
                        foreach (var item in ParameterDto.ParameterUomDtos)
                        {
                            var uomconversionexist = context.UomConversions.Where(x => x.FromUomId == ParameterDto.FromUomId && x.ToUomId == item.ToUomId).FirstOrDefault();
                            if (uomconversionexist == null)
                            {
                                var frominuom = context.Uoms.Where(x => x.Id == ParameterDto.FromUomId).Select(x => x.Name).FirstOrDefault();
                                var toinuom = context.Uoms.Where(x => x.Id == item.ToUomId).Select(x => x.Name).FirstOrDefault();
                                // Unit names are looked up only to build the message. It returns
                                // HTTP 200 with ReturnFlag "0", not 400.
                                var responses = new { ReturnFlag = "0", ReturnMessage = "Uom Conversion Not Found Between " + frominuom + " To " + toinuom + "" };
                                var jsons = JsonConvert.SerializeObject(responses);
                                return Ok(jsons);
                            }
                        }
                    }
                    // Filled by the create or update branch and used as the owner of every
                    // ParameterUom row synced below.
                    long? ParameterId = null;
                    string Operation;
                    // Everything from the role check to Commit shares one database transaction. An
                    // early return or exception disposes it without Commit, which rolls back any
                    // saved changes.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        // The role check is repeated in both branches because each one needs a
                        // different action id.
                        if (ParameterDto.Id == null)
                        {
                            #region CheckRole
                            string token = string.Empty;
                            string authHeader = Request.Headers["Authorization"].ToString();
                            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                            {
                                token = authHeader.Substring("Bearer ".Length).Trim();
                            }
                            var handler = new JwtSecurityTokenHandler();
                            var jwtSecurityToken = handler.ReadJwtToken(token);
                            var uniqueId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                            string userRoleName = UserCustomRoleIdsGetService.GetRole(uniqueId);
                            List<long> userRoleActionIds = UserCustomRoleIdsGetService.GetActionIds(uniqueId);
                            if (userRoleName == null)
                            {
                                var response = new { ReturnFlag = "0", ReturnMessage = "Not Authorized" };
                                var json = JsonConvert.SerializeObject(response);
                                return BadRequest(json);
                            }
                            if (userRoleName == "SuperAdmin" || userRoleName == "Monitoring System" || userRoleName == "Digital Monitoring And Analytics")
                            {
                                {
                                    if (userRoleName == "SuperAdmin" || userRoleActionIds.Contains(24))
                                    {
                                        #region Create

                                        // ParameterTypeId and FromUomId are copied straight from
                                        // the validated DTO.
                                        var Parameter = new Parameter
                                        {
                                            Name = ParameterDto.Name,
                                            ParameterTypeId = ParameterDto.ParameterTypeId,
                                            FromUomId = ParameterDto.FromUomId,
                                        };
                                        context.Parameters.Add(Parameter);
                                        // Saved at once so the database-generated Id is available
                                        // as ParameterId for the unit links. This save is still
                                        // inside the uncommitted transaction.
                                        await context.SaveChangesAsync();
                                        ParameterId = Parameter.Id;
                                        Operation = "Created";

                                        #endregion
                                    }
                                    else
                                    {
                                        var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have Permission" };
                                        var json = JsonConvert.SerializeObject(response);
                                        return BadRequest(json);
                                    }
                                }
                            }
                            else
                            {
                                var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have The Right To Access" };
                                var json = JsonConvert.SerializeObject(response);
                                return BadRequest(json);
                            }
                            #endregion

                        }
                        else
                        {
                            #region CheckRole
                            string token = string.Empty;
                            string authHeader = Request.Headers["Authorization"].ToString();
                            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                            {
                                token = authHeader.Substring("Bearer ".Length).Trim();
                            }

                            var handler = new JwtSecurityTokenHandler();
                            var jwtSecurityToken = handler.ReadJwtToken(token);
                            var uniqueId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                            string userRoleName = UserCustomRoleIdsGetService.GetRole(uniqueId);
                            List<long> userRoleActionIds = UserCustomRoleIdsGetService.GetActionIds(uniqueId);
                            if (userRoleName == null)
                            {
                                var response = new { ReturnFlag = "0", ReturnMessage = "Not Authorized" };
                                var json = JsonConvert.SerializeObject(response);
                                return BadRequest(json);
                            }
                            if (userRoleName == "SuperAdmin" || userRoleName == "Monitoring System" || userRoleName == "Digital Monitoring And Analytics")
                            {
                                {
                                    if (userRoleName == "SuperAdmin" || userRoleActionIds.Contains(25))
                                    {
                                        #region Update

                                        // If no row matches ParameterDto.Id, nothing is changed
                                        // and the request is rejected before the ParameterUom steps.
                                        Operation = "Updated";
                                        // Check Exist Data
                                        var ParameterGetBy = context.Parameters.Where(x => x.Id == ParameterDto.Id).FirstOrDefault();
                                        // The update only stages changes on the tracked entity;
                                        // they are written by the save in the sync step below.
                                        if (ParameterGetBy != null)
                                        {
                                            ParameterId = ParameterGetBy.Id;
                                            Operation = "Updated";
                                            ParameterGetBy.Name = ParameterDto.Name;
                                            ParameterGetBy.ParameterTypeId = ParameterDto.ParameterTypeId;
                                            ParameterGetBy.FromUomId = ParameterDto.FromUomId;
                                            context.Parameters.Update(ParameterGetBy);
                                        }
                                        else
                                        {
                                            var response = new { ReturnFlag = "0", ReturnMessage = "Invalid Credential" };
                                            var json = JsonConvert.SerializeObject(response);
                                            return BadRequest(json);
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have Permission" };
                                        var json = JsonConvert.SerializeObject(response);
                                        return BadRequest(json);
                                    }
                                }
                            }
                            else
                            {
                                var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have The Right To Access" };
                                var json = JsonConvert.SerializeObject(response);
                                return BadRequest(json);
                            }
                            #endregion
                        }
                        // Syncs the links against the submitted list. Example: existing ids
                        // {5,6,7} and submitted items with Id 5 and Id null. Rows 6 and 7 are
                        // removed, row 5 is updated, and the null-Id item becomes a new row.
                        if (ParameterDto.ParameterUomDtos != null && ParameterDto.ParameterUomDtos.Any())
                        {
                            // Only ids of rows already linked to this parameter count as existing.
                            // On create this list is empty, so every submitted item is added.
                            var existingUomIds = context.ParameterUoms.Where(x => x.ParameterId == ParameterId).Select(x => x.Id).ToList();
                            var uomIdsToKeep = ParameterDto.ParameterUomDtos.Where(x => x.Id != null).Select(x => x.Id).ToList();
                            // Items without an Id are filtered out first, so the Cast to long
                            // never meets a null.
                            var uomIdsToRemove = existingUomIds.Except(uomIdsToKeep.Cast<long>());
                            var ParameterUomRemoveIds = context.ParameterUoms.Where(x => x.ParameterId == ParameterId && uomIdsToRemove.Contains(x.Id));
                            context.ParameterUoms.RemoveRange(ParameterUomRemoveIds);
                            // Update or add new ParameterUom records
                            foreach (var item in ParameterDto.ParameterUomDtos)
                            {
                                // Convert.ToInt64 turns a null Id into 0, which matches no
                                // existing row. A submitted Id that belongs to no current link of
                                // this parameter is also added as a new row.
                                if (!existingUomIds.Contains(Convert.ToInt64(item.Id)))
                                {
                                    var ParameterUom = new ParameterUom
                                    {
                                        ParameterId = ParameterId,
                                        ToUomId = item.ToUomId,
                                    };
                                    context.ParameterUoms.Add(ParameterUom);
                                }
                                else
                                {
                                    // Reloads the row by Id and overwrites its owner and target
                                    // unit with the submitted values.
                                    var ParameterUomGetBy = context.ParameterUoms.Where(x => x.Id == item.Id).FirstOrDefault();
                                    if (ParameterUomGetBy != null)
                                    {
                                        ParameterUomGetBy.ParameterId = ParameterId;
                                        ParameterUomGetBy.ToUomId = item.ToUomId;
                                        context.ParameterUoms.Update(ParameterUomGetBy);
                                    }
                                }
                            }
                            // DetectChanges makes sure all staged edits appear in the change
                            // tracker before the logger reads the context and before the save.
                            context.ChangeTracker.DetectChanges();
                            _loggerService.GenerateOperationsLog(context);
                            await context.SaveChangesAsync();
                        }
                        else
                        {
                            // No submitted links (or parameter type 1) means every existing link
                            // of this parameter is removed. On update this same save also writes
                            // the parameter's field changes.
                            var ParameterUomRemoveAll = context.ParameterUoms.Where(x => x.ParameterId == ParameterId);
                            context.ParameterUoms.RemoveRange(ParameterUomRemoveAll);
                            context.ChangeTracker.DetectChanges();
                            _loggerService.GenerateOperationsLog(context);
                            await context.SaveChangesAsync();
                        }
                        // Runs for every parameter type except 1, passing FromUomId and the
                        // submitted target unit ids, before the transaction commits.
                        if (ParameterDto.ParameterTypeId != 1)
                        {
                            var ConvertionIds = ParameterDto.ParameterUomDtos.Select(item => item.ToUomId).ToArray();
                            UomConserionCreateService.Action(ParameterDto.FromUomId, ConvertionIds);
                        }
                        // Commit makes the parameter, its links and any work the conversion
                        // service did on this context permanent together.
                        transaction.Commit();
                    }
                    // The message becomes "Parameter Created" or "Parameter Updated"; ParameterId
                    // is returned so a client can follow a create with a view.
                    var result = new { ReturnFlag = "1", ReturnMessage = "Parameter " + Operation + "", ParameterId = ParameterId };
                    var resultJson = JsonConvert.SerializeObject(result);
                    return Ok(resultJson);
                }
                catch
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "Something Went Wrong" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
            }

            // Only the first validation error is reported, even when several rules failed.
            ValidationFailure firstError = validator.Errors.FirstOrDefault();
            var errorResponse = new { ReturnFlag = "0", ReturnMessage = firstError.ErrorMessage };
            var errorJson = JsonConvert.SerializeObject(errorResponse);
            return BadRequest(errorJson);
        }
        #endregion

        #region Delete
        /// <summary>
        /// Delete is exposed as a GET, gated by SuperAdmin or by action id 26.
        /// </summary>
        [HttpGet("ParameterDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ParameterDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var uniqueId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string userRoleName = UserCustomRoleIdsGetService.GetRole(uniqueId);
                List<long> userRoleActionIds = UserCustomRoleIdsGetService.GetActionIds(uniqueId);
                if (userRoleName == null)
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "Not Authorized" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
                if (userRoleName == "SuperAdmin" || userRoleName == "Monitoring System" || userRoleName == "Digital Monitoring And Analytics")
                {
                    if (userRoleName == "SuperAdmin" || userRoleActionIds.Contains(26))
                    {
                        // The id check runs only after the role check, so an unauthorized caller
                        // gets the permission message even for an invalid id.
                        if (Id <= 0)
                        {
                            var response = new { ReturnFlag = "0", ReturnMessage = "Invalid Credential" };
                            var json = JsonConvert.SerializeObject(response);
                            return BadRequest(json);
                        }
                        var getData = context.Parameters.Where(x => x.Id == Id).FirstOrDefault();
                        if (getData != null)
                        {
                            // Linked ParameterUom rows are removed together with the parameter,
                            // and one SaveChanges writes both.
                            var productParameterDelete = context.ParameterUoms.Where(x => x.ParameterId == getData.Id).ToList();
                            context.ParameterUoms.RemoveRange(productParameterDelete);
                            context.Parameters.Remove(getData);
                            // Here the logger is called before DetectChanges; the Remove calls
                            // have already marked the entities as deleted in the tracker.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            // Synchronous save, without an explicit transaction; SaveChanges
                            // writes the staged deletes as one batch.
                            context.SaveChanges();

                            var response = new { ReturnFlag = "1", ReturnMessage = "Parameter Deleted" };
                            var json = JsonConvert.SerializeObject(response);
                            return Ok(json);
                        }
                        else
                        {
                            // An unknown id is reported as "Invalid Credential" with a 400, the
                            // same message used for a non-positive id.
                            var response = new { ReturnFlag = "0", ReturnMessage = "Invalid Credential" };
                            var json = JsonConvert.SerializeObject(response);
                            return BadRequest(json);
                        }
                    }
                    else
                    {
                        var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have Permission" };
                        var json = JsonConvert.SerializeObject(response);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have The Right To Access" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
            }
            catch (Exception er)
            {
                var response = new { ReturnFlag = "0", ReturnMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }
        #endregion

        #region GetEnitityById
        /// <summary>
        /// Returns one parameter in the same shape as a ParameterList item, gated by SuperAdmin or
        /// by action id 27. It is synchronous, unlike the other actions.
        /// </summary>
        [HttpGet("ParameterView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult ParameterView(long Id)
        {
            try
            {
                string token = string.Empty;
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtSecurityToken = handler.ReadJwtToken(token);
                var uniqueId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string userRoleName = UserCustomRoleIdsGetService.GetRole(uniqueId);
                List<long> userRoleActionIds = UserCustomRoleIdsGetService.GetActionIds(uniqueId);
                if (userRoleName == null)
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "Not Authorized" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
                if (userRoleName == "SuperAdmin" || userRoleName == "Monitoring System" || userRoleName == "Digital Monitoring And Analytics")
                {
                    if (userRoleName == "SuperAdmin" || userRoleActionIds.Contains(27))
                    {
                        if (Id <= 0)
                        {
                            var response = new { ReturnFlag = "0", ReturnMessage = "Invalid Credential" };
                            var json = JsonConvert.SerializeObject(response);
                            return BadRequest(json);
                        }
                        // Loads all includes for the matching parameter, then projects it in
                        // memory. FirstOrDefault gives null when no row has this Id.
                        var gataByData = context.Parameters.Include(x => x.ParameterTypes).Include(x => x.Uoms).Include(x => x.ParameterUoms).ThenInclude(x => x.Uoms).Where(x => x.Id == Id).ToList().Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            FromUomId = x.ParameterTypes != null ? x.ParameterTypes.Id : (long?)null,
                            FromUom = x.ParameterTypes != null ? x.ParameterTypes.Name : null,
                            ToUomId = x.Uoms != null ? x.Uoms.Id : (long?)null,
                            ToUom = x.Uoms != null ? x.Uoms.Name : null,
                            Symbol = x.Uoms != null ? x.Uoms.Symbol : null,
                            ParameterUomDtos = x.ParameterUoms != null ? x.ParameterUoms.Select(c => new
                            {
                                Id = c.Id,
                                ToUomId = c.Uoms != null ? c.Uoms.Id : (long?)null,
                                ToUom = c.Uoms != null ? c.Uoms.Name : null,
                                Symbol = c.Uoms != null ? c.Uoms.Symbol : null,
                            }).ToList() : null
                        }).FirstOrDefault();
                        if (gataByData != null)
                        {
                            // Unlike ParameterList, the key Parameters holds a single object, not
                            // an array, and there is no TotalCount.
                            var response = new { ReturnFlag = "1", Parameters = gataByData };
                            var json = JsonConvert.SerializeObject(response);
                            return Ok(json);
                        }
                        else
                        {
                            var response = new { ReturnFlag = "0", ReturnMessage = "Invalid Credential" };
                            var json = JsonConvert.SerializeObject(response);
                            return BadRequest(json);
                        }
                    }
                    else
                    {
                        var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have Permission" };
                        var json = JsonConvert.SerializeObject(response);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var response = new { ReturnFlag = "0", ReturnMessage = "You Don't Have The Right To Access" };
                    var json = JsonConvert.SerializeObject(response);
                    return BadRequest(json);
                }
            }
            catch (Exception er)
            {
                // Token parse failures and query exceptions both end here as a generic 400.
                var response = new { ReturnFlag = "0", ReturnMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(response);
                return BadRequest(json);
            }
        }
        #endregion
    }
}
