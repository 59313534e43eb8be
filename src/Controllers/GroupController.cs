/*
 * Serves HTTP endpoints under api/Group for listing, viewing, creating, updating and deleting
 * device groups, and for finding devices that can be put in a group. Every action except
 * GetDevices reads the bearer token from the Authorization header and takes the user id from its
 * "sub" claim. It then asks UserCustomRoleIdsGetService for that user's role and action ids. Only
 * the SuperAdmin, Monitoring System and Digital Monitoring And Analytics roles get through, and
 * the last two also need an action-specific id in their list. All data goes through the injected
 * ApplicationDbContext, and create, update and delete pass the tracked changes to
 * EntityOperationsLoggerService before saving. Every reply is JSON text built with Newtonsoft,
 * with Result "1" on success or "0" plus a Message.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Group", so actions are reached as api/Group/GetDevices,
    /// api/Group/GroupList and so on; [ApiController] binds and validates request bodies before the
    /// action body runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]



    public class GroupController : ControllerBase
    {
        /// <summary>
        /// Request-scoped context used for every query and save; GroupCreateUpdate also opens a
        /// transaction on it.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Receives the context before saving so it can record the pending entity operations.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Supplies the role name and the list of action ids that decide access in every action
        /// except GetDevices.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// All three collaborators come from dependency injection; the controller holds no other
        /// state between requests.
        /// </summary>
        public GroupController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }


        /// <summary>
        /// Needs only the ApiUser policy; unlike the other actions there is no role or action-id
        /// check here.
        /// </summary>
        [HttpGet("GetDevices")]
        [Authorize(Policy = "ApiUser")]


        public async Task<IActionResult> GetDevices([FromQuery] long? id, [FromQuery] string name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Any exception, including a database failure, becomes a 400 reply with "Something
            // Went Wrong".
            try
            {
                IQueryable<Device> query = context.Devices.AsQueryable();
               

                // With a positive id the list holds devices in no group plus those already in that
                // group, so an edit screen can show current and free devices together. With id
                // null, zero or negative, only devices in no group are returned.
                if (id.HasValue && id > 0)
                {
                    query = query.Where(p => p.GroupId == null || p.GroupId == id);
                }
                else
                {
                    query = query.Where(p => p.GroupId == null);
                }

                

                // Filters by substring match on the device name; a null or empty name skips the
                // filter.
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(p => p.Name.Contains(name));
                }

                // The total is counted before paging, so Count reports all matching devices and
                // not just the page size.
                int totalCount = query.Count();
                // Defaults are skip 0 and take 10; for example skip=20 with no take returns
                // matches 21 to 30, and Count still holds the full total.
                query = query.Skip(skip ?? 0).Take(take ?? 10);
                // Only Id and Name are projected, so the query reads just those columns.
                var devices = query
                    .Select(x => new { Id = x.Id, Name = x.Name })
                    .ToList();

                // An empty page is answered with a 400 "No Data Found", which also happens when
                // skip runs past the last match.
                if (devices.Any())
                {
                    var response = new { Result = "1", Count = totalCount, Device = devices };
                    string jsonData = JsonConvert.SerializeObject(response);
                    return Ok(jsonData);
                }
                else
                {
                    var dataResponse = new { Result = "0", Message = "No Data Found" };
                    string jsonData = JsonConvert.SerializeObject(dataResponse);
                    return BadRequest(jsonData);
                }
            }
            catch (Exception)
            {
                var response = new { Result = "0", Message = "Something Went Wrong" };
                string jsonData = JsonConvert.SerializeObject(response);
                return BadRequest(jsonData);
            }
        }


        /// <summary>
        /// Returns a filtered, sorted page of groups with each group's parent and its devices.
        /// </summary>
        [HttpGet("GroupList")]


        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GroupList([FromQuery] string globalSearch, [FromQuery] string name, [FromQuery] string parentGroupName, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string sortBy, [FromQuery] bool? sortDesc = null)
        {


            try
            {
                string idtokenvalue = string.Empty;
                // A header that is missing or does not start with "Bearer " leaves the token
                // empty, and reading it then throws, so the catch below answers "Something Went
                // Wrong".
                var authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    idtokenvalue = authHeader.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(idtokenvalue);
                // The "sub" claim is the user id handed to the role service; if the claim is
                // absent, userID is null and the service decides what that means.
                var userID = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // A null role means the user has no usable role and gets "Not Authorized" before
                // any data is read.
                var RoleName = UserCustomRoleIdsGetService.GetRole(userID);
                var idlist = UserCustomRoleIdsGetService.GetActionIds(userID);
                if (RoleName == null)
                {
                    var Validationresponse = new { Result = "0", Message = "Not Authorized" };
                    string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                    return BadRequest(jsonValidationData);
                }


                // Function For Action
                if (RoleName == "SuperAdmin" || RoleName == "Monitoring System" || RoleName == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action-id check; the other two roles need 44 in their
                    // action ids, otherwise they get "You Don't Have Permission".
                    if (RoleName == "SuperAdmin" || idlist.Contains(44))
                    {
                        // Parent group and devices are included because the filters, sort keys and
                        // projection below all read through these navigations.
                        var query = context.Groups.Include(x => x.ParentGroups).Include(x => x.Devices).AsQueryable();

                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            // The global search matches either the group's own name or its parent
                            // group's name, and it combines with the two specific filters below by
                            // AND.
                            query = query.Where(p => p.Name.Contains(globalSearch) || p.ParentGroups.Name.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            query = query.Where(p => p.Name.Contains(name));
                        }
                        if (!string.IsNullOrEmpty(parentGroupName))
                        {
                            query = query.Where(p => p.ParentGroups.Name.Contains(parentGroupName));
                        }

                        bool isDescending = sortDesc ?? false;
                        // The sort key is lowercased, so "ParentGroupName" and "parentgroupname"
                        // both pick the parent-name sort. A null, empty or unknown sortBy falls
                        // back to Id, and sortDesc defaults to ascending.
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                query = isDescending ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                                break;
                            case "parentgroupname":
                                query = isDescending ? query.OrderByDescending(p => p.ParentGroups.Name) : query.OrderBy(p => p.ParentGroups.Name);
                                break;
                            default:
                                query = isDescending ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                                break;
                        }

                        // Counted after filtering and ordering but before paging, so Count is the
                        // number of matching groups across all pages.
                        int totalCount = query.Count();
                        query = query.Skip(skip ?? 0).Take(take ?? 10);

                        // The parent id and name are null for groups with no parent, and each
                        // group carries its own device list of Id and Name.
                        var paramUom = query.Select(x => new { Id = x.Id, Name = x.Name, ParentGroupId = x.ParentGroups != null ? x.ParentGroups.Id : (long?)null, ParentGroupName = x.ParentGroups != null ? x.ParentGroups.Name : null, Device = x.Devices.Select(x => new { Id = x.Id, Name = x.Name }).ToList() }).ToList();

                        if (paramUom.Any())
                        {
                            var Validationresponse = new { Result = "1", Count = totalCount, Group = paramUom };
                            string jsonData = JsonConvert.SerializeObject(Validationresponse);
                            return Ok(jsonData);

                        }
                        else
                        {
                            // Unlike GetDevices, an empty page comes back with status 200,
                            // carrying Result "0" and "No Data Found".
                            var Validationresponse = new { Result = "0", Message = "No Data Found" };
                            string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                            return Ok(jsonValidationData);

                        }

                    }
                    else
                    {
                        var Validationresponse = new { Result = "0", Message = "You Don't Have Permission" };
                        string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                        return BadRequest(jsonValidationData);
                    }

                }

                // Reached only when the role is not one of the three allowed names.
                var Validation = new { Result = "0", Message = "You Don't Have The Right To Access" };
                string result = JsonConvert.SerializeObject(Validation);
                return BadRequest(result);

            }
            catch (Exception)
            {
                // Token parsing, role lookup and query failures all end here as a 400.
                var Validationresponse = new { Result = "0", Message = "Something Went Wrong" };
                string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                return BadRequest(jsonValidationData);
			}


        }



        /// <summary>
        /// Creates a group when the DTO has no Id and updates the existing one otherwise. In both
        /// cases the group's device membership is then set to match the DTO's device list.
        /// </summary>
        [HttpPost("GroupCreateUpdate")]


        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GroupCreateUpdate([FromBody] GroupDto GroupDto)
        {
            // The DTO's own validator runs before the token is read or the database is touched, so
            // a bad body is rejected whatever the caller's role.
            var result = new GroupDto.GroupDtoValidator();
            var validationResult = result.Validate(GroupDto);
            if (validationResult.IsValid)
            {
                try
                {

                    long? GroupId = null;
                    string Operation;

                    // Everything from the insert or update to the device reassignment is saved
                    // under one transaction. Leaving the using block without Commit, by an early
                    // return or an exception, rolls back what was saved, including a new group's
                    // insert.
                    using (IDbContextTransaction transaction = context.Database.BeginTransaction())

                    {

                        // A null Id selects the create path, which needs action id 45; a non-null
                        // Id selects the update path, which needs 46. SuperAdmin needs neither.
                        if (GroupDto.Id == null)
                        {

                            string idtokenvalue = string.Empty;
                            var authHeader = Request.Headers["Authorization"].ToString();
                            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                            {
                                idtokenvalue = authHeader.Substring("Bearer ".Length).Trim();
                            }
                            var tokenHandler = new JwtSecurityTokenHandler();
                            var jwtToken = tokenHandler.ReadJwtToken(idtokenvalue);
                            var userID = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                            var RoleName = UserCustomRoleIdsGetService.GetRole(userID);
                            var idlist = UserCustomRoleIdsGetService.GetActionIds(userID);

                            if (RoleName == null)
                            {
                                var VldResponse = new { Result = "0", Message = "Not Authorized" };
                                string VldResult = JsonConvert.SerializeObject(VldResponse);
                                return BadRequest(VldResult);
                            }


                            if (RoleName == "SuperAdmin" || RoleName == "Monitoring System" || RoleName == "Digital Monitoring And Analytics")
                            {
                                if (RoleName == "SuperAdmin" || idlist.Contains(45))
                                {
                                    Group Group = new Group
                                    {
                                        Name = GroupDto.Name,
                                        GroupId = GroupDto.GroupId,

                                    };
                                    context.Groups.Add(Group);
                                    // Saving here, inside the transaction, gives the new group its
                                    // database-generated Id, which the device assignment below
                                    // needs.
                                    await context.SaveChangesAsync();

                                    // GroupId keeps the new key so the device loop can point
                                    // devices at it.
                                    GroupId = Group.Id;
                                    Operation = "Created";
                                }
                                else
                                {
                                    var VldResponse = new { Result = "0", Message = "You Don't Have Permission" };
                                    string VldResult = JsonConvert.SerializeObject(VldResponse);
                                    return BadRequest(VldResult);
                                }

                            }
                            else
                            {

                                var VldResponse = new { Result = "0", Message = "You Don't Have The Right To Access" };
                                string VldResult = JsonConvert.SerializeObject(VldResponse);
                                return BadRequest(VldResult);
                            }
                        }
                        else
                        {



                            string idtokenvalue = string.Empty;
                            var authHeader = Request.Headers["Authorization"].ToString();
                            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                            {
                                idtokenvalue = authHeader.Substring("Bearer ".Length).Trim();
                            }
                            var tokenHandler = new JwtSecurityTokenHandler();
                            var jwtToken = tokenHandler.ReadJwtToken(idtokenvalue);
                            var userID = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                            var RoleName = UserCustomRoleIdsGetService.GetRole(userID);
                            var idlist = UserCustomRoleIdsGetService.GetActionIds(userID);

                            if (RoleName == null)
                            {
                                var VldResponse = new { Result = "0", Message = "Not Authorized" };
                                string VldResult = JsonConvert.SerializeObject(VldResponse);
                                return BadRequest(VldResult);
                            }


                            if (RoleName == "SuperAdmin" || RoleName == "Monitoring System" || RoleName == "Digital Monitoring And Analytics")
                            {
                                // SuperAdmin skips the action-id check; the other two allowed
                                // roles need 46 in their action ids.
                                if (RoleName == "SuperAdmin" || idlist.Contains(46))
                                {
                                    Operation = "Updated";
                                    // Returns null when the id is unknown. In that case the
                                    // request is rejected and nothing is changed.
                                    var Group = context.Groups.Where(x => x.Id == GroupDto.Id).FirstOrDefault();

                                    if (Group != null)
                                    {
                                        GroupId = Group.Id;
                                        Operation = "Updated";

                                        // Only Name and parent GroupId are overwritten; the
                                        // tracked entity is saved together with the device changes
                                        // at the end.
                                        Group.Name = GroupDto.Name;
                                        Group.GroupId = GroupDto.GroupId;
                                        context.Groups.Update(Group);
                                    }
                                    else
                                    {
                                        // An Id that matches no group gets the same message as a
                                        // bad id elsewhere in this controller.
                                        var VldResponse = new { Result = "0", Message = "Invalid Credential" };
                                        string VldResult = JsonConvert.SerializeObject(VldResponse);
                                        return BadRequest(VldResult);
                                    }
                                }
                                else
                                {

                                    var VldResponse = new { Result = "0", Message = "You Don't Have Permission" };
                                    string VldResult = JsonConvert.SerializeObject(VldResponse);
                                    return BadRequest(VldResult);
                                }
                            }
                            else
                            {

                                var VldResponse = new { Result = "0", Message = "You Don't Have The Right To Access" };
                                string VldResult = JsonConvert.SerializeObject(VldResponse);
                                return BadRequest(VldResult);
                            }
                        }




                        // Runs after either branch, so GroupId is the new or the updated group's
                        // id. An update naming an id with no matching row has already returned
                        // above.
                        var DeviceExist = context.Devices.Where(x => x.GroupId == GroupId).Select(x => x.Id).ToList();
                        // Null device ids in the request are dropped here, which lets Cast<long>
                        // below unwrap the nullable values without failing.
                        var DeviceToUpdate = GroupDto.GroupDeviceDtos.Where(x => x.DeviceId != null).Select(x => x.DeviceId).ToList();
                        // Devices in the group that the request no longer lists. For example, if
                        // the group holds devices 1, 2 and 3 and the request lists 2 and 4, this
                        // gives 1 and 3.
                        var GroupDeviceRemoveIds = DeviceExist.Except(DeviceToUpdate.Cast<long>());

                        // The exclusion set is used as an IN list, so every device leaving the
                        // group is fetched in one query and has its GroupId cleared.
                        var devices = context.Devices.Where(x => GroupDeviceRemoveIds.Contains(x.Id));
                        foreach (var device in devices)
                        {
                            device.GroupId = null;
                            context.Devices.Update(device);

                        }
                        // Every listed device that exists is pointed at this group, including one
                        // that currently sits in another group, which moves it. Ids with no
                        // matching device are skipped without error. In the example above, 2 keeps
                        // the group and 4 joins it.
                        foreach (var item in GroupDto.GroupDeviceDtos)
                        {
                            var gr = context.Devices.Where(x => x.Id == item.DeviceId).FirstOrDefault();
                            if (gr != null)
                            {
                                gr.GroupId = GroupId;
                                context.Devices.Update(gr);
                            }
                        }







                        // Change detection runs first so the logger sees the final set of
                        // inserted, modified and unlinked entities. The single save then writes
                        // them, and Commit makes the transaction's writes permanent.
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        await context.SaveChangesAsync();
                        transaction.Commit();
                    }
                    // Operation is "Created" or "Updated", and Id is the group's key in both
                    // cases.
                    var response = new { Result = "1", Message = "Group " + Operation, Id = GroupId };
                    string jsonData = JsonConvert.SerializeObject(response);
                    return Ok(jsonData);
                }





                catch
                {
                    // Any failure inside the transaction lands here after the using block has
                    // disposed it without a commit.
                    var Validationresponse = new { Result = "0", Message = "Something Went Wrong" };
                    string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                    return BadRequest(jsonValidationData);
                }


            }
            else
            {
                // When validation fails there is at least one error, and only the first error's
                // message goes back to the caller.
                ValidationFailure failure = validationResult.Errors.FirstOrDefault();
                var Validationresponse = new { Result = "0", Message = failure.ErrorMessage };
                string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                return BadRequest(jsonValidationData);
            }
        }

        /// <summary>
        /// Deletes a group by id after detaching its devices; it needs action id 47 unless the
        /// caller is SuperAdmin.
        /// </summary>
        [HttpGet("GroupDelete/{Id}")]


        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GroupDelete(long Id)
        {


            try
            {
                string idtokenvalue = string.Empty;
                var authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    idtokenvalue = authHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(idtokenvalue);
                var userID = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var RoleName = UserCustomRoleIdsGetService.GetRole(userID);
                var idlist = UserCustomRoleIdsGetService.GetActionIds(userID);

                if (RoleName == null)
                {
                    var Validationresponse = new { Result = "0", Message = "Not Authorized" };
                    string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                    return BadRequest(jsonValidationData);
                }


                if (RoleName == "SuperAdmin" || RoleName == "Monitoring System" || RoleName == "Digital Monitoring And Analytics")
                {
                    if (RoleName == "SuperAdmin" || idlist.Contains(47))
                    {

                        // Ids of zero or below are rejected before any query, with the same
                        // message as an id that is not found.
                        if (Id <= 0)
                        {
                            var Valueresponse = new { Result = "0", Message = "Invalid Credential" };
                            string jsonValuedata = JsonConvert.SerializeObject(Valueresponse);
                            return BadRequest(jsonValuedata);
                        }

                        // Devices are loaded with the group so each one can be unlinked before the
                        // group row is removed.
                        var GroupDelete = context.Groups.Include(x => x.Devices).Where(x => x.Id == Id).FirstOrDefault();
                        if (GroupDelete != null)
                        {
                            // Each device has its GroupId cleared, so after the save no device
                            // still points at the deleted group. A device is only changed when a
                            // fresh lookup by its id finds a row.
                            foreach (var item in GroupDelete.Devices)
                            {
                                var devices = context.Devices.Where(x => x.Id == item.Id).FirstOrDefault();
                                if (devices != null)
                                {
                                    item.GroupId = null;

                                    context.Devices.Update(item);
                                }
                            }

                            // Removal, logging and saving happen without an explicit transaction,
                            // so the unlinking and the delete go out in the one SaveChanges call.
                            context.Groups.Remove(GroupDelete);
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();

                            var response = new { Result = "1", Message = "Group Deleted" };
                            string jsonData = JsonConvert.SerializeObject(response);
                            return Ok(jsonData);

                        }
                        else
                        {
                            // Returned when no group has this id.
                            var Valueresponse = new { Result = "0", Message = "Invalid Credential" };
                            string jsonValuedata = JsonConvert.SerializeObject(Valueresponse);
                            return BadRequest(jsonValuedata);
                        }

                    }
                    else
                    {
						var Validationresponse = new { Result = "0", Message = "You Don't Have Permission" };
						string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
						return BadRequest(jsonValidationData);
					}
                }

				var Validation = new { Result = "0", Message = "You Don't Have The Right To Access" };
				string result = JsonConvert.SerializeObject(Validation);
				return BadRequest(result);
			}
            catch (Exception)
             {
                var Validationresponse = new { Result = "0", Message = "Something Went Wrong" };
                string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                return BadRequest(jsonValidationData);
			}


        }

        /// <summary>
        /// Returns one group with its parent and devices; it needs action id 48 unless the caller
        /// is SuperAdmin.
        /// </summary>
        [HttpGet("GroupView/{Id}")]


        [Authorize(Policy = "ApiUser")]
        public IActionResult GroupView(long Id)
        {
            try
            {
                string idtokenvalue = string.Empty;
                var authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    idtokenvalue = authHeader.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(idtokenvalue);
                var userID = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var RoleName = UserCustomRoleIdsGetService.GetRole(userID);
                var idlist = UserCustomRoleIdsGetService.GetActionIds(userID);

                if (RoleName == null)
                {
                    var Validationresponse = new { Result = "0", Message = "Not Authorized" };
                    string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                    return BadRequest(jsonValidationData);
                }

                // Function For Action
                if (RoleName == "SuperAdmin" || RoleName == "Monitoring System" || RoleName == "Digital Monitoring And Analytics")
                {
                    if (RoleName == "SuperAdmin" || idlist.Contains(48))
                    {
                        // Ids of zero or below are rejected before querying, with the same message
                        // as an unknown id.
                        if (Id <= 0)
                        {
                            var Valueresponse = new { Result = "0", Message = "Invalid Credential" };
                            string jsonValuedata = JsonConvert.SerializeObject(Valueresponse);
                            return BadRequest(jsonValuedata);
                        }
                        // This projection has the same shape as a GroupList entry, with null
                        // parent fields for a top-level group, so callers can handle both replies
                        // the same way.
                        var GroupSelect = context.Groups.Include(x => x.ParentGroups).Include(x => x.Devices).Where(x => x.Id == Id).Select(x => new
                        {
                            Id = x.Id,
                            Name = x.Name,
                            ParentGroupId = x.ParentGroups != null ? x.ParentGroups.Id : (long?)null,
                            ParentGroupName = x.ParentGroups != null ? x.ParentGroups.Name : null,
                            Device = x.Devices.Select(x => new { Id = x.Id, Name = x.Name }).ToList(),
                        }).FirstOrDefault();

                        if (GroupSelect != null)
                        {
                            var Validationresponse = new { Result = "1", Group = GroupSelect };
                            string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                            return Ok(jsonValidationData);

                        }
                        else
                        {
                            // No group with this id, reported with the same "Invalid Credential"
                            // text used for bad ids in delete and update.
                            var Valueresponse = new { Result = "0", Message = "Invalid Credential" };
                            string jsonValuedata = JsonConvert.SerializeObject(Valueresponse);
                            return BadRequest(jsonValuedata);
                        }
                    }
                    else
                    {
						var Validationresponse = new { Result = "0", Message = "You Don't Have Permission" };
						string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
						return BadRequest(jsonValidationData);
					}

                }

				// Roles outside the three allowed names end here, after the token was read but
				// before any group data is queried.
				var Validation = new { Result = "0", Message = "You Don't Have The Right To Access" };
				string result = JsonConvert.SerializeObject(Validation);
				return BadRequest(result);

			}
            catch (Exception)
            {
                var Validationresponse = new { Result = "0", Message = "Something Went Wrong" };
                string jsonValidationData = JsonConvert.SerializeObject(Validationresponse);
                return BadRequest(jsonValidationData);
			}

        }

    }

}
