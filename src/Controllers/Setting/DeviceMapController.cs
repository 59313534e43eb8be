/*
 * Serves HTTP endpoints under api/DeviceMap. One endpoint lists devices flagged for the map; the
 * others list, create, update, delete and view DeviceMap rows, each holding a device id, latitude,
 * longitude, degree and a last-updated time. Every endpoint except GetDevicesForMap reads the
 * bearer token from the Authorization header, takes its sub claim as the user id, and asks
 * UserCustomRoleIdsGetService for that user's role and action ids. Only SuperAdmin, or the Digital
 * Monitoring And Analytics role holding the action id tied to that endpoint, gets through. Writes
 * stage changes on the shared ApplicationDbContext, hand the context to
 * EntityOperationsLoggerService and then save. Every reply is a Newtonsoft JSON string with status
 * "1" on success or "0" with a message otherwise.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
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
#nullable disable

namespace PharmaApi.Controllers.Setting;
/// <summary>
/// Routes resolve to api/DeviceMap/..., and ApiController makes model binding failures answer 400
/// before any action body runs.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class DeviceMapController : ControllerBase
{

    /// <summary>
    /// Database context used by every action; all queries and saves in a request go through this
    /// one instance.
    /// </summary>
    private readonly ApplicationDbContext context;
    /// <summary>
    /// Resolves a user id to a role name and a collection of action ids; each guarded action calls
    /// GetRole and GetActionIds back to back for the same user.
    /// </summary>
    private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
    /// <summary>
    /// Receives the context in the create, update and delete paths after changes are staged and
    /// before SaveChanges commits them.
    /// </summary>
    private readonly EntityOperationsLoggerService _loggerService;
    /// <summary>
    /// Dependencies arrive through ASP.NET Core injection; the constructor only stores them.
    /// </summary>
    public DeviceMapController(ApplicationDbContext context,
        EntityOperationsLoggerService loggerService,
        UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
    {

        this.context = context;
        this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
        _loggerService = loggerService;

    }

    // get device list using search
    [HttpGet("GetDevicesForMap")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> GetDevicesForMap(
    [FromQuery] string name,
    [FromQuery] int? skip,
    [FromQuery] int? take)
    {
        // Any exception from the queries, including a database failure, is turned into a 400 with
        // "Something Went Wrong".
        try
        {
            // Start with IsMap == true filter
            var query = context.Devices
                .Where(x => x.IsMap == true);

            // Apply dynamic filters
            if (!string.IsNullOrEmpty(name))
            {
                // Substring match on the device name, applied only when name is non-empty, so an
                // empty or missing name returns every map-enabled device.
                query = query.Where(p =>
                    p.Name.Contains(name));
            }

            // Counts matches before paging so count reports the full filtered total rather than
            // the page size; this is a separate query from the page fetch below.
            var totalCount = query.Count();

            // Apply paging
            query = query
                .Skip(skip ?? 0)
                .Take(take ?? 10);

            // Skip and Take above default to 0 and 10, so skip=20 with take=10 returns the 21st to
            // 30th matching devices; only id and name are projected, and ToList runs the paged
            // query.
            var data = query
                .Select(x => new
                {
                    id = x.Id,
                    name = x.Name

                })
                .ToList();

            // An empty page answers 400 with "No Data Found" even when totalCount is above zero;
            // for example 5 matches with skip=10 gives this reply.
            if (data.Any())
            {
                // count is the unpaged total and data the current page; the object is serialized
                // to a string, so the body is JSON text passed through Ok.
                var response = new
                {
                    status = "1",
                    count = totalCount,
                    data = data
                };

                return Ok(JsonConvert.SerializeObject(response));
            }

            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "No Data Found"
            }));
        }
        catch (Exception)
        {
            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "Something Went Wrong"
            }));
        }
    }







    /// <summary>
    /// Returns a filtered, sorted, paged list of device maps with their device names; globalSearch
    /// matches any of four fields, each other filter narrows one field, and all supplied filters
    /// combine.
    /// </summary>
    [HttpGet("DeviceMapList")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> DeviceMapList(
     [FromQuery] string globalSearch,
     [FromQuery] string? deviceName,
     [FromQuery] string? latitude,
     [FromQuery] string? longitude,
     [FromQuery] string? degree,
     [FromQuery] int? skip,
     [FromQuery] int? take,
     [FromQuery] string sortBy,
     [FromQuery] bool? sortDesc = null)
    {
        // Token parsing and the role lookups sit inside this try, so a missing or malformed token
        // ends in the generic "Something Went Wrong" reply instead of an unhandled error.
        try
        {
            // The header must begin with exactly "Bearer " including case and the space; otherwise
            // token stays empty.
            var authHeader = Request.Headers["Authorization"].ToString();
            var token = string.Empty;
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
            {
                token = authHeader.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken parses the token and throws on an empty or malformed value, which the
            // catch below turns into a 400.
            var jwtToken = tokenHandler.ReadJwtToken(token);
            // The sub claim is used as the user id; when the claim is absent userId is null and is
            // passed on unchanged.
            var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;

            // A null role means the user has no role and the request stops here with "Not
            // Authorized".
            var userRole = UserCustomRoleIdsGetService.GetRole(userId);
            var ActionsIds = UserCustomRoleIdsGetService.GetActionIds(userId);
            if (userRole == null)
            {
                return BadRequest(JsonConvert.SerializeObject(new
                {
                    status = "0",
                    message = "Not Authorized"
                }));
            }

            // Two-level gate: the role must be one of these two names, then SuperAdmin passes
            // outright while the other role also needs action id 98 in its list. Any other role
            // falls through to "You Don't Have The Right To Access".
            if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
            {

                if (userRole == "SuperAdmin" || ActionsIds.Contains(98))
                {
                    // Include loads each map's Devices row so the name filters, the devicename
                    // sort and the projection below can read it.
                    var DeviceMapsq = context.DeviceMaps.Include(x => x.Devices).AsQueryable();

                    // Applying global search
                    if (!string.IsNullOrEmpty(globalSearch))
                    {
                        // A row matches when the search text appears in the device name or in the
                        // text form of latitude, longitude or degree; for example "12" matches a
                        // latitude of 12.5 or a device named Unit12.
                        DeviceMapsq = DeviceMapsq.Where(p =>
                            p.Devices.Name.Contains(globalSearch) ||
                            p.Latitude.ToString().Contains(globalSearch) ||
                            p.Longitude.ToString().Contains(globalSearch) ||
                            p.Degree.ToString().Contains(globalSearch)
                        );
                    }

                    //Applying individual filters
                    if (!string.IsNullOrEmpty(deviceName))
                    {
                        // Each non-empty individual filter adds another Where, so they combine
                        // with AND with each other and with the global search.
                        DeviceMapsq = DeviceMapsq.Where(p => p.Devices.Name.Contains(deviceName));
                    }

                    if (!string.IsNullOrEmpty(latitude))
                    {
                        DeviceMapsq = DeviceMapsq.Where(p => p.Latitude.ToString().Contains(latitude));
                    }

                    if (!string.IsNullOrEmpty(longitude))
                    {
                        DeviceMapsq = DeviceMapsq.Where(p => p.Longitude.ToString().Contains(longitude));
                    }

                    if (!string.IsNullOrEmpty(degree))
                    {
                        DeviceMapsq = DeviceMapsq.Where(p => p.Degree.ToString().Contains(degree));
                    }


                    // Sorting
                    bool SortOrder = sortDesc ?? false;
                    // sortBy is lowered before matching, so "DeviceName" and "devicename" pick the
                    // same branch; a null or unrecognized value goes to the default branch, and
                    // sortDesc left out means ascending.
                    switch (sortBy?.ToLower())
                    {
                        case "devicename":
                            DeviceMapsq = SortOrder ? DeviceMapsq.OrderByDescending(p => p.Devices.Name) : DeviceMapsq.OrderBy(p => p.Devices.Name);
                            break;
                        case "latitude":
                            DeviceMapsq = SortOrder ? DeviceMapsq.OrderByDescending(p => p.Latitude) : DeviceMapsq.OrderBy(p => p.Latitude);
                            break;
                        case "longitude":
                            DeviceMapsq = SortOrder ? DeviceMapsq.OrderByDescending(p => p.Longitude) : DeviceMapsq.OrderBy(p => p.Longitude);
                            break;
                        case "degree":
                            DeviceMapsq = SortOrder ? DeviceMapsq.OrderByDescending(p => p.Degree) : DeviceMapsq.OrderBy(p => p.Degree);
                            break;



                        default:


                            // The default orders by Id, so paging always works on a defined order
                            // even when no known column is named.
                            DeviceMapsq = SortOrder ? DeviceMapsq.OrderByDescending(p => p.Id) : DeviceMapsq.OrderBy(p => p.Id);
                            break;
                    }




                    //Get the total count of matching device maps before paging
                    var totalCount = DeviceMapsq.Count();

                    // Paging applies after sorting with defaults of 0 and 10, so skip=10 with take
                    // omitted returns the 11th to 20th rows of the sorted set while totalCount
                    // still holds every match.
                    DeviceMapsq = DeviceMapsq.Skip(skip ?? 0).Take(take ?? 10);



                    // ToList runs the query; the projection below then works on the loaded
                    // entities in memory.
                    var DeviceMaps = DeviceMapsq.ToList();

                    // Lazily projected, so Any() below and the serializer each enumerate it. The
                    // stored time is marked UTC before conversion, matching the DateTime.UtcNow
                    // written on create and update; an Unspecified value would otherwise be read
                    // with the server's local offset. One second past the Unix epoch yields 1000.
                    var data = DeviceMaps.Select(x => new
                    {
                        id = x.Id,

                        lastUpdatedDateTime = x.LastUpdatedDateTime != null
             ? new DateTimeOffset(DateTime.SpecifyKind(x.LastUpdatedDateTime.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
             : (long?)null,
                        deviceid = x.Devices.Id,
                        devicename = x.Devices.Name,
                        latitude = x.Latitude,
                        longitude = x.Longitude,
                        degree = x.Degree
                      

                    });

                    // An empty page still answers 200 here, with status "0" and "No Data Found",
                    // unlike GetDevicesForMap which answers 400.
                    if (data.Any())
                    {
                        var response = new
                        {
                            status = "1",
                            count = totalCount,
                            data = data
                        };
                        return Ok(JsonConvert.SerializeObject(response));
                    }
                    else
                    {
                        return Ok(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "No Data Found"
                        }));

                    }
                }
                else
                {
                    // Reached when the role is Digital Monitoring And Analytics but action id 98
                    // is not among its action ids.
                    return BadRequest(JsonConvert.SerializeObject(new
                    {
                        status = "0",
                        message = "You Don't Have Permission"
                    }));
                }

            }

            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "You Don't Have The Right To Access"
            }));
        }
        catch (Exception ex)
        {

           

            // The exception is caught but neither logged nor returned; the client only sees the
            // generic message.
            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "Something Went Wrong"
            }));
        }
    }


    /// <summary>
    /// One endpoint for both operations: a DTO without Id creates a map, one with an Id updates the
    /// map having that Id. Create needs action id 99 and update needs 100 for the non-SuperAdmin
    /// role, on top of the same role gate as the listing.
    /// </summary>
    [HttpPost("DeviceMapCreateUpdate")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> DeviceMapCreate([FromBody] DeviceMapDto DeviceMapDto)
    {
        // Validation runs before the try, and an invalid DTO answers 400 with the message of its
        // first failure.
        var validator = new DeviceMapDto.DeviceMapDtoValidator();

        ValidationResult results = validator.Validate(DeviceMapDto);
        if (results.IsValid)
        {

            try
            {
                // Loads the DeviceId of every existing map once, before branching; both paths use
                // it to keep at most one map per device.
                List<long?> AlreadyExistDeviceId = context.DeviceMaps.Select(x => x.DeviceId).ToList();
                long? id = DeviceMapDto.Id;
                // A null Id selects the create path; any value, zero included, goes to the update
                // path.
                if (!id.HasValue)//new
                {

                    // Same bearer-token parsing as DeviceMapList; an empty or malformed token
                    // throws and lands in the catch at the end of this method.
                    var token1 = string.Empty;
                    var authHeader1 = Request.Headers["Authorization"];
                    var tokenvalue = authHeader1.ToString();

                    if (!string.IsNullOrEmpty(tokenvalue) && tokenvalue.StartsWith("Bearer "))
                    {
                        token1 = tokenvalue.Substring("Bearer ".Length).Trim();
                    }

                    var tokenHandler1 = new JwtSecurityTokenHandler();
                    var jwtToken1 = tokenHandler1.ReadJwtToken(token1);
                    var userId = jwtToken1.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;

                    var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                    var ActionsIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                    if (userRole == null)
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "Not Authorized"
                        }));




                    }


                    // SuperAdmin skips the action check; the other permitted role needs action id
                    // 99 to create.
                    if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                    {
                        if (userRole == "SuperAdmin" || ActionsIds.Contains(99))
                        {

                            // A device that already appears in any map row is rejected with
                            // "Already Exists".
                            var AlreadyExist = AlreadyExistDeviceId.Contains(DeviceMapDto.DeviceId);

                            if (AlreadyExist == true)
                            {
                                return BadRequest(JsonConvert.SerializeObject(new
                                {
                                    status = "0",
                                    message = "Already Exists"
                                }));

                            }
                            else
                            {
                                // LastUpdatedDateTime is stamped in UTC here, which the list and
                                // view endpoints rely on when they convert it to Unix
                                // milliseconds.
                                DeviceMap DeviceMap = new DeviceMap
                                {
                                    LastUpdatedDateTime = DateTime.UtcNow,
                                 
                                    DeviceId = DeviceMapDto.DeviceId,
                                    Latitude = DeviceMapDto.Latitude,
                                    Longitude = DeviceMapDto.Longitude,
                                    Degree = DeviceMapDto.Degree

                                };

                                context.DeviceMaps.Add(DeviceMap);
                                // L O G I N G 
                                context.ChangeTracker.DetectChanges();
                                // Called after DetectChanges and before SaveChanges, so the
                                // context it receives still holds the new map as a pending Added
                                // entry.
                                _loggerService.GenerateOperationsLog(context);
                                ////////////

                                context.SaveChanges();
                                // DeviceMap.Id is read after SaveChanges, the point at which EF
                                // Core fills in a store-generated key.
                                return Ok(JsonConvert.SerializeObject(new
                                {
                                    status = "1",
                                    message = "Device Map Created",
                                    id = DeviceMap.Id

                                }));



                            }
                        }
                        else
                        {


                            // Reached when the role is Digital Monitoring And Analytics but action
                            // id 99 is missing.
                            return BadRequest(JsonConvert.SerializeObject(new
                            {
                                status = "0",
                                message = "You Don't Have Permission"
                            }));

                        }
                    }
                    else
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "You Don't Have The Right To Access"
                        }));


                    }
                }
                else //update
                {

                    // The update path repeats the token parsing and role lookup on its own, since
                    // each branch authorizes separately.
                    var token = string.Empty;
                    var authHeader = Request.Headers["Authorization"];
                    var tokenvalue = authHeader.ToString();

                    if (!string.IsNullOrEmpty(tokenvalue) && tokenvalue.StartsWith("Bearer "))
                    {
                        token = tokenvalue.Substring("Bearer ".Length).Trim();
                    }

                    var tokenHandler = new JwtSecurityTokenHandler();
                    var jwtToken = tokenHandler.ReadJwtToken(token);
                    var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;

                    var userRole = UserCustomRoleIdsGetService.GetRole(userId);
                    var ActionsIds = UserCustomRoleIdsGetService.GetActionIds(userId);
                    if (userRole == null)
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "Not Authorized"
                        }));




                    }


                    if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
                    {
                        // Update requires action id 100 unless the user is SuperAdmin.
                        if (userRole == "SuperAdmin" || ActionsIds.Contains(100))
                        {

                            // Looks up the map by the DTO's Id; when no row matches, both blocks
                            // below are skipped and the reply is "Invalid Credential".
                            DeviceMap DeviceMapq = context.DeviceMaps.Where(x => x.Id == DeviceMapDto.Id).FirstOrDefault();

                            if (DeviceMapq != null)
                            {
                                // id is reused to hold the stored DeviceId for the comparison that
                                // follows.
                                id = DeviceMapq.DeviceId;

                                // The duplicate check runs only when the device changes, because
                                // the list loaded earlier contains this map's own device. For
                                // example a map on device 5 kept on 5 passes, but moved to 7 while
                                // 7 already has a map it is rejected.
                                if (!(id == DeviceMapDto.DeviceId ))
                                {
                                    //device differs from the stored one, so it must not be mapped already
                                    //validation
                                    var AlreadyExist = AlreadyExistDeviceId.Contains(DeviceMapDto.DeviceId);
                                    if (AlreadyExist == true)
                                    {
                                        return BadRequest(JsonConvert.SerializeObject(new
                                        {
                                            status = "0",
                                            message = "Already Exists"
                                        }));
                                    }


                                }
                            }





                            if (DeviceMapq != null)
                            {
                                // Every editable field is overwritten from the DTO and the time is
                                // re-stamped in UTC.
                                DeviceMapq.LastUpdatedDateTime = DateTime.UtcNow;
                                DeviceMapq.DeviceId = DeviceMapDto.DeviceId;
                                DeviceMapq.Latitude = DeviceMapDto.Latitude;
                                DeviceMapq.Longitude = DeviceMapDto.Longitude;
                                DeviceMapq.Degree = DeviceMapDto.Degree;
                                // Update marks the tracked entity as modified; DetectChanges then
                                // makes the new values visible to the logger before SaveChanges
                                // writes them.
                                context.DeviceMaps.Update(DeviceMapq);

                                // L O G I N G 
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                ////////////
                                context.SaveChanges();

                                return Ok(JsonConvert.SerializeObject(new
                                {
                                    status = "1",
                                    message = "Device Map Updated",
                                    id = DeviceMapq.Id


                                }));

                            }

                            // Reached only when no map has the given Id.
                            return BadRequest(JsonConvert.SerializeObject(new
                            {
                                status = "0",
                                message = "Invalid Credential"
                            }));

                        }
                        else
                        {


                            return BadRequest(JsonConvert.SerializeObject(new
                            {
                                status = "0",
                                message = "You Don't Have Permission"
                            }));

                        }
                    }
                    else
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "You Don't Have The Right To Access"
                        }));


                    }



                }






            }
            catch
            {

                // Catches token, database and logging errors from either path alike and answers
                // 400 with a generic message.
                return BadRequest(JsonConvert.SerializeObject(new
                {
                    status = "0",
                    message = "Something Went Wrong"
                }));
            }
        }
        else
        {
            // Only the first validation failure is reported to the client.
            ValidationFailure failure = results.Errors.FirstOrDefault();
            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = failure.ErrorMessage
            }));
        }
    }



    // delete device map
    [HttpGet("DeviceMapDelete/{Id}")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> DeviceMapDelete(long Id)
    {
        // Deletes one map by Id after the same role gate, with action id 101 required for the
        // non-SuperAdmin role.
        try
        {
            var token = string.Empty;
            var authHeader = Request.Headers["Authorization"];

            // authHeader holds the raw header values; it is converted to a string for the prefix
            // test and the slice, with the same exact "Bearer " rule as the other actions.
            if (!string.IsNullOrEmpty(authHeader) && authHeader.ToString().StartsWith("Bearer "))
            {
                token = authHeader.ToString().Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtToken = tokenHandler.ReadJwtToken(token);
            var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;

            var userRole = UserCustomRoleIdsGetService.GetRole(userId);
            var ActionsIds = UserCustomRoleIdsGetService.GetActionIds(userId);
            if (userRole == null)
            {
                return BadRequest(JsonConvert.SerializeObject(new
                {
                    status = "0",
                    message = "Not Authorized"
                }));




            }


            if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
            {
                if (userRole == "SuperAdmin" || ActionsIds.Contains(101))
                {
                    // Ids of zero or below are rejected before touching the database, with the
                    // same reply as an unknown Id.
                    if (Id <= 0)
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "Invalid Credential"
                        }));
                    }


                    // Loads the entity so it is tracked and can be removed; null means no map has
                    // this Id.
                    var DeviceMap = context.DeviceMaps.Where(x => x.Id == Id).FirstOrDefault();


                    if (DeviceMap != null)
                    {


                        // Remove marks the loaded entity Deleted; the logger then receives the
                        // context while that deletion is still pending, and SaveChanges issues the
                        // delete.
                        context.DeviceMaps.Remove(DeviceMap);


                        // L O G I N G 
                        _loggerService.GenerateOperationsLog(context);
                        ////////////
                        context.ChangeTracker.DetectChanges();
                        context.SaveChanges();



                        return Ok(JsonConvert.SerializeObject(new
                        {
                            status = "1",
                            message = "Device Map Deleted"
                        }));

                    }
                    else
                    {
                        // No map has this Id, so nothing is removed and the reply is "Invalid
                        // Credential".
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "Invalid Credential"
                        }));
                    }




                }

                else
                {
                    // Reached when the role is Digital Monitoring And Analytics but action id 101
                    // is missing.
                    return BadRequest(JsonConvert.SerializeObject(new
                    {
                        status = "0",
                        message = "You Don't Have Permission"
                    }));
                }
            }
            else
            {
                return BadRequest(JsonConvert.SerializeObject(new
                {
                    status = "0",
                    message = "You Don't Have The Right To Access"
                }));


            }
        }
        catch (Exception ex)
        {

            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "Something Went Wrong"
            }));
        }
    }




    // view device map
    [HttpGet("DeviceMapView/{Id}")]
    [Authorize(Policy = "ApiUser")]
    public IActionResult DeviceMapView(long Id)
    {
        // Returns one map with its device id and name; action id 102 is required for the
        // non-SuperAdmin role, and unlike the other actions this one is synchronous.
        try
        {
            var token = string.Empty;
            var authHeader = Request.Headers["Authorization"];
            var tokenvalue = authHeader.ToString();

            if (!string.IsNullOrEmpty(tokenvalue) && tokenvalue.StartsWith("Bearer "))
            {
                token = tokenvalue.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtToken = tokenHandler.ReadJwtToken(token);
            var userId = jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.Sub)?.Value;

            var userRole = UserCustomRoleIdsGetService.GetRole(userId);
            var ActionsIds = UserCustomRoleIdsGetService.GetActionIds(userId);
            if (userRole == null)
            {
                return BadRequest(JsonConvert.SerializeObject(new
                {
                    status = "0",
                    message = "Not Authorized"
                }));

            }


            if (userRole == "SuperAdmin" || userRole == "Digital Monitoring And Analytics")
            {
                if (userRole == "SuperAdmin" || ActionsIds.Contains(102))
                {
                    // Same guard as the delete action: non-positive Ids are refused before any
                    // query.
                    if (Id <= 0)
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "Invalid Credential"
                        }));
                    }

                    // The projection runs as part of the database query, reaching the device
                    // through the Devices navigation, and FirstOrDefault yields null when no row
                    // has this Id; the time conversion matches DeviceMapList.
                    var DeviceMapInfo = context.DeviceMaps.Include(x=>x.Devices).Where(x => x.Id == Id).Select(x => new
                    {
                        id = x.Id,
                        lastUpdatedDateTime = x.LastUpdatedDateTime != null
             ? new DateTimeOffset(DateTime.SpecifyKind(x.LastUpdatedDateTime.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
             : (long?)null,
                        deviceid = x.Devices.Id,
                        devicename = x.Devices.Name,
                        latitude = x.Latitude,
                        longitude = x.Longitude,
                        degree = x.Degree

                    }).FirstOrDefault();






                    // A found map is returned under data with no count field.
                    if (DeviceMapInfo != null)
                    {
                        var response = new
                        {
                            status = "1",
                            data = DeviceMapInfo
                        };
                        return Ok(JsonConvert.SerializeObject(response));
                    }
                    else
                    {
                        return BadRequest(JsonConvert.SerializeObject(new
                        {
                            status = "0",
                            message = "Invalid Credential"
                        }));

                    }
                }
                else
                {
                    // Reached when the role is Digital Monitoring And Analytics but action id 102
                    // is missing.
                    return BadRequest(JsonConvert.SerializeObject(new
                    {
                        status = "0",
                        message = "You Don't Have Permission"
                    }));
                }

            }

            // Any role other than the two named above ends here.
            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "You Don't Have The Right To Access"
            }));
        }
        catch (Exception ex)
        {

            // Token and database errors alike produce this generic 400 reply.
            return BadRequest(JsonConvert.SerializeObject(new
            {
                status = "0",
                message = "Something Went Wrong"
            }));
        }
    }
}
