/*
 * Serves the HTTP API for managing application users. It lists custom roles and users with paging,
 * creates and updates Identity users, replaces each user's process-dashboard, real-dashboard and
 * custom-role assignments, and returns those assignments per tab. Login issues a JWT, and the
 * other protected actions read the caller's id from that token's "sub" claim. They then ask
 * UserCustomRoleIdsGetService for the caller's role name and action ids, admit only three role
 * names, and let SuperAdmin skip the per-action id check. The four hardware keys are hashed with
 * SHA-256 the same way when a user is created or updated, at Login, and in HardwareAuthentication,
 * so the stored and recomputed hashes can be compared. Every reply is a pre-serialized JSON string
 * whose "value" is "1" on success and "0" otherwise.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Dashboard.ProcessDashboard;
using PharmaCommon.Models.User;
using PharmaCommon.Services;
using PhramaCommon.Models.Role;

namespace PharmaApi.Controllers.Setting
{
    /// <summary>
    /// The "[controller]" token resolves to the class name without its suffix, so every action is
    /// reached under api/ApplicationUser/&lt;route&gt;, for example api/ApplicationUser/Login. With
    /// [ApiController], a body that fails model binding is answered with an automatic 400 before
    /// the action runs. In that case none of the custom JSON replies below are produced.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ApplicationUserController : ControllerBase
    {
        /// <summary>
        /// The Identity user manager. It creates users with a hashed password, reads and replaces
        /// their Identity roles on update, and finds the user by email at Login.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;

        /// <summary>
        /// Used only to confirm that the requested role name exists before a user is created or
        /// updated.
        /// </summary>
        private readonly RoleManager<IdentityRole> _roleManager;

        /// <summary>
        /// Checks the password at Login through PasswordSignInAsync. No other action uses it.
        /// </summary>
        private readonly SignInManager<ApplicationUser> _signInManager;

        /// <summary>
        /// Read only to hand the "Jwt" configuration section to JwtTokenGenerator when a token is
        /// issued.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// The database context is used directly for the paged listings, the tab reads, the update
        /// lookup of a user and the transactional replace of assignment rows. The per-request role
        /// and action-id lookups go through UserCustomRoleIdsGetService instead.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Given the context after change detection and before saving, so it can see the pending
        /// deletes and inserts of each assignment replace.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Maps a caller's user id to a role name and a collection of action ids. Every protected
        /// action consults it, except GetCustomRoles and HardwareAuthentication.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// All seven dependencies are resolved by dependency injection per controller instance.
        /// Both service classes therefore have to be registered in the container, or the controller
        /// cannot be constructed.
        /// </summary>
        public ApplicationUserController(UserManager<ApplicationUser> userManager, RoleManager<IdentityRole> roleManager,SignInManager<ApplicationUser> signInManager, IConfiguration configuration, ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            _userManager = userManager;
            _roleManager = roleManager;
            _signInManager = signInManager;
            _configuration = configuration;
            this.context = context;
            // The "this." qualifier is required here because the parameter has the same name as
            // the field. Without it the parameter would be assigned to itself and the field would
            // stay null. The first GetRole call would then throw, and the catch would turn that
            // into "Something Went Wrong".
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Get all Custom Role Created with search by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [HttpGet("GetCustomRoles")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetCustomRoles([FromQuery] string name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Unlike the other protected actions, no role or action-id lookup happens here, so
            // access rests on the ApiUser policy alone. Any exception from the query ends in the
            // generic BadRequest below.
            try
            {
                // The query stays an IQueryable, so the name filter, the count and the paging are
                // composed and sent to the database. Nothing is loaded until Count and ToList run.
                IQueryable<PhramaCommon.Models.Role.CustomRole> query = context.CustomRoles
                .AsQueryable();

                // If the "name" parameter is provided, filter by it
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(p => p.Name.Contains(name));
                }
                // Counted after the name filter but before paging, so totalCount is the size of
                // the whole filtered set. For example, with 37 matching roles, skip=30 and take=10
                // return 7 rows while totalCount stays 37.
                int totalCount = query.Count();
                // Missing query values fall back to skip 0 and take 10. A request with neither
                // value therefore gets the first 10 matching rows.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                // Select only the "Id" and "Name" columns
                var selectedProcessDashboards = query.Select(x => new
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();

                // An empty page is still answered with status 200 but with value "0", so clients
                // must read "value" rather than the status code. Skipping past the end, such as
                // skip=40 with 37 matches, also produces "No Data Found", even though matching
                // rows exist.
                if (selectedProcessDashboards.Any())
                {
                    // The success shape is value "1", the filtered totalCount and a data array of
                    // Id and Name objects. It is serialized to a string before being passed to Ok,
                    // so the body is that string.
                    var tab1s = new { value = "1", totalCount, data = selectedProcessDashboards };
                    var json = JsonConvert.SerializeObject(tab1s);
                    return Ok(json);
                }
                else
                {
                    var error = new { value = "0", Msg = "No Data Found" };
                    var ddddd = JsonConvert.SerializeObject(error);
                    return Ok(ddddd);
                }
            }
            catch (Exception)
            {
                // The exception itself is discarded. Every failure inside the try, including
                // database errors, yields the same message.
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// Get all application user with search by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [HttpGet("GetApplicationUsers")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetApplicationUsers([FromQuery] string name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {
                //AuthorizedCheck
                var token = string.Empty;
                // StringValues.ToString joins multiple header values with commas. A request
                // carrying two Authorization headers would therefore not match the single "Bearer
                // " prefix check as a whole token.
                var tokenValues = Request.Headers["Authorization"];
                var tokenString = tokenValues.ToString();
                // The prefix match is case-sensitive. A header of "bearer abc" leaves token empty,
                // and ReadJwtToken then throws on the empty string, which the catch reports as
                // "Something Went Wrong".
                if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                {
                    // Extract the Bearer token (removing the "Bearer " prefix)
                    token = tokenString.Substring("Bearer ".Length).Trim();
                }
                // ReadJwtToken parses the compact header.payload.signature form into a
                // JwtSecurityToken so that its claims can be read. A malformed string throws and
                // lands in the catch.
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // The "sub" claim is written by JwtTokenGenerator as the user's Id, so this is the
                // caller's own user id. When the claim is absent, UserId is null and is passed on
                // to the service as is.
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role name and the action ids are both fetched up front for the caller,
                // before either is checked.
                var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                // A null role from the service ends the request as "Not Authorized" before the
                // role-name gate runs.
                if (Role == null)
                {
                    var erroe = new { value = "0", Msg = "Not Authorized" };
                    var jj = JsonConvert.SerializeObject(erroe);
                    return BadRequest(jj);
                }
                // The gate compares exact, case-sensitive strings. Any role other than these three
                // names, for example "superadmin", gets "You Don't Have The Right To Access".
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin passes without any action id. The other two admitted roles need
                    // 91 in their action ids. For example, "Monitoring System" with ids {91, 95}
                    // lists users, while the same role with {95} gets "You Don't Have Permission".
                    if (Role == "SuperAdmin" || ActionIds.Contains(91))
                    {
                        // Uses the same filter, count and page pipeline as GetCustomRoles, but
                        // over application users. The name filter applies to the Name column only,
                        // not to Email.
                        IQueryable<ApplicationUser> query = context.ApplicationUsers
                        .AsQueryable();

                        // If the "name" parameter is provided, filter by it
                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Name.Contains(name));
                        }
                        // totalCount again covers the filtered set before paging. For example, 12
                        // users named like "an" with take=5 return 5 rows and a totalCount of 12.
                        int totalCount = query.Count();
                        query = query.Skip(skip ?? 0).Take(take ?? 10);

                        // Select only the "Id", "Name" and "Email" columns
                        var selectedProcessDashboards = query.Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            Email = x.Email,
                        }).ToList();

                        // An empty page gives value "0" with status 200, exactly as in
                        // GetCustomRoles.
                        if (selectedProcessDashboards.Any())
                        {
                            var tab1s = new { value = "1", totalCount, data = selectedProcessDashboards };
                            var json = JsonConvert.SerializeObject(tab1s);
                            return Ok(json);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "No Data Found" };
                            var ddddd = JsonConvert.SerializeObject(error);
                            return Ok(ddddd);
                        }
                    }
                    else
                    {
                        // Reached when the caller holds one of the two non-SuperAdmin roles but
                        // lacks 91.
                        var error = new { value = "0", Msg = "You Don't Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                else
                {
                    var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                    var jj = JsonConvert.SerializeObject(error);
                    return BadRequest(jj);
                }
            }
            catch (Exception)
            {
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// GREATE AND UPDATE Application User
        /// </summary>
        /// <param name="ApplicationUserDto"></param>
        /// <returns></returns>
        [HttpPost("ApplicationUserCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ApplicationUserCreateUpdate([FromBody] ApplicationUserDto ApplicationUserDto)
        {
            // The validator is given the context, so its rules can consult the database.
            // Validation runs before the try, and a failure skips all hashing, role and permission
            // checks.
            var ApplicationUserDtoValidator = new ApplicationUserDto.ApplicationUserDtoValidator(context);
            var result = ApplicationUserDtoValidator.Validate(ApplicationUserDto);
            if (result.IsValid)
            {
                try
                {
                    //motherboard + bios + processor + harddrive
                    var rawData = ApplicationUserDto.MotherboardKey + ApplicationUserDto.BiosKey + ApplicationUserDto.ProcessorKey + ApplicationUserDto.HardDriveKey;
                    // The four keys are joined with no separator before hashing, so only the
                    // combined string matters. "AB"+"C" and "A"+"BC" hash the same, and a null key
                    // contributes an empty string under C# concatenation.
                    var HardwareSetting = string.Empty;

                    // SHA-256 always yields 32 bytes, which become 64 hex characters. Login and
                    // HardwareAuthentication repeat this exact routine. Any change to the
                    // encoding, the key order or the formatting must be made in all three places,
                    // or the stored values will stop matching.
                    using (SHA256 sha256Hash = SHA256.Create())
                    {
                        // ComputeHash - returns byte array  
                        byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                        // Convert byte array to a string   
                        StringBuilder builder = new StringBuilder();
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            // "x2" writes each byte as two lowercase hex digits, for example 10
                            // becomes "0a" and 171 becomes "ab". The padding keeps every hash at
                            // exactly 64 characters, which the string comparisons at Login and
                            // HardwareAuthentication depend on.
                            builder.Append(bytes[i].ToString("x2"));
                        }
                        // This hash is written to the user on both create and update, so each save
                        // binds the user to the machine whose keys were sent.
                        HardwareSetting = builder.ToString();
                    }

                    //CheckRole Exist
                    var RoleExists = await _roleManager.RoleExistsAsync(ApplicationUserDto.RoleName);
                    // The role must exist as an Identity role. This check runs before the caller's
                    // permissions are read, so an unknown role name is answered with "Role Not
                    // Exists" whatever the caller's rights.
                    if (!RoleExists)
                    {
                        var error = new { value = "0", Msg = "Role Not Exists" };
                        var ddddd = JsonConvert.SerializeObject(error);
                        return BadRequest(ddddd);
                    }

                    // A null Id selects creation. Any non-null Id selects the update branch, which
                    // looks the user up by that Id.
                    if (ApplicationUserDto.Id is null)
                    {
                        //AuthorizedCheck
                        var token = string.Empty;
                        var tokenValues = Request.Headers["Authorization"];
                        var tokenString = tokenValues.ToString();
                        if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                        {
                            // Extract the Bearer token (removing the "Bearer " prefix)
                            token = tokenString.Substring("Bearer ".Length).Trim();
                        }
                        var tokenHandler = new JwtSecurityTokenHandler();
                        var jwtToken = tokenHandler.ReadJwtToken(token);
                        var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                        var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                        if (Role == null)
                        {
                            var erroe = new { value = "0", Msg = "Not Authorized" };
                            var jj = JsonConvert.SerializeObject(erroe);
                            return BadRequest(jj);
                        }
                        if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                        {
                            // SuperAdmin may create a user with any existing role. A caller with
                            // one of the other two roles needs 92 and may not create a
                            // "SuperAdmin" user. For example, "Monitoring System" with 92
                            // requesting RoleName "SuperAdmin" gets "You Don't Have Permission".
                            if (Role == "SuperAdmin" || (ActionIds.Contains(92) && ApplicationUserDto.RoleName != "SuperAdmin"))
                            {
                                //CreatesUsers
                                var user = new ApplicationUser
                                {
                                    Name = ApplicationUserDto.Name,
                                    RoleName = ApplicationUserDto.RoleName,
                                    UserName = ApplicationUserDto.Email,
                                    Email = ApplicationUserDto.Email,
                                    Password = string.Empty,
                                    Country = ApplicationUserDto.Country,
                                    Address = ApplicationUserDto.Address,
                                    State = ApplicationUserDto.State,
                                    PhoneNumberCode = ApplicationUserDto.PhoneNumberCode,
                                    PhoneNumber = ApplicationUserDto.PhoneNumber?.ToString(),
                                    MobileNumberCode = ApplicationUserDto.MobileNumberCode,
                                    MobileNumber = ApplicationUserDto.MobileNumber,
                                    HardwareSetting = HardwareSetting
                                };


                                //Create With Password
                                var createResult = await _userManager.CreateAsync(user, ApplicationUserDto.Password);
                                // CreateAsync hashes the password into the user record, and the
                                // Password column itself is written empty. UserName is set to the
                                // email, which lets Login sign in with user.UserName after finding
                                // the user by email. A failed create, for example because the
                                // password breaks the Identity rules or the name is taken, returns
                                // only the generic message, and Identity's error list is dropped.
                                if (!createResult.Succeeded)
                                {
                                    var erroe = new { value = "0", Msg = "Something Went Wrong" };
                                    var jj = JsonConvert.SerializeObject(erroe);
                                    return BadRequest(jj);
                                }

                                // Add user to the selected role
                                var roleResult = await _userManager.AddToRoleAsync(user, ApplicationUserDto.RoleName);

                                // The user already exists by this point. If the role add fails,
                                // the reply lists Identity's error descriptions while the new user
                                // remains stored without that role.
                                if (roleResult.Succeeded)
                                {
                                    // The reply carries the Id that Identity assigned to the new
                                    // user, so the client can call the tab endpoints for it next.
                                    var dddd = new { value = "1", Msg = "Application User Created", Id = user.Id };
                                    var ddddd = JsonConvert.SerializeObject(dddd);
                                    return Ok(ddddd);
                                }
                                else
                                {
                                    var errors = new { value = "0", Errors = roleResult.Errors.Select(e => e.Description).ToList() };
                                    var jj = JsonConvert.SerializeObject(errors);
                                    return BadRequest(jj);
                                }
                            }
                            else
                            {
                                var error = new { value = "0", Msg = "You Don't Have Permission" };
                                var jj = JsonConvert.SerializeObject(error);
                                return BadRequest(jj);
                            }
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        //AuthorizedCheck
                        var token = string.Empty;
                        var tokenValues = Request.Headers["Authorization"];
                        var tokenString = tokenValues.ToString();
                        if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                        {
                            // Extract the Bearer token (removing the "Bearer " prefix)
                            token = tokenString.Substring("Bearer ".Length).Trim();
                        }
                        var tokenHandler = new JwtSecurityTokenHandler();
                        var jwtToken = tokenHandler.ReadJwtToken(token);
                        var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                        var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                        // The update branch repeats the same caller lookup as creation, and the
                        // permission check that follows uses a different action id.
                        if (Role == null)
                        {
                            var erroe = new { value = "0", Msg = "Not Authorized" };
                            var jj = JsonConvert.SerializeObject(erroe);
                            return BadRequest(jj);
                        }
                        if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                        {
                            // This mirrors the create rule with 93: SuperAdmin may update a user
                            // to any role, and the other two roles need 93 and may not set
                            // RoleName to "SuperAdmin".
                            if (Role == "SuperAdmin" || (ActionIds.Contains(93) && ApplicationUserDto.RoleName != "SuperAdmin"))
                            {
                                //Update
                                var user = context.ApplicationUsers.Where(x => x.Id == ApplicationUserDto.Id).FirstOrDefault();
                                // When no user has the given Id, the whole update block is
                                // skipped.
                                if (user != null)
                                {
                                    // Update the user's password hash
                                    var passwordHasher = new PasswordHasher<ApplicationUser>();
                                    // The password is always replaced on update, so the request
                                    // must carry one. PasswordHasher salts each hash, so even an
                                    // unchanged password produces a different stored hash on every
                                    // update.
                                    var hashedPassword = passwordHasher.HashPassword(user, ApplicationUserDto.Password);
                                    user.PasswordHash = hashedPassword;

                                    // The Password column is blanked on every update, matching
                                    // what creation writes.
                                    user.Password = string.Empty;
                                    user.Name = ApplicationUserDto.Name;
                                    user.RoleName = ApplicationUserDto.RoleName;
                                    user.Country = ApplicationUserDto.Country;
                                    user.Address = ApplicationUserDto.Address;
                                    user.State = ApplicationUserDto.State;
                                    user.PhoneNumberCode = ApplicationUserDto.PhoneNumberCode;
                                    user.PhoneNumber = ApplicationUserDto.PhoneNumber?.ToString();
                                    user.MobileNumberCode = ApplicationUserDto.MobileNumberCode;
                                    user.MobileNumber = ApplicationUserDto.MobileNumber;
                                    // The hardware hash is recomputed from this request's keys. An
                                    // update sent with another machine's keys rebinds the user to
                                    // that machine, and later non-SuperAdmin logins must come from
                                    // it.
                                    user.HardwareSetting = HardwareSetting;

                                    //role
                                    var existingRoles = await _userManager.GetRolesAsync(user);
                                    // All current Identity roles are removed before the new one is
                                    // added, so the user ends with exactly the requested role. For
                                    // example, a user in "SuperAdmin" updated to "Monitoring
                                    // System" ends up in "Monitoring System" only.
                                    var removeResult = await _userManager.RemoveFromRolesAsync(user, existingRoles);

                                    // A failed removal returns before the add is attempted.
                                    if (!removeResult.Succeeded)
                                    {
                                        var erroe = new { value = "0", Msg = "Failed to remove user from existing roles" };
                                        var jj = JsonConvert.SerializeObject(erroe);
                                        return BadRequest(jj);
                                    }

                                    // Assign the new role
                                    var addToRoleResult = await _userManager.AddToRoleAsync(user, ApplicationUserDto.RoleName);
                                    // If the add fails after the removal succeeded, the user is
                                    // left without any Identity role when this reply is returned.
                                    if (!addToRoleResult.Succeeded)
                                    {
                                        var erroe = new { value = "0", Msg = "Failed to assign new role to the user" };
                                        var jj = JsonConvert.SerializeObject(erroe);
                                        return BadRequest(jj);
                                    }
                                }
                                // The reply echoes the Id of the updated user.
                                var dddd = new { value = "1", Msg = "Application User Updated", Id = user.Id };
                                var ddddd = JsonConvert.SerializeObject(dddd);
                                return Ok(ddddd);
                            }
                            else
                            {
                                var error = new { value = "0", Msg = "You Don't Have Permission" };
                                var jj = JsonConvert.SerializeObject(error);
                                return BadRequest(jj);
                            }
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }



                    }
                }
                catch
                {
                    // The bare catch covers the hashing, the role checks, the Identity calls and
                    // the token parsing alike, and answers all of them with one message.
                    var error = new { value = "0", Msg = "Something Went Wrong" };
                    var ex = JsonConvert.SerializeObject(error);
                    return BadRequest(ex);
                }
            }
            else
            {
                // FluentValidation reports IsValid as false only when Errors holds at least one
                // entry, so this FirstOrDefault is not null here. Only the first message is
                // returned, even when several rules failed.
                var errorMessage = result.Errors.FirstOrDefault();
                var error = new { value = "0", Msg = errorMessage.ErrorMessage };
                var exx = JsonConvert.SerializeObject(error);
                return BadRequest(exx);
            }
        }


        /// <summary>
        /// CREATE AND UPDATE PROCESS DASHBOARD FOR APPLICATION USER
        /// </summary>
        /// <param name="ApplicationUserProcessDashboardDto"></param>
        /// <returns></returns>
        [HttpPost("ApplicationUserProcessDahboardCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ApplicationUserProcessDahboardCreateUpdate([FromBody] ApplicationUserProcessDashboardDto ApplicationUserProcessDashboardDto)
        {
            // This validator takes no context, so its rules work on the DTO alone.
            var ApplicationUserProcessDashboardDtoValidator = new ApplicationUserProcessDashboardDto.ApplicationUserProcessDashboardDtoValidator();
            var result = ApplicationUserProcessDashboardDtoValidator.Validate(ApplicationUserProcessDashboardDto);
            if (result.IsValid)
            {
                try
                {
                    //AuthorizedCheck
                    var token = string.Empty;
                    var tokenValues = Request.Headers["Authorization"];
                    var tokenString = tokenValues.ToString();
                    if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                    {
                        // Extract the Bearer token (removing the "Bearer " prefix)
                        token = tokenString.Substring("Bearer ".Length).Trim();
                    }
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var jwtToken = tokenHandler.ReadJwtToken(token);
                    // The id taken from "sub" is the caller's. The user whose dashboards are
                    // replaced comes from ApplicationUserId in the body.
                    var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                    var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                    if (Role == null)
                    {
                        var erroe = new { value = "0", Msg = "Not Authorized" };
                        var jj = JsonConvert.SerializeObject(erroe);
                        return BadRequest(jj);
                    }
                    if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                    {
                        // Action id 96 also guards the real-dashboard and custom-role writes and
                        // the tab 2 to 4 reads.
                        if (Role == "SuperAdmin" || ActionIds.Contains(96))
                        {
                            // The delete and the inserts are saved in one transaction. If anything
                            // throws before Commit, disposing the uncommitted transaction rolls it
                            // back, and the catch replies with the generic message, so the user
                            // keeps the previous assignments.
                            using (IDbContextTransaction transaction = context.Database.BeginTransaction())
                            {

                                // The rows are loaded so that RemoveRange can mark them Deleted.
                                // Nothing leaves the database until SaveChangesAsync runs.
                                var ProcessDashboardDelete = context.ApplicationUserProcessDashboards.Where(x => x.ApplicationUserId == ApplicationUserProcessDashboardDto.ApplicationUserId).ToList();
                                context.ApplicationUserProcessDashboards.RemoveRange(ProcessDashboardDelete);

                                // The request list replaces the whole set. For example, existing
                                // dashboards {1, 2} and a request for {2, 5} delete both old rows
                                // and insert 2 and 5, leaving {2, 5}, and an empty list clears all
                                // of them. Each entry adds one row, including repeated ids.
                                foreach (var item in ApplicationUserProcessDashboardDto.ApplicationUserTab2ProcessDashboardDtos)
                                {
                                    var InsertApplicationUserProcessDashboards = new ApplicationUserProcessDashboard
                                    {
                                        ApplicationUserId = ApplicationUserProcessDashboardDto.ApplicationUserId,
                                        ProcessDashboardId = item.ProcessDashboardId,
                                    };
                                    context.ApplicationUserProcessDashboards.Add(InsertApplicationUserProcessDashboards);
                                }

                                // Change detection is forced so that every tracked entry shows its
                                // final Added or Deleted state. The logger then runs before
                                // SaveChangesAsync, while those states are still in the change
                                // tracker.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);

                                // The order is save first, then commit. Committing before saving
                                // would commit an empty transaction and leave the pending changes
                                // to be saved outside it.
                                await context.SaveChangesAsync();
                                transaction.Commit();
                            }

                            // The success reply has value "1" and status 200.
                            var error = new { value = "1", Msg = "Application User Tab 2 Updated" };
                            var jj = JsonConvert.SerializeObject(error);
                            return Ok(jj);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "You Don't Have Permission" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }

                }
                catch
                {
                    var error = new { value = "0", Msg = "Something Went Wrong" };
                    var ex = JsonConvert.SerializeObject(error);
                    return BadRequest(ex);
                }
            }
            else
            {
                var errorMessage = result.Errors.FirstOrDefault();
                var error = new { value = "0", Msg = errorMessage.ErrorMessage };
                var exx = JsonConvert.SerializeObject(error);
                return BadRequest(exx);
            }
        }

        /// <summary>
        /// CREATE AND UPDATE REAL DASHBOARD FOR APPLICATION USER
        /// </summary>
        /// <param name="ApplicationUserRealDashboardDto"></param>
        /// <returns></returns>
        [HttpPost("ApplicationUserRealDahboardCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ApplicationUserRealDahboardCreateUpdate([FromBody] ApplicationUserRealDashboardDto ApplicationUserRealDashboardDto)
        {
            // This is the same validate, authorize and replace sequence as the process-dashboard
            // action, applied to the real-dashboard assignment table.
            var ApplicationUserRealDashboardDtoValidator = new ApplicationUserRealDashboardDto.ApplicationUserRealDashboardDtoValidator();
            var result = ApplicationUserRealDashboardDtoValidator.Validate(ApplicationUserRealDashboardDto);
            if (result.IsValid)
            {
                try
                {
                    //AuthorizedCheck
                    var token = string.Empty;
                    var tokenValues = Request.Headers["Authorization"];
                    var tokenString = tokenValues.ToString();
                    if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                    {
                        // Extract the Bearer token (removing the "Bearer " prefix)
                        token = tokenString.Substring("Bearer ".Length).Trim();
                    }
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var jwtToken = tokenHandler.ReadJwtToken(token);
                    var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                    var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                    if (Role == null)
                    {
                        var erroe = new { value = "0", Msg = "Not Authorized" };
                        var jj = JsonConvert.SerializeObject(erroe);
                        return BadRequest(jj);
                    }
                    if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                    {
                        // The same action id, 96, as the process-dashboard write guards this
                        // action.
                        if (Role == "SuperAdmin" || ActionIds.Contains(96))
                        {
                            using (IDbContextTransaction transaction = context.Database.BeginTransaction())
                            {

                                // All existing real-dashboard rows for the target user are loaded
                                // and marked for deletion inside the transaction.
                                var RealDashboardDelete = context.ApplicationUserRealDashboards.Where(x => x.ApplicationUserId == ApplicationUserRealDashboardDto.ApplicationUserId).ToList();
                                context.ApplicationUserRealDashboards.RemoveRange(RealDashboardDelete);

                                // Each listed RealDashboardId becomes one new row for the target
                                // user. Together with the delete above, the final set equals the
                                // request list.
                                foreach (var item in ApplicationUserRealDashboardDto.ApplicationUserTab3RealDashboardDtos)
                                {
                                    var InsertApplicationUserRealDashboards = new ApplicationUserRealDashboard
                                    {
                                        ApplicationUserId = ApplicationUserRealDashboardDto.ApplicationUserId,
                                        RealDashboardId = item.RealDashboardId,
                                    };
                                    context.ApplicationUserRealDashboards.Add(InsertApplicationUserRealDashboards);
                                }

                                // As with process dashboards, the logger sees the tracked deletes
                                // and inserts before they are saved.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);

                                // A failure in either the save or the commit leaves the
                                // transaction uncommitted, so its disposal rolls back both the
                                // delete and the inserts.
                                await context.SaveChangesAsync();
                                transaction.Commit();
                            }

                            var error = new { value = "1", Msg = "Application User Tab 2 Updated" };
                            var jj = JsonConvert.SerializeObject(error);
                            return Ok(jj);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "You Don't Have Permission" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                catch
                {
                    var error = new { value = "0", Msg = "Something Went Wrong" };
                    var ex = JsonConvert.SerializeObject(error);
                    return BadRequest(ex);
                }
            }
            else
            {
                var errorMessage = result.Errors.FirstOrDefault();
                var error = new { value = "0", Msg = errorMessage.ErrorMessage };
                var exx = JsonConvert.SerializeObject(error);
                return BadRequest(exx);
            }
        }

        /// <summary>
        /// CREATE AND UPDATE ROLES FOR APPLICATION USER
        /// </summary>
        /// <param name="ApplicationUserCustomRoleDto"></param>
        /// <returns></returns>
        [HttpPost("ApplicationUserCustomRolesCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ApplicationUserCustomRolesCreateUpdate([FromBody] ApplicationUserCustomRoleDto ApplicationUserCustomRoleDto)
        {
            // The custom-role assignment replace follows the same validate, authorize and
            // transaction sequence as the two dashboard writes.
            var ApplicationUserCustomRoleDtoValidator = new ApplicationUserCustomRoleDto.ApplicationUserCustomRoleDtoValidator();
            var result = ApplicationUserCustomRoleDtoValidator.Validate(ApplicationUserCustomRoleDto);
            if (result.IsValid)
            {
                try
                {
                    //AuthorizedCheck
                    var token = string.Empty;
                    var tokenValues = Request.Headers["Authorization"];
                    var tokenString = tokenValues.ToString();
                    if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                    {
                        // Extract the Bearer token (removing the "Bearer " prefix)
                        token = tokenString.Substring("Bearer ".Length).Trim();
                    }
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var jwtToken = tokenHandler.ReadJwtToken(token);
                    var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                    var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                    if (Role == null)
                    {
                        var erroe = new { value = "0", Msg = "Not Authorized" };
                        var jj = JsonConvert.SerializeObject(erroe);
                        return BadRequest(jj);
                    }
                    if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                    {
                        if (Role == "SuperAdmin" || ActionIds.Contains(96))
                        {
                            using (IDbContextTransaction transaction = context.Database.BeginTransaction())
                            {

                                // Every existing custom-role row of the target user is marked for
                                // deletion first, whatever the request contains.
                                var UserCustomRolesDelete = context.UserCustomRoles.Where(x => x.ApplicationUserId == ApplicationUserCustomRoleDto.ApplicationUserId).ToList();
                                context.UserCustomRoles.RemoveRange(UserCustomRolesDelete);

                                // A null or empty id list skips the inserts, so the request clears
                                // every custom role of the target user. For example, CustomRoleIds
                                // [] removes rows {3, 7} and adds none.
                                if (ApplicationUserCustomRoleDto.CustomRoleIds != null && ApplicationUserCustomRoleDto.CustomRoleIds.Any())
                                {
                                    // Each id becomes one UserCustomRole row, and repeated ids
                                    // give repeated rows.
                                    foreach (var item in ApplicationUserCustomRoleDto.CustomRoleIds)
                                    {
                                        var InsertApplicationUserCustomRoles = new UserCustomRole
                                        {
                                            ApplicationUserId = ApplicationUserCustomRoleDto.ApplicationUserId,
                                            CustomRoleId = item,
                                        };
                                        context.UserCustomRoles.Add(InsertApplicationUserCustomRoles);
                                    }
                                }
                                
                                // Change detection runs before the logger here too, so the logged
                                // changes match what SaveChangesAsync writes.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);

                                // Save and commit run in that order, inside the using block, so a
                                // failure in either rolls back both the removal and the inserts.
                                await context.SaveChangesAsync();
                                transaction.Commit();
                            }
                            // The success reply has value "1" and status 200.
                            var error = new { value = "1", Msg = "Application User Tab 4 Updated" };
                            var jj = JsonConvert.SerializeObject(error);
                            return Ok(jj);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "You Don't Have Permission" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                catch
                {
                    var error = new { value = "0", Msg = "Something Went Wrong" };
                    var ex = JsonConvert.SerializeObject(error);
                    return BadRequest(ex);
                }

            }
            else
            {
                var errorMessage = result.Errors.FirstOrDefault();
                var error = new { value = "0", Msg = errorMessage.ErrorMessage };
                var exx = JsonConvert.SerializeObject(error);
                return BadRequest(exx);
            }
        }

        /// <summary>
        /// TAB 1 - VIEW APPLICATION USER WITH VALID CREDENTIAL
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        [HttpGet("Tab1View/{UserId}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult Tab1View(String UserId)
        {
            try
            {
                //AuthorizedCheck
                var token = string.Empty;
                var tokenValues = Request.Headers["Authorization"];
                var tokenString = tokenValues.ToString();
                if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                {
                    // Extract the Bearer token (removing the "Bearer " prefix)
                    token = tokenString.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // UserId1 is the caller, taken from the token. UserId, from the route, is the user
                // being viewed. The permission checks use only UserId1.
                var UserId1 = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId1);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId1);
                if (Role == null)
                {
                    var erroe = new { value = "0", Msg = "Not Authorized" };
                    var jj = JsonConvert.SerializeObject(erroe);
                    return BadRequest(jj);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // Viewing tab 1 needs 95 for the two non-SuperAdmin roles, while tabs 2 to 4
                    // need 96.
                    if (Role == "SuperAdmin" || ActionIds.Contains(95))
                    {
                        // A null target id is answered with "Invalid Credential" before any query
                        // runs.
                        if (UserId == null)
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }

                        // This reads a single row by Id. Password is always sent as an empty
                        // string, and Name is exposed under the key UserName, the same shape Login
                        // returns.
                        var tab1 = context.ApplicationUsers.Where(x => x.Id == UserId)
                        .Select(x => new
                        {
                            x.Id,
                            UserName = x.Name,
                            x.RoleName,
                            x.Email,
                            Password = string.Empty,
                            x.Country,
                            x.State,
                            x.Address,
                            x.PhoneNumberCode,
                            x.PhoneNumber,
                            x.MobileNumberCode,
                            x.MobileNumber
                        })
                        .FirstOrDefault();

                        // An id with no matching user is also answered with "Invalid Credential",
                        // with status 400.
                        if (tab1 != null)
                        {
                            var UserTab1s = new { value = "1", data = tab1 };
                            var jj = JsonConvert.SerializeObject(UserTab1s);
                            return Ok(jj);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                else
                {
                    var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                    var jj = JsonConvert.SerializeObject(error);
                    return BadRequest(jj);
                }
            }
            catch (Exception)
            {
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// TAB 2 - VIEW APPLICATION USER WITH VALID CREDENTIAL
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        [HttpGet("Tab2View/{UserId}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult Tab2View(String UserId)
        {
            try
            {
                //AuthorizedCheck
                var token = string.Empty;
                var tokenValues = Request.Headers["Authorization"];
                var tokenString = tokenValues.ToString();
                if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                {
                    // Extract the Bearer token (removing the "Bearer " prefix)
                    token = tokenString.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // As in tab 1, UserId1 identifies the caller and UserId identifies the user being
                // viewed.
                var UserId1 = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId1);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId1);
                if (Role == null)
                {
                    var erroe = new { value = "0", Msg = "Not Authorized" };
                    var jj = JsonConvert.SerializeObject(erroe);
                    return BadRequest(jj);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // Reading tab 2 uses the same action id, 96, that guards the process-dashboard
                    // write.
                    if (Role == "SuperAdmin" || ActionIds.Contains(96))
                    {
                        if (UserId == null)
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }

                        // The assignment rows are followed through their ProcessDashboards
                        // navigation, and only the dashboard's Id and Name are projected, so the
                        // reply lists dashboards rather than assignment rows.
                        var tab1 = context.ApplicationUserProcessDashboards
                           .Include(x => x.ProcessDashboards)
                           .Where(x => x.ApplicationUserId == UserId)
                           .Select(x => new
                           {
                               Id = x.ProcessDashboards.Id,
                               Name = x.ProcessDashboards.Name
                           })
                           .ToList();


                        // ToList returns a list even when the user has no assignments, so an empty
                        // assignment set is answered with value "1" and an empty data array.
                        if (tab1 != null)
                        {
                            var UserTab1s = new { value = "1", data = tab1 };
                            var jj = JsonConvert.SerializeObject(UserTab1s);
                            return Ok(jj);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                else
                {
                    var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                    var jj = JsonConvert.SerializeObject(error);
                    return BadRequest(jj);
                }
            }
            catch (Exception)
            {
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// TAB 3 - VIEW APPLICATION USER WITH VALID CREDENTIAL
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        [HttpGet("Tab3View/{UserId}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult Tab3View(String UserId)
        {
            try
            {
                //AuthorizedCheck
                var token = string.Empty;
                var tokenValues = Request.Headers["Authorization"];
                var tokenString = tokenValues.ToString();
                if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                {
                    // Extract the Bearer token (removing the "Bearer " prefix)
                    token = tokenString.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // The caller comes from the token, and the viewed user comes from the route.
                var UserId1 = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId1);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId1);
                if (Role == null)
                {
                    var erroe = new { value = "0", Msg = "Not Authorized" };
                    var jj = JsonConvert.SerializeObject(erroe);
                    return BadRequest(jj);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // Reading tab 3 requires 96 for the two non-SuperAdmin roles.
                    if (Role == "SuperAdmin" || ActionIds.Contains(96))
                    {
                        if (UserId == null)
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }

                        // The real-dashboard assignments are followed to each RealDashboards
                        // entry, and only its Id and Name are returned.
                        var tab1 = context.ApplicationUserRealDashboards
                           .Include(x => x.RealDashboards)
                           .Where(x => x.ApplicationUserId == UserId)
                           .Select(x => new
                           {
                               Id = x.RealDashboards.Id,
                               Name = x.RealDashboards.Name
                           })
                           .ToList();


                        // An empty assignment set still gives value "1" with an empty data list,
                        // as in tab 2.
                        if (tab1 != null)
                        {
                            var UserTab1s = new { value = "1", data = tab1 };
                            var jj = JsonConvert.SerializeObject(UserTab1s);
                            return Ok(jj);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };
                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                else
                {
                    var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                    var jj = JsonConvert.SerializeObject(error);
                    return BadRequest(jj);
                }
            }
            catch (Exception)
            {
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// TAB 4 - VIEW APPLICATION USER WITH VALID CREDENTIAL
        /// </summary>
        /// <param name="UserId"></param>
        /// <returns></returns>
        [HttpGet("Tab4View/{UserId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<ActionResult> Tab4View(String UserId)
        {
            try
            {
                //AuthorizedCheck
                var token = string.Empty;
                var tokenValues = Request.Headers["Authorization"];
                var tokenString = tokenValues.ToString();
                if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                {
                    // Extract the Bearer token (removing the "Bearer " prefix)
                    token = tokenString.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // The caller's id is taken from "sub", while the route's UserId selects the user
                // whose custom roles are listed.
                var UserId1 = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId1);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId1);
                if (Role == null)
                {
                    var erroe = new { value = "0", Msg = "Not Authorized" };
                    var jj = JsonConvert.SerializeObject(erroe);
                    return BadRequest(jj);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // Reading tab 4 requires 96 for the two non-SuperAdmin roles.
                    if (Role == "SuperAdmin" || ActionIds.Contains(96))
                    {
                        if (UserId == null)
                        {
                            var error = new { value = "0", Msg = "Invalid Credential" };

                            var jj = JsonConvert.SerializeObject(error);
                            return BadRequest(jj);
                        }

                        // The custom-role assignments of the target user are mapped to each custom
                        // role's Id and Name. The ApplicationUsers navigation is included, but the
                        // projection reads nothing from it.
                        var tab1 = context.UserCustomRoles
                           .Include(x => x.CustomRoles)
                            .Include(x => x.ApplicationUsers)
                           .Where(x => x.ApplicationUserId == UserId)
                           .Select(x => new
                           {
                               Id = x.CustomRoles.Id,
                               Name = x.CustomRoles.Name
                           })
                           .ToList();

                        // The list is returned directly with value "1", so a user with no custom
                        // roles gets an empty data array.
                        var UserTab1s = new { value = "1", data = tab1 };
                        var json = JsonConvert.SerializeObject(UserTab1s);
                        return Ok(json);
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                else
                {
                    var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                    var jj = JsonConvert.SerializeObject(error);
                    return BadRequest(jj);
                }
            }
            catch (Exception)
            {
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }




        /// <summary>
        /// LOGIN WITH ACCESS TOKEN
        /// </summary>
        /// <param name="LoginDto"></param>
        /// <returns></returns>
        [HttpPost("Login")]
        public async Task<IActionResult> Login([FromBody] LoginDto LoginDto)
        {
            // Login carries no [Authorize] attribute, since it is the action that issues the
            // bearer token the other actions read.
            var LoginDtoValidator = new LoginDto.LoginDtoValidator();
            var result = LoginDtoValidator.Validate(LoginDto);
            if (result.IsValid)
            {
                try
                {

                    //motherboard + bios + processor + harddrive
                    var rawData = LoginDto.MotherboardKey + LoginDto.BiosKey + LoginDto.ProcessorKey + LoginDto.HardDriveKey;
                    // The hash is computed exactly as in ApplicationUserCreateUpdate, so a login
                    // from the machine whose keys were saved produces an identical 64-character
                    // string.
                    var HardwareSetting = string.Empty;

                    using (SHA256 sha256Hash = SHA256.Create())
                    {
                        // ComputeHash - returns byte array  
                        byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                        // Convert byte array to a string   
                        StringBuilder builder = new StringBuilder();
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            builder.Append(bytes[i].ToString("x2"));
                        }
                        HardwareSetting = builder.ToString();
                    }


                    //Check User Exist
                    var user = await _userManager.FindByEmailAsync(LoginDto.Email);
                    // A null result means no Identity user has this email. The lookup goes through
                    // UserManager, which compares the normalized email.
                    if (user is null)
                    {
                        var error = new { value = "0", Msg = "Email Not Exists" };
                        var ddddd = JsonConvert.SerializeObject(error);
                        return BadRequest(ddddd);
                    }

                    //CheckHardwate for NON SuperAdmin Only
                    if (user.RoleName != "SuperAdmin")
                    {
                        // The check is an exact string comparison with the hash stored at the last
                        // create or update. Users whose RoleName is "SuperAdmin" skip it. Because
                        // this runs before the password check, a non-SuperAdmin signing in from
                        // another machine gets "Hardware Not Matched" whether or not the password
                        // is right.
                        if (user.HardwareSetting != HardwareSetting)
                        {
                            var error = new { value = "0", Msg = "Hardware Not Matched" };
                            var ddddd = JsonConvert.SerializeObject(error);
                            return BadRequest(ddddd);
                        }
                    }

                    //Check Password Correct
                    var signInResult = await _signInManager.PasswordSignInAsync(user.UserName, LoginDto.Password, false, false);
                    // PasswordSignInAsync is called with isPersistent false and lockoutOnFailure
                    // false, using the stored UserName, which creation sets to the email. Every
                    // non-success outcome, including lockout or not-allowed, is reported as
                    // "Password is Incorrect".
                    if (signInResult.Succeeded)
                    {
                        // A new generator is built for each login from the injected configuration.
                        // A missing "Jwt" key makes GenerateToken throw, which the catch reports
                        // as "Something Went Wrong".
                        var tokenGenerator = new JwtTokenGenerator(_configuration);
                        var token = tokenGenerator.GenerateToken(user);

                        // The same user fields as Tab1View are returned, with Password always sent
                        // empty.
                        var UserAll = new
                        {
                            Id = user.Id,
                            UserName = user.Name,
                            RoleName = user.RoleName,
                            Email = user.Email,
                            Password = string.Empty,
                            Country = user.Country,
                            State = user.State,
                            Address = user.Address,
                            PhoneNumberCode = user.PhoneNumberCode,
                            PhoneNumber = user.PhoneNumber,
                            MobileNumberCode = user.MobileNumberCode,
                            MobileNumber = user.MobileNumber,
                        };
                        // accessToken is the compact JWT string that the client must send back as
                        // "Bearer <token>" to every protected action.
                        var dddd = new { value = "1", Msg = "Login Successfull", accessToken = token, user = UserAll };
                        var ddddd = JsonConvert.SerializeObject(dddd);
                        return Ok(ddddd);
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "Password is Incorrect" };
                        var ddddd = JsonConvert.SerializeObject(error);
                        return BadRequest(ddddd);
                    }

                }
                catch
                {
                    var error = new { value = "0", Msg = "Something Went Wrong" };
                    var ex = JsonConvert.SerializeObject(error);
                    return BadRequest(ex);
                }
            }
            else
            {
                var errorMessage = result.Errors.FirstOrDefault();
                var error = new { value = "0", Msg = errorMessage.ErrorMessage };
                var exx = JsonConvert.SerializeObject(error);
                return BadRequest(exx);
            }
        }

        /// <summary>
        /// LOGOUT APPLICATION USER WITH VALID CREDENTIAL
        /// </summary>
        /// <returns></returns>
        [HttpGet("Logout")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> Logout()
        {
            try
            {
                //AuthorizedCheck
                var token = string.Empty;
                var tokenValues = Request.Headers["Authorization"];
                var tokenString = tokenValues.ToString();
                if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                {
                    // Extract the Bearer token (removing the "Bearer " prefix)
                    token = tokenString.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(token);
                // The "sub" claim identifies the caller whose role and action ids are checked.
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var Role = UserCustomRoleIdsGetService.GetRole(UserId);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(UserId);
                if (Role == null)
                {
                    var erroe = new { value = "0", Msg = "Not Authorized" };
                    var jj = JsonConvert.SerializeObject(erroe);
                    return BadRequest(jj);
                }
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    // The outcome is only this permission reply: value "1" for SuperAdmin or for
                    // holders of 103, otherwise a 400 with value "0".
                    if (Role == "SuperAdmin" || ActionIds.Contains(103))
                    {
                        var error = new { value = "1", Msg = "You Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return Ok(jj);
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "You Don't Have Permission" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                else
                {
                    var error = new { value = "0", Msg = "You Don't Have The Right To Access" };
                    var jj = JsonConvert.SerializeObject(error);
                    return BadRequest(jj);
                }
            }
            catch (Exception)
            {
                var error = new { value = "0", Msg = "Something Went Wrong" };
                var ex = JsonConvert.SerializeObject(error);
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// Hardware Authentication 
        /// </summary>
        /// <param name="HardwareAuthentication"></param>
        /// <returns></returns>
        [HttpPost("HardwareAuthentication")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> HardwareAuthentication([FromBody] HardwareAuthentication HardwareAuthentication)
        {
            var HardwareAuthenticationValidator = new HardwareAuthentication.HardwareAuthenticationValidator();
            var result = HardwareAuthenticationValidator.Validate(HardwareAuthentication);
            if (result.IsValid)
            {
                try
                {
                    //AuthorizedCheck
                    var token = string.Empty;
                    var tokenValues = Request.Headers["Authorization"];
                    var tokenString = tokenValues.ToString();
                    if (!string.IsNullOrEmpty(tokenString) && tokenString.StartsWith("Bearer "))
                    {
                        // Extract the Bearer token (removing the "Bearer " prefix)
                        token = tokenString.Substring("Bearer ".Length).Trim();
                    }
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var jwtToken = tokenHandler.ReadJwtToken(token);
                    // Only the caller's own id is used here. No role or action-id lookup is made,
                    // so any caller whose token carries a "sub" can check its own hardware.
                    var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                    // Only the stored HardwareSetting column is selected. The result is null both
                    // when no user has this id and when the user has no stored hash, and either
                    // case ends as "Not Authorized".
                    var user = context.ApplicationUsers.Where(x => x.Id == userId).Select(x => x.HardwareSetting).FirstOrDefault();
                    if (user is not null)
                    {
                        //motherboard + bios + processor + harddrive
                        var rawData = HardwareAuthentication.MotherboardKey + HardwareAuthentication.BiosKey + HardwareAuthentication.ProcessorKey + HardwareAuthentication.HardDriveKey;
                        string HashHardwareId = null;

                        // This routine must stay identical to the one in
                        // ApplicationUserCreateUpdate and Login, or stored hashes will never
                        // match.
                        using (SHA256 sha256Hash = SHA256.Create())
                        {
                            // ComputeHash - returns byte array  
                            byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                            // Convert byte array to a string   
                            StringBuilder builder = new StringBuilder();
                            for (int i = 0; i < bytes.Length; i++)
                            {
                                builder.Append(bytes[i].ToString("x2"));
                            }
                            HashHardwareId = builder.ToString();
                        }

                        //hash and match
                        if (user == HashHardwareId)
                        {
                            var dddd = new { value = "1", Msg = "Hardware Matched" };
                            var ddddd = JsonConvert.SerializeObject(dddd);
                            return Ok(ddddd);
                        }
                        else
                        {
                            var error = new { value = "0", Msg = "Hardware Not Matched" };
                            var ddddd = JsonConvert.SerializeObject(error);
                            return BadRequest(ddddd);
                        }
                    }
                    else
                    {
                        var error = new { value = "0", Msg = "Not Authorized" };
                        var jj = JsonConvert.SerializeObject(error);
                        return BadRequest(jj);
                    }
                }
                catch
                {
                    var error = new { value = "0", Msg = "Something Went Wrong" };
                    var ex = JsonConvert.SerializeObject(error);
                    return BadRequest(ex);
                }
            }
            else
            {
                var errorMessage = result.Errors.FirstOrDefault();
                var error = new { value = "0", Msg = errorMessage.ErrorMessage };
                var exx = JsonConvert.SerializeObject(error);
                return BadRequest(exx);
            }
        }


        /// <summary>
        /// Nested inside the controller and used only by Login. It turns a user into a signed JWT,
        /// using the Key, Issuer and Audience values from the "Jwt" configuration section.
        /// </summary>
        public class JwtTokenGenerator
        {
            private readonly IConfiguration _configuration;

            public JwtTokenGenerator(IConfiguration configuration)
            {
                _configuration = configuration;
            }

            public string GenerateToken(ApplicationUser user)
            {
                var jwtSettings = _configuration.GetSection("Jwt");
                // The signing key is the ASCII bytes of the configured string. If Jwt:Key is
                // missing, GetBytes receives null and throws ArgumentNullException, which Login's
                // catch reports generically.
                var key = Encoding.ASCII.GetBytes(jwtSettings["Key"]);
                var issuer = jwtSettings["Issuer"];
                var audience = jwtSettings["Audience"];

                // "sub" carries user.Id, the value every protected action reads back to look up
                // role and action ids. The Claim constructor throws on a null value, so a user
                // with a null UserName, Email or RoleName cannot be issued a token. The shown
                // actions take the role from UserCustomRoleIdsGetService rather than from the
                // RoleName claim.
                var claims = new[]
                {
                new Claim("sub", user.Id),
                new Claim("unique_name", user.UserName),
                new Claim("email", user.Email),
                new Claim("RoleName", user.RoleName),
                };

                // Expiry is measured from the moment of issue in UTC. For example, a token issued
                // at 06:30 UTC expires at 14:30 UTC. Issuer and Audience are copied from
                // configuration into the token's iss and aud claims.
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(claims),
                    Expires = DateTime.UtcNow.AddHours(8), // Token expiration time: one working shift, then sign in again
                    Issuer = issuer,
                    Audience = audience,
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
                };

                // CreateToken builds and signs the token from the descriptor with HMAC-SHA256.
                // WriteToken serializes it into the compact header.payload.signature string that
                // Login returns.
                var tokenHandler = new JwtSecurityTokenHandler();
                var token = tokenHandler.CreateToken(tokenDescriptor);
                return tokenHandler.WriteToken(token);
            }
        }

    }

}
