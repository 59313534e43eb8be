/*
 * Serves the custom-role settings endpoints: reading the section tree, listing, creating or
 * updating, deleting and viewing custom roles stored through ApplicationDbContext. Each action
 * reads the caller's id from the "sub" claim of the bearer token and passes it to
 * UserCustomRoleIdsGetService for a role name and a list of action ids. Only SuperAdmin,
 * "Monitoring System" and "Digital Monitoring And Analytics" pass the role gate, and every action
 * except the tree read also needs SuperAdmin or one specific action id. A role's permissions are
 * stored as link rows at main-section, sub-section and sub-section-action level, which
 * create/update rebuilds and delete removes. Each reply is a Newtonsoft.Json string with Response
 * "1" for success or "0" for failure.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi.Services;
using PharmaCommon.Data;
using PhramaCommon.Models.Role;
using PharmaCommon.Services;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;


namespace PharmaApi.Controllers.Setting
{
    /// <summary>
    /// The route template resolves to api/CustomRole, and each action appends its own segment, for
    /// example api/CustomRole/CustomRoleList.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class CustomRoleController : ControllerBase
    {
        /// <summary>
        /// EF Core context shared by all actions for the request, holding both the fixed section
        /// catalog (RoleMainSections, RoleSubSections, RoleSubSectionActions) and the per-role link
        /// tables.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Given the context after DetectChanges and before SaveChanges in every write path, so it
        /// sees the pending tracked changes of each save.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Maps a user id from the token to a role name and the action ids that user holds; every
        /// action checks both before touching data.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        public CustomRoleController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }


        #region CustomRoleData
        /// <summary>
        /// Returns the whole catalog as a tree of main sections, their sub sections and their
        /// actions, which a client can use to choose what a custom role may do. Unlike the other
        /// actions it checks the role name only, not an action id.
        /// </summary>
        [HttpGet("CustomRoleData")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "ApiUser")]
        public async Task<ActionResult> CustomRoleData()
        {
            try
            {
                string token = string.Empty;
                // A missing header gives an empty string here, so the prefix check below simply
                // leaves token empty.
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                // The check is case-sensitive and needs exactly one space, so "bearer x" or
                // "Bearer  x" is not matched on the prefix and token stays empty, or keeps the
                // extra space stripped by Trim.
                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token; the "ApiUser" policy on the action has
                // already run. An empty or malformed token throws here and ends in the catch block
                // as "Something Went Wrong".
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // userId is null when the token has no "sub" claim; it is passed on as is, and a
                // null Role from the service is reported as "Not Authorized".
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Get User Role
                string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                // A null role is answered before the role-name gate so that an unknown user gets
                // "Not Authorized" rather than "You Don't Have The Right To Access".
                if (Role == null)
                {
                    var nosession = new { Response = "0", Responsemessage = "Not Authorized" };
                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                    return BadRequest(nosessionreturnJson);
                }
                // String comparison is exact and case-sensitive, so "superadmin" falls to the
                // access-denied branch.
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // Include/ThenInclude loads all three levels and the action names in one
                    // query, so the loops below read navigation properties without further
                    // database trips.
                    var List = context.RoleMainSections
                                       .Include(x => x.RoleSubSections)
                                       .ThenInclude(x => x.RoleSubSectionActions)
                                       .ThenInclude(x => x.RoleActions)
                                       .ToList();

                    // The entities are copied into the plain MainSections/SubSections/Actions
                    // classes below so that only Id and Name reach the JSON, not the entities'
                    // back-references.
                    List<MainSections> list = new();

                    foreach (var item in List)
                    {
                        MainSections @new = new();
                        @new.Id = item.Id;
                        @new.Name = item.Name;
                        @new.SubSections = new List<SubSections>();
                        foreach (var item1 in item.RoleSubSections)
                        {
                            SubSections sub = new();
                            sub.Id = item1.Id;
                            sub.Name = item1.Name;
                            sub.Actions = new List<Actions>();
                            foreach (var item2 in item1.RoleSubSectionActions)
                            {
                                Actions ac = new();
                                // The action's Id is the id of the sub-section-action link row,
                                // while its Name comes from the linked RoleActions record; these
                                // link ids are what CustomRoleCreateUpdate accepts in AcionIds.
                                ac.Id = item2.Id;
                                ac.Name = item2.RoleActions.Name;
                                sub.Actions.Add(ac);
                            }

                            @new.SubSections.Add(sub);

                        }
                        list.Add(@new);
                    }

                    // Wrapping list in an anonymous object makes Responsemessage serialize as an
                    // object with a single "list" property, not as a bare array.
                    var result = new { Response = "1", Responsemessage = new { list } };
                    string returnJson = JsonConvert.SerializeObject(result);
                    return Ok(returnJson);
                }
                else
                {
                    var AccessDenied = new { Response = "0", Responsemessage = "You Don't Have The Right To Access" };
                    var ARJson = JsonConvert.SerializeObject(AccessDenied);
                    return BadRequest(ARJson);
                }
            }
            catch (Exception)
            {
                // Any exception, including a token that cannot be parsed, becomes the same generic
                // 400 reply with no detail.
                var exception = new { Response = "0", Responsemessage = "Something Went Wrong" };
                var exceptionreturnJson = JsonConvert.SerializeObject(exception);
                return BadRequest(exceptionreturnJson);
            }
        }

        #endregion


        #region CustomRoleList
        /// <summary>
        /// Returns one page of custom roles as Id and Name pairs plus the total match count. Both
        /// search parameters filter on Name by substring, and either may be omitted.
        /// </summary>
        [HttpGet("CustomRoleList")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> CustomRoleList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = null)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Get User Role
                string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (Role == null)
                {
                    var nosession = new { Response = "0", Responsemessage = "Not Authorized" };
                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                    return BadRequest(nosessionreturnJson);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // Within the allowed roles, SuperAdmin always passes; the other two roles also
                    // need action id 86 in their list.
                    if(Role == "SuperAdmin" || actionIds.Contains(86))
                    {
                        // Query
                        IQueryable<CustomRole> filterdata = context.CustomRoles.AsQueryable();
                        // globalSearch and name are applied one after the other, so when both are
                        // given a role's Name must contain both strings.
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            filterdata = filterdata.Where(p => p.Name.Contains(globalSearch));
                        }

                        if (!string.IsNullOrEmpty(name))
                        {
                            filterdata = filterdata.Where(p => p.Name.Contains(name));
                        }

                        // A missing sortDesc means ascending order.
                        bool Desc = sortDesc ?? false;
                        // Lower-casing makes "Name", "NAME" and "name" all sort by name; null or
                        // any other value falls to the Id sort.
                        string? Sortby = sortBy?.ToLower();

                        if (Sortby == "name")
                        {
                            filterdata = Desc ? filterdata.OrderByDescending(p => p.Name) : filterdata.OrderBy(p => p.Name);
                        }
                        else
                        {
                            // default Id Sort
                            filterdata = Desc ? filterdata.OrderByDescending(p => p.Id) : filterdata.OrderBy(p => p.Id);
                        }

                        // The count is taken after filtering but before Skip/Take, so it is the
                        // total number of matches, not the page size. With 25 matches, skip 20 and
                        // take 10 the page holds 5 rows and Responsemessage is 25.
                        int countData = filterdata.Count();

                        // skip defaults to 0 and take to 10 when not given.
                        filterdata = filterdata.Skip(skip ?? 0).Take(take ?? 10);

                        // Only Id and Name are selected, so the query returns just those two
                        // columns.
                        var filteredData = filterdata.Select(x => new { x.Id, x.Name }).ToList();

                        // On success the count goes in Responsemessage and the rows in
                        // FilteredData, next to Response "1".
                        if (filteredData.Any())
                        {
                            var result = new { Response = "1", Responsemessage = countData, FilteredData = filteredData };
                            string returnJson = JsonConvert.SerializeObject(result);
                            return Ok(returnJson);
                        }

                        // An empty page, such as skip past the last match, is returned with status
                        // 200 but Response "0".
                        var result1 = new { Response = "0", Responsemessage = "No Data Found" };
                        string returnJson1 = JsonConvert.SerializeObject(result1);
                        return Ok(returnJson1);
                    }
                    else
                    {
                        var PermissionDenied = new { Response = "0", Responsemessage = "You Don't Have Permission" };
                        var URJson = JsonConvert.SerializeObject(PermissionDenied);
                        return BadRequest(URJson);
                    }

                }
                else
                {
                    var AccessDenied = new { Response = "0", Responsemessage = "You Don't Have The Right To Access" };
                    var ARJson = JsonConvert.SerializeObject(AccessDenied);
                    return BadRequest(ARJson);
                }
            }
            catch (Exception)
            {
                var exception = new { Response = "0", Responsemessage = "Something Went Wrong" };
                var exceptionreturnJson = JsonConvert.SerializeObject(exception);
                return BadRequest(exceptionreturnJson);
            }
        }

        #endregion


        #region CustomRoleCreateUpdate
        /// <summary>
        /// Creates a role when Id is null, or renames an existing one, and then rebuilds its
        /// permission links from the three id lists. All saves run in one database transaction that
        /// is committed only at the end.
        /// </summary>
        [HttpPost("CustomRoleCreateUpdate")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> CustomRoleCreateUpdate([FromBody] CustomRoleDto CustomRoleDto)
        {
            // Validation runs before any token or database work; a failing DTO goes straight to
            // the first error message at the end of the method.
            CustomRoleDto.CustomRoleDtoValidator validator = new();
            ValidationResult result = validator.Validate(CustomRoleDto);
            if (result.IsValid)
            {
                try
                {
                    // Id and action are set by whichever branch runs and are used both for the new
                    // link rows and for the success reply.
                    long? Id = null;
                    string? action = null;
                    // Returning from inside this using block, or throwing into the catch, disposes
                    // the transaction without Commit, so earlier SaveChanges calls in it are
                    // rolled back.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        // A null Id selects create and needs action id 87; a value selects update
                        // and needs action id 88.
                        if (CustomRoleDto.Id == null)
                        {
                            string token = string.Empty;
                            // Without ToString the header's StringValues converts implicitly to
                            // string, giving null when the header is absent, which IsNullOrEmpty
                            // handles.
                            string authorizationHeader = Request.Headers["Authorization"];

                            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                            {
                                token = authorizationHeader.Substring("Bearer ".Length).Trim();
                            }
                            var tokenHandler = new JwtSecurityTokenHandler();
                            var jwtToken = tokenHandler.ReadJwtToken(token);
                            var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                            // Get User Role
                            string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                            List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                            if (Role == null)
                            {
                                var nosession = new { Response = "0", Responsemessage = "Not Authorized" };
                                var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                return BadRequest(nosessionreturnJson);
                            }
                            if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                            {
                                if (Role == "SuperAdmin" || actionIds.Contains(87))
                                {
                                    // The new role's database-generated Id is read back after
                                    // SaveChanges so the link rows below can point to it.
                                    var NewRole = new CustomRole { Name = CustomRoleDto.Name };
                                    context.CustomRoles.Add(NewRole);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    // This save writes inside the open transaction; it becomes
                                    // permanent only when transaction.Commit runs.
                                    context.SaveChanges();
                                    Id = NewRole.Id;
                                    action = "Created";
                                }
                                else
                                {
                                    var nosession = new { Response = "0", Responsemessage = "You Don't Have Permission" };
                                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                    return BadRequest(nosessionreturnJson);
                                }

                            }
                            else
                            {
                                var nosession = new { Response = "0", Responsemessage = "You Don't Have The Right To Access" };
                                var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                return BadRequest(nosessionreturnJson);
                            }
                        }
                        else
                        {
                            string token = string.Empty;
                            string authorizationHeader = Request.Headers["Authorization"];

                            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                            {
                                token = authorizationHeader.Substring("Bearer ".Length).Trim();
                            }
                            var tokenHandler = new JwtSecurityTokenHandler();
                            var jwtToken = tokenHandler.ReadJwtToken(token);
                            var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                            // Get User Role
                            string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                            List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                            if (Role == null)
                            {
                                var nosession = new { Response = "0", Responsemessage = "Not Authorized" };
                                var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                return BadRequest(nosessionreturnJson);
                            }
                            if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                            {
                                if (Role == "SuperAdmin" || actionIds.Contains(88))
                                {
                                    // Looks the role up by the DTO's Id; a missing role ends the
                                    // request before any link rows are touched.
                                    var isThere = context.CustomRoles.Where(x => x.Id == CustomRoleDto.Id).FirstOrDefault();
                                    if (isThere != null)
                                    {
                                        Id = isThere.Id;
                                        action = "Updated";
                                        //update
                                        isThere.Name = CustomRoleDto.Name;
                                        // The entity is already tracked from the query, so Update
                                        // here marks it Modified before the save.
                                        context.CustomRoles.Update(isThere);
                                        context.ChangeTracker.DetectChanges();
                                        _loggerService.GenerateOperationsLog(context);
                                        context.SaveChanges();
                                    }
                                    else
                                    {
                                        // An Id with no matching role gets "Invalid Credentials"
                                        // with status 400.
                                        var nosession = new { Response = "0", Responsemessage = "Invalid Credentials" };
                                        var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                        return BadRequest(nosessionreturnJson);
                                    }

                                }
                                else
                                {
                                    var nosession = new { Response = "0", Responsemessage = "You Don't Have Permission" };
                                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                    return BadRequest(nosessionreturnJson);
                                }

                            }
                            else
                            {
                                var nosession = new { Response = "0", Responsemessage = "You Don't Have The Right To Access" };
                                var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                                return BadRequest(nosessionreturnJson);
                            }
                        }

                        // Existing links of all three kinds for CustomRoleDto.Id are removed and
                        // saved first, so the lists below replace the role's permissions instead
                        // of adding to them.
                        var all01 = context.CustomRoleMainSections.Where(x => x.CustomRoleId == CustomRoleDto.Id).ToList();
                        context.CustomRoleMainSections.RemoveRange(all01);

                        var all02 = context.CustomRoleSubSections.Where(x => x.CustomRoleId == CustomRoleDto.Id).ToList();
                        context.CustomRoleSubSections.RemoveRange(all02);

                        var all03 = context.CustomRoleSubSectionActions.Where(x => x.CustomRoleId == CustomRoleDto.Id).ToList();
                        context.CustomRoleSubSectionActions.RemoveRange(all03);

                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        context.SaveChanges();
                        
                        // Each chosen main section grants every sub section under it and every
                        // action under those sub sections. If main section 2 holds sub sections 5
                        // and 6 and sub section 5 holds actions 11 and 12, MainSectionIds [2] adds
                        // one main link, links for 5 and 6, and links for 11, 12 and each action
                        // of 6.
                        if (CustomRoleDto.MainSectionIds != null)
                        {
                            if(CustomRoleDto.MainSectionIds.Any())
                            {   
                                foreach(var MainSectionId in CustomRoleDto.MainSectionIds)
                                {
                                    var mainsection = new CustomRoleMainSection
                                    {
                                        RoleMainSectionId = MainSectionId,
                                        CustomRoleId = Id
                                    };
                                    context.CustomRoleMainSections.Add(mainsection);

                                    // The catalog is read here per main section, so the number of
                                    // queries grows with the number of ids sent.
                                    List<long> subsectonIds = context.RoleSubSections.Where(x => x.RoleMainSectionId == MainSectionId).Select(x => x.Id).ToList();
                                    
                                    foreach(var SubSectionId in subsectonIds)
                                    {
                                        var subsecton = new CustomRoleSubSection
                                        {
                                            RoleSubSectionId = SubSectionId,
                                            CustomRoleId = Id
                                        };
                                        context.CustomRoleSubSections.Add(subsecton);

                                        List<long> ActionIds = context.RoleSubSectionActions.Where(x => x.RoleSubSectionId == SubSectionId).Select(x => x.Id).ToList();
                                        
                                        foreach(var ActionId in ActionIds)
                                        {
                                            var subsectionAction = new CustomRoleSubSectionAction
                                            {
                                                RoleSubSectionActionId = ActionId,
                                                CustomRoleId = Id
                                            };

                                            context.CustomRoleSubSectionActions.Add(subsectionAction);
                                        }
                                    }
                                }
                            }
                        }

                        // Each listed sub section is linked along with all of its actions,
                        // independently of MainSectionIds, so a sub section covered by both lists
                        // gets two link rows; CustomRoleView collapses these with Distinct.
                        if (CustomRoleDto.SubSectionIds != null)
                        {
                            if(CustomRoleDto.SubSectionIds.Any())
                            {
                                foreach(var SubSectionId in CustomRoleDto.SubSectionIds)
                                {
                                    var subsecton = new CustomRoleSubSection
                                    {
                                        RoleSubSectionId = SubSectionId,
                                        CustomRoleId = Id
                                    };
                                    context.CustomRoleSubSections.Add(subsecton);

                                    List<long> ActionIds = context.RoleSubSectionActions.Where(x => x.RoleSubSectionId == SubSectionId).Select(x => x.Id).ToList();
                                    
                                    foreach(var ActionId in ActionIds)
                                    {
                                        var subsectionAction = new CustomRoleSubSectionAction
                                        {
                                            RoleSubSectionActionId = ActionId,
                                            CustomRoleId = Id
                                        };

                                        context.CustomRoleSubSectionActions.Add(subsectionAction);
                                    }
                                }
                            }
                        }

                        // AcionIds are ids of sub-section-action link rows, as returned in the
                        // Actions nodes of CustomRoleData, and each one is linked without
                        // expanding anything.
                        if (CustomRoleDto.AcionIds != null)
                        {
                            if(CustomRoleDto.AcionIds.Any())
                            {
                                foreach(var ActionId in CustomRoleDto.AcionIds)
                                {
                                    var subsectionAction = new CustomRoleSubSectionAction
                                    {
                                        RoleSubSectionActionId = ActionId,
                                        CustomRoleId = Id
                                    };

                                    context.CustomRoleSubSectionActions.Add(subsectionAction);
                                }
                            }
                        }
                        // All link rows added above are written by this one save, and Commit then
                        // makes the role change and the rebuilt links permanent together.
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        context.SaveChanges();
                        transaction.Commit();
                    }

                    // Data carries the new or updated role's Id and Responsemessage says "Created"
                    // or "Updated".
                    var res02 = new { Response = "1", Responsemessage = action, Data = Id };
                    string ret02 = JsonConvert.SerializeObject(res02);
                    return Ok(ret02);
                }
                catch
                {
                    // An exception inside the transaction leaves it uncommitted, so no part of the
                    // change remains.
                    var nosession = new { Response = "0", Responsemessage = "Something Went Wrong" };
                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                    return BadRequest(nosessionreturnJson);
                }

            }
            // Only the first validation failure is returned; with the current validator that is
            // "Name Is Required".
            var firstError = result.Errors.FirstOrDefault();
            var data = new { Response = "0", Responsemessage = firstError.ErrorMessage };
            string json = JsonConvert.SerializeObject(data);
            return BadRequest(json);
        }
        #endregion


        #region CustomRoleDelete
        /// <summary>
        /// Deletes a role and all of its permission links; it is mapped to HTTP GET with the id in
        /// the path and needs action id 89 for non-SuperAdmin callers.
        /// </summary>
        [HttpGet("CustomRoleDelete/{Id}")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> CustomRoleDelete(long Id)
        {
            try
            {

                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Get User Role
                string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (Role == null)
                {
                    var nosession = new { Response = "0", Responsemessage = "Not Authorized" };
                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                    return BadRequest(nosessionreturnJson);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    if (Role == "SuperAdmin" || actionIds.Contains(89))
                    {
                        // Zero or negative ids are rejected before any query, with the same
                        // message as a missing role.
                        if (Id <= 0)
                        {
                            var Data = new { Response = "0", Responsemessage = "Invalid Credential" };
                            var DataJson = JsonConvert.SerializeObject(Data);
                            return BadRequest(DataJson);
                        }
                            

                        var IsThere = context.CustomRoles.Where(x => x.Id == Id).FirstOrDefault();
                        if (IsThere != null)
                        {
                            // Link rows at all three levels are marked for removal along with the
                            // role so no links remain pointing at a deleted role.
                            var all01 = context.CustomRoleSubSectionActions.Where(x => x.CustomRoleId == Id).ToList();
                            context.CustomRoleSubSectionActions.RemoveRange(all01);

                            var all02 = context.CustomRoleSubSections.Where(x => x.CustomRoleId == Id).ToList();
                            context.CustomRoleSubSections.RemoveRange(all02);

                            var all03 = context.CustomRoleMainSections.Where(x => x.CustomRoleId == Id).ToList();
                            context.CustomRoleMainSections.RemoveRange(all03);


                            // The role and its links are removed in a single SaveChanges, so they
                            // are deleted together or not at all.
                            context.CustomRoles.Remove(IsThere);

                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges(); // Save the changes to the database


                            var session = new { Response = "1", Responsemessage = "Custom Role Deleted" };
                            var returnJson = JsonConvert.SerializeObject(session);
                            return Ok(returnJson);

                        }

                        // Reached only when no role has this Id.
                        var resWrongCredential = new { Response = "0", Responsemessage = "Invalid Credential" };
                        string wrongCrendentialJson = JsonConvert.SerializeObject(resWrongCredential);
                        return BadRequest(wrongCrendentialJson);
                    }
                    else
                    {
                        var PermissionDenied = new { Response = "0", Responsemessage = "You Don't Have Permission" };
                        var URJson = JsonConvert.SerializeObject(PermissionDenied);
                        return BadRequest(URJson);
                    }

                }
                else
                {
                    var AccessDenied = new { Response = "0", Responsemessage = "You Don't Have The Right To Access" };
                    var ARJson = JsonConvert.SerializeObject(AccessDenied);
                    return BadRequest(ARJson);
                }

            }
            catch (Exception)
            {
                var resWrongCredential = new { Response = "0", Responsemessage = "Something Went Wrong" };
                string wrongCrendentialJson = JsonConvert.SerializeObject(resWrongCredential);
                return BadRequest(wrongCrendentialJson);
            }
        }
        #endregion
        

        #region CustomRoleView/{Id}
        /// <summary>
        /// Returns one role's name and the distinct ids it is linked to at each level, in the same
        /// shape CustomRoleCreateUpdate takes, so a client can load it for editing. This action is
        /// synchronous and needs action id 90 for non-SuperAdmin callers.
        /// </summary>
        [HttpGet("CustomRoleView/{Id}")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "ApiUser")]
        public IActionResult CustomRoleView(long Id)
        {
            try
            {
                string token = string.Empty;
                string authorizationHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                {
                    token = authorizationHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // Get User Role
                string? Role = UserCustomRoleIdsGetService.GetRole(userId);
                List<long> actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                if (Role == null)
                {
                    var nosession = new { Response = "0", Responsemessage = "Not Authorized" };
                    var nosessionreturnJson = JsonConvert.SerializeObject(nosession);
                    return BadRequest(nosessionreturnJson);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    if (Role == "SuperAdmin" || actionIds.Contains(90))
                    {
                        // Zero or negative ids are rejected before the database is queried.
                        if (Id <= 0)
                        {
                            var Data = new { Response = "0", Responsemessage = "Invalid Credential" };
                            string DataJson = JsonConvert.SerializeObject(Data);
                            return BadRequest(DataJson);
                        }

                        // The three link collections are loaded with the role so the projections
                        // below run in memory on the loaded rows.
                        var IsThere =
                            context.CustomRoles
                            .Include(x => x.CustomRoleMainSections)
                            .Include(x => x.CustomRoleSubSections)
                            .Include(x => x.CustomRoleSubSectionActions)
                            .Where(x => x.Id == Id).FirstOrDefault();

                        if (IsThere != null)
                        {
                            // Distinct collapses repeated link rows; if sub section 5 was linked
                            // both through its main section and directly, SubSectionIds lists 5
                            // once. ActionIds holds sub-section-action link ids, matching the
                            // DTO's AcionIds.
                            var result = new
                            {
                                Id = IsThere.Id,
                                Name = IsThere.Name,
                                MainSectionIds = IsThere.CustomRoleMainSections.Select(x => x.RoleMainSectionId).Distinct(),
                                SubSectionIds = IsThere.CustomRoleSubSections.Select(x => x.RoleSubSectionId).Distinct(),
                                ActionIds = IsThere.CustomRoleSubSectionActions.Select(x => x.RoleSubSectionActionId).Distinct()
                            };

                            var res = new { Response = "1", Responsemessage = result };
                            string returnJson = JsonConvert.SerializeObject(res);
                            return Ok(returnJson);

                        }

                        // A positive Id with no matching role gets "Invalid Credential" with
                        // status 400.
                        var resWrongCredential = new { Response = "0", Responsemessage = "Invalid Credential" };
                        string wrongCrendentialJson = JsonConvert.SerializeObject(resWrongCredential);
                        return BadRequest(wrongCrendentialJson);
                    }
                    else
                    {
                        var PermissionDenied = new { Response = "0", Responsemessage = "You Don't Have Permission" };
                        var URJson = JsonConvert.SerializeObject(PermissionDenied);
                        return BadRequest(URJson);
                    }

                }
                else
                {
                    var AccessDenied = new { Response = "0", Responsemessage = "You Don't Have The Right To Access" };
                    var ARJson = JsonConvert.SerializeObject(AccessDenied);
                    return BadRequest(ARJson);
                }


            }
            catch (Exception)
            {
                var resWrongCredential = new { Response = "0", Responsemessage = "Something Went Wrong" };
                string wrongCrendentialJson = JsonConvert.SerializeObject(resWrongCredential);
                return BadRequest(wrongCrendentialJson);
            }
        }
        #endregion


        #region Models
        /// <summary>
        /// Request body for CustomRoleCreateUpdate: a null Id means create, and each id list may be
        /// null or empty, in which case that level adds no links.
        /// </summary>
        public class CustomRoleDto
        {
            public long? Id { get; set; }
            public string? Name { get; set; }
            public List<long>? MainSectionIds { get; set; }
            public List<long>? SubSectionIds { get; set; }
            /// <summary>
            /// Holds ids of sub-section-action link rows, as shown in the Actions nodes of
            /// CustomRoleData; the property name is used as is by JSON binding.
            /// </summary>
            public List<long>? AcionIds { get; set; }


            /// <summary>
            /// Nested in the DTO and created directly by CustomRoleCreateUpdate rather than
            /// resolved from the container.
            /// </summary>
            public class CustomRoleDtoValidator : AbstractValidator<CustomRoleDto>
            {
                public CustomRoleDtoValidator()
                {
                    // NotEmpty rejects null, empty and whitespace-only names; the id lists are not
                    // validated.
                    RuleFor(x => x.Name).NotEmpty().WithMessage("Name Is Required");
                }

            }
        }


        /// <summary>
        /// Top level of the tree returned by CustomRoleData, holding its sub sections.
        /// </summary>
        public class MainSections
        {
            public long? Id { get; set; }
            public string? Name { get; set; }
            public List<SubSections>? SubSections { get; set; }
        }

        /// <summary>
        /// Middle level of the CustomRoleData tree, holding the actions of one sub section.
        /// </summary>
        public class SubSections
        {
            public long? Id { get; set; }
            public string? Name { get; set; }
            public List<Actions>? Actions { get; set; }
        }

        /// <summary>
        /// Leaf of the CustomRoleData tree; Id is a sub-section-action link id and Name is the
        /// action's name.
        /// </summary>
        public class Actions
        {
            public long? Id { get; set; }
            public string? Name { get; set; }
        }
        #endregion

    }
}
