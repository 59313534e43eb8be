/*
 * Exposes HTTP endpoints that list, view, create, update and delete devices and the parameter and
 * custom parameter rows attached to them, plus a paged list of topic types, all read and written
 * through one injected ApplicationDbContext. Every endpoint except GetTopicTypes takes the bearer
 * token from the Authorization header, reads its sub claim, and asks UserCustomRoleIdsGetService
 * for a role name and a set of action ids. The caller must hold one of three role names, and any
 * role other than SuperAdmin must also hold the numeric action id that endpoint checks. Writes
 * hand the context to EntityOperationsLoggerService after changes are staged and before
 * SaveChanges. Device parameter creates and updates then post to a local restart endpoint. Each
 * answer is a JSON string with a status of "1" or "0", wrapped in Ok or BadRequest, and an
 * exception inside a handler's try block becomes a generic "Something Went Wrong" BadRequest.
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
using System.Net.Http;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// The [controller] token is replaced by the class name without its Controller suffix, so every
    /// route below sits under api/Device, for example api/Device/DeviceList.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class DeviceController : ControllerBase
    {

        /// <summary>
        /// All queries and all SaveChanges calls in a handler go through this one context. Entities
        /// loaded earlier in the same handler therefore stay tracked, and edits to them are written
        /// when that handler calls SaveChanges.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Each write handler passes the context to this service after staging its changes and
        /// before SaveChanges, so the pending changes are still present in the change tracker when
        /// it runs.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Turns the sub claim into a role name and a collection of action ids. Every guarded
        /// handler reads both values, then checks them in this order: a null role is refused, then
        /// the role must match one of three names, then non-SuperAdmin roles need a specific id.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// All three dependencies arrive through constructor injection. They are stored unchanged
        /// and never reassigned afterwards.
        /// </summary>
        public DeviceController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }


        /// <summary>
        /// Returns a page of topic type ids and names, optionally filtered by a substring of the
        /// name. It is the only endpoint here that relies on the ApiUser policy alone, with no role
        /// or action id check. An empty page is answered with BadRequest and "No Data Found" rather
        /// than Ok.
        /// </summary>
        [HttpGet("GetTopicTypes")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetTopicTypes([FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            try
            {
                // The query stays an IQueryable until Count and ToList run. That lets the optional
                // filter and the paging be added step by step and still run as one database query
                // each.
                IQueryable<TopicType> query = context.TopicTypes.AsQueryable();

                // A null or empty name skips the filter, so all topic types are counted and paged.
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(p => p.Name.Contains(name));
                }

                // The count is taken after filtering but before paging, so it reports every match.
                // Example: 25 matching rows with skip 20 and take 10 give totalItems 25 and 5
                // returned rows.
                var totalItems = query.Count();

                // Missing paging values default to skip 0 and take 10, which gives the first ten
                // rows.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                // Only Id and Name are selected, so the database returns just those two columns.
                var rows = query.Select(x => new { x.Id, x.Name }).ToList();

                // A skip past the last match leaves rows empty and leads to the BadRequest branch
                // below, even when totalItems is greater than zero.
                if (rows.Any())
                {
                    var dto = JsonConvert.SerializeObject(new { status = "1", totalItems, rows });
                    return Ok(dto);
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "No Data Found" });
                    return BadRequest(dto);
                }

            }
            catch (Exception)
            {
                // Any exception from the count or the query is swallowed here, and the caller
                // receives only the generic message.
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns a sorted, filtered page of devices with their broker id and name and the IsMap
        /// flag. Callers other than SuperAdmin need role "Monitoring System" or "Digital Monitoring
        /// And Analytics" plus action id 38. Unlike GetTopicTypes, an empty page is answered with
        /// Ok and status "0".
        /// </summary>
        [HttpGet("DeviceList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? brokerName, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc)
        {
            try
            {
                // The token starts out empty and stays empty when the header is missing or lacks
                // the "Bearer " prefix. ReadJwtToken then throws on the empty string, and the
                // catch answers "Something Went Wrong".
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    // The prefix is cut off by length and the rest is trimmed. For example,
                    // "Bearer abc " becomes "abc".
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token; the claims are read from its payload.
                var jwtToken = handler.ReadJwtToken(token);
                // If no sub claim exists, claimValue is null and that null is passed to both
                // service calls.
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role name and the action ids are both fetched before any check. The action
                // ids are consulted only after the role passes.
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                // A null role is answered with "Not Authorized" before the role name comparison
                // below.
                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                // Role names are compared exactly and are case sensitive. Any other role, for
                // example "Admin", goes to the "You Don't Have The Right To Access" branch.
                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    // SuperAdmin skips the action id lookup. The other two roles pass only when id
                    // 38 is present. Example: role "Monitoring System" with ids {42, 43} receives
                    // "You Don't Have Permission".
                    if (roleName == "SuperAdmin" || actionIds.Contains(38))
                    {
                        {
                            // Include loads each device's broker, which the in-memory projection
                            // below needs, because it reads x.Brokers after the rows are
                            // materialized.
                            IQueryable<Device> query = context.Devices.Include(x => x.Brokers).AsQueryable();

                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                // The global search matches a substring of either the device name
                                // or the broker name. Each of the field filters below narrows the
                                // result further with AND.
                                query = query.Where(p => p.Name.Contains(globalSearch) || p.Brokers.Name.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                query = query.Where(p => p.Name.Contains(name));
                            }
                            if (!string.IsNullOrEmpty(brokerName))
                            {
                                query = query.Where(p => p.Brokers.Name.Contains(brokerName));
                            }

                            // A missing sortDesc means ascending. The sort key is lower-cased, so
                            // "BrokerName" and "brokername" choose the same branch.
                            var sortOrder = sortDesc ?? false;
                            var loweredSortBy = sortBy?.ToLower();
                            // Only "name" and "brokername" are recognised. A null or any other
                            // value sorts by Id, so paging always runs over a defined order.
                            query = loweredSortBy switch
                            {
                                "name" => sortOrder ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name),
                                "brokername" => sortOrder ? query.OrderByDescending(p => p.Brokers.Name) : query.OrderBy(p => p.Brokers.Name),
                                _ => sortOrder ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id)
                            };

                            // This counts the filtered, sorted query before Skip and Take, so
                            // totalItems is the full match count for the pager.
                            var totalItems = query.Count();

                            // Paging runs in the database, and ToList loads the page of Device
                            // entities together with their brokers.
                            List<Device> rows = query.Skip(skip ?? 0).Take(take ?? 10).ToList();

                            // This projection runs in memory over the loaded page and flattens the
                            // broker into BrokerId and BrokerName. It is lazy, so Any and the
                            // serializer each enumerate it.
                            var rows2 = rows.Select(x => new { Id = x.Id, Name = x.Name, BrokerId = x.Brokers.Id, BrokerName = x.Brokers.Name, IsMap = x.IsMap });

                            if (rows2.Any())
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "1", totalItems, rows = rows2 });
                                return Ok(dto);
                            }
                            else
                            {
                                // An empty page, including one caused by a skip past the end,
                                // answers Ok with status "0". Callers must check status, not just
                                // the HTTP code.
                                var dto = JsonConvert.SerializeObject(new { status = "0", message = "No Data Found" });
                                return Ok(dto);
                            }
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }


            }
            catch (Exception)
            {
                // This also catches a failed token read and a failed service call, because those
                // steps run inside the same try block.
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns a sorted, filtered page of the parameter rows for one device, with their
        /// parameter, unit and topic type names. It is gated on action id 43, the same id used by
        /// all parameter and custom parameter endpoints here.
        /// </summary>
        [HttpGet("DeviceParameterList/{DeviceId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceParameterList(long DeviceId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? paramterName, [FromQuery] string? uomName, [FromQuery] string? publishTopicName, [FromQuery] string? subscribeTopicName, [FromQuery] string? topicTypeName, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc)
        {
            try
            {
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(43))
                    {
                        // The id is checked only after the role passes, so an unauthorised caller
                        // sees the role message even when the id is zero or negative.
                        if (DeviceId <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                        {
                            // The device filter is applied first, so every later filter and the
                            // count only see this device's rows. An unknown DeviceId simply yields
                            // an empty page, not an error.
                            IQueryable<DeviceParameter> query = context.DeviceParameters.Include(x => x.Uoms).Include(x => x.Parameters).Include(x => x.TopicTypes).Where(x => x.DeviceId == DeviceId).AsQueryable();
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                // The global search matches a substring of the row name, the
                                // parameter name, the unit name, the topic type name, or either
                                // topic name. Each field filter after it is combined with AND.
                                query = query.Where(p => p.Name.Contains(globalSearch) || p.Parameters.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch) || p.TopicTypes.Name.Contains(globalSearch) || p.PublishTopicName.Contains(globalSearch) || p.SubscribeTopicName.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                query = query.Where(p => p.Name.Contains(name));
                            }
                            // The query key is spelled paramterName, and clients must send it with
                            // that spelling for this filter to apply.
                            if (!string.IsNullOrEmpty(paramterName))
                            {
                                query = query.Where(p => p.Parameters.Name.Contains(paramterName));
                            }
                            if (!string.IsNullOrEmpty(uomName))
                            {
                                query = query.Where(p => p.Uoms.Name.Contains(uomName));
                            }
                            if (!string.IsNullOrEmpty(publishTopicName))
                            {
                                query = query.Where(p => p.PublishTopicName.Contains(publishTopicName));
                            }
                            if (!string.IsNullOrEmpty(subscribeTopicName))
                            {
                                query = query.Where(p => p.SubscribeTopicName.Contains(subscribeTopicName));
                            }
                            if (!string.IsNullOrEmpty(topicTypeName))
                            {
                                query = query.Where(p => p.TopicTypes.Name.Contains(topicTypeName));
                            }

                            var sortOrder = sortDesc ?? false;
                            var loweredSortBy = sortBy?.ToLower();
                            // Sort keys are compared after lower-casing and must match these
                            // spellings exactly, including "paramtername". Any other value, or no
                            // value, sorts by Id.
                            query = loweredSortBy switch
                            {
                                "name" => sortOrder ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name),
                                "paramtername" => sortOrder ? query.OrderByDescending(p => p.Parameters.Name) : query.OrderBy(p => p.Parameters.Name),
                                "uomname" => sortOrder ? query.OrderByDescending(p => p.Uoms.Name) : query.OrderBy(p => p.Uoms.Name),
                                "publishtopicname" => sortOrder ? query.OrderByDescending(p => p.PublishTopicName) : query.OrderBy(p => p.PublishTopicName),
                                "subscribetopicname" => sortOrder ? query.OrderByDescending(p => p.SubscribeTopicName) : query.OrderBy(p => p.SubscribeTopicName),
                                "topictypename" => sortOrder ? query.OrderByDescending(p => p.TopicTypes.Name) : query.OrderBy(p => p.TopicTypes.Name),
                                _ => sortOrder ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id)
                            };

                            // totalItems is counted after all filters and before paging. Example:
                            // 12 matching rows with skip 10 give totalItems 12 and a page of 2.
                            var totalItems = query.Count();

                            query = query.Skip(skip ?? 0).Take(take ?? 10);

                            // The page is materialized with its three related entities already
                            // loaded by the Include calls above.
                            List<DeviceParameter> rows = query.ToList();

                            // The null-conditional reads give null ids and names when a related
                            // row is absent, so the JSON carries nulls instead of the projection
                            // throwing.
                            var rows2 = rows.Select(x => new
                            {
                                Id = x.Id,
                                Name = x.Name,
                                ParameterId = x.Parameters?.Id,
                                ParameterName = x.Parameters?.Name,
                                UomId = x.Uoms?.Id,
                                UomName = x.Uoms?.Name,
                                UomSymbol = x.Uoms?.Symbol,
                                PublishTopicName = x.PublishTopicName,
                                SubscribeTopicName = x.SubscribeTopicName,
                                TopicType = x.TopicTypes?.Id,
                                TopicName = x.TopicTypes?.Name
                            }).ToList();

                            if (rows2.Any())
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "1", totalItems, rows = rows2 });
                                return Ok(dto);
                            }
                            else
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "0", message = "No Data Found" });
                                return Ok(dto);
                            }
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }


            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns a sorted, filtered page of one device's custom parameter rows with their custom
        /// parameter name, expression and unit. It is gated on action id 43 like the other
        /// parameter endpoints.
        /// </summary>
        [HttpGet("DeviceCustomParameterList/{DeviceId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceCustomParameterList(long DeviceId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? uomName, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc)
        {
            try
            {
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(43))
                    {
                        if (DeviceId <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                        {
                            // Both related entities are included and the rows are narrowed to the
                            // device before any optional filter is added.
                            IQueryable<DeviceCustomParameter> query = context.DeviceCustomParameters.Include(x => x.Uoms).Include(x => x.CustomParameters).Where(x => x.DeviceId == DeviceId).AsQueryable();
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                // Global search here covers only the row name and the unit name,
                                // not the custom parameter name or its expression.
                                query = query.Where(p => p.Name.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                query = query.Where(p => p.Name.Contains(name));
                            }
                            if (!string.IsNullOrEmpty(uomName))
                            {
                                query = query.Where(p => p.Uoms.Name.Contains(uomName));
                            }

                            var sortOrder = sortDesc ?? false;
                            var loweredSortBy = sortBy?.ToLower();
                            // Only "name" and "uomname" are recognised sort keys; anything else,
                            // or nothing, sorts by Id.
                            query = loweredSortBy switch
                            {
                                "name" => sortOrder ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name),
                                "uomname" => sortOrder ? query.OrderByDescending(p => p.Uoms.Name) : query.OrderBy(p => p.Uoms.Name),
                                _ => sortOrder ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id)
                            };

                            var totalItems = query.Count();

                            query = query.Skip(skip ?? 0).Take(take ?? 10);

                            // Unlike the device parameter list, this projection runs inside the
                            // database query. The related names and the expression are selected
                            // directly, without null-conditional access.
                            var rows = query.Select(x => new
                            {
                                Id = x.Id,
                                Name = x.Name,
                                CustomParameterId = x.CustomParameters.Id,
                                CustomParameterName = x.CustomParameters.Name,
                                Expression = x.CustomParameters.Expression,
                                UomId = x.Uoms.Id,
                                UomName = x.Uoms.Name,
                                UomSymbol = x.Uoms.Symbol
                            }).ToList();


                            if (rows.Any())
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "1", totalItems, rows });
                                return Ok(dto);
                            }
                            else
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "0", message = "No Data Found" });
                                return Ok(dto);
                            }
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }


            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Creates a device when the body has no Id and updates the device with that Id otherwise.
        /// Creating needs action id 39 and updating needs 40 for roles other than SuperAdmin. The
        /// body is validated before any token or role check, so an invalid body is refused even for
        /// an unauthorised caller.
        /// </summary>
        [HttpPost("DeviceCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceCreate([FromBody] DeviceDto DeviceDto)
        {
            DeviceDto.DeviceDtoValidator validator = new DeviceDto.DeviceDtoValidator();
            // Validation runs outside the try block, so an exception thrown here is not turned
            // into the generic message.
            var validationResult = validator.Validate(DeviceDto);
            if (validationResult.IsValid)
            {
                try
                {
                    // Normalises IsMap so a null or false value is stored as false. Only an
                    // explicit true keeps the device marked.
                    if (DeviceDto.IsMap != true)
                    {
                        DeviceDto.IsMap = false;
                    }
                    // A null Id selects the create path. Any other value, including 0, goes to the
                    // update path and is looked up there.
                    if (DeviceDto.Id == null)
                    {
                        {
                            string token = string.Empty;
                            string header = Request.Headers["Authorization"];

                            if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                            {
                                token = header.Substring("Bearer ".Length).Trim();
                            }

                            var handler = new JwtSecurityTokenHandler();
                            var jwtToken = handler.ReadJwtToken(token);
                            var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                            var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                            var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                            if (roleName == null)
                            {
                                var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                                return BadRequest(ddtolog);
                            }


                            if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                            {
                                if (roleName == "SuperAdmin" || actionIds.Contains(39))
                                {
                                    {
                                        // The new device takes only Name, BrokerId and IsMap from
                                        // the body. Its Id is assigned when SaveChanges inserts
                                        // it.
                                        var Device = new Device { Name = DeviceDto.Name, BrokerId = DeviceDto.BrokerId, IsMap= DeviceDto.IsMap };
                                        context.Devices.Add(Device);
                                        // DetectChanges runs before the logger so the added entity
                                        // is recorded as pending when the logger reads the
                                        // context. SaveChanges follows, and Device.Id holds the
                                        // generated key afterwards.
                                        context.ChangeTracker.DetectChanges();
                                        _loggerService.GenerateOperationsLog(context);
                                        context.SaveChanges();
                                        // The response returns the new Id, which the client can
                                        // use with DeviceView or the parameter endpoints.
                                        var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Created", Id = Device.Id });
                                        return Ok(result);
                                    }
                                }
                                else
                                {
                                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                                    return BadRequest(dto);
                                }
                            }
                            else
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                                return BadRequest(dto);
                            }
                        }
                    }
                    else
                    {

                        string token = string.Empty;
                        string header = Request.Headers["Authorization"];

                        if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                        {
                            token = header.Substring("Bearer ".Length).Trim();
                        }

                        var handler = new JwtSecurityTokenHandler();
                        var jwtToken = handler.ReadJwtToken(token);
                        var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                        var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                        if (roleName == null)
                        {
                            var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                            return BadRequest(ddtolog);
                        }


                        if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                        {
                            if (roleName == "SuperAdmin" || actionIds.Contains(40))
                            {

                                // The update loads the existing tracked device first. An Id that
                                // matches no row goes to the "Invalid Credential" branch instead
                                // of inserting.
                                var Device = context.Devices.Where(x=>x.Id == DeviceDto.Id).FirstOrDefault();
                                if (Device != null)
                                {
                                    // Name, BrokerId and the normalised IsMap overwrite the stored
                                    // values. No other column is changed.
                                    Device.Name = DeviceDto.Name;
                                    Device.BrokerId = DeviceDto.BrokerId;
                                    Device.IsMap = DeviceDto.IsMap;
                                    // The entity is already tracked by the query above. Update
                                    // marks it modified, so SaveChanges writes all of its
                                    // properties.
                                    context.Devices.Update(Device);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Updated", Id = Device.Id });
                                    return Ok(result);
                                }
                                else
                                {
                                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                                    return BadRequest(dto);
                                }
                            }
                            else
                            {
                                var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                                return BadRequest(dto);
                            }
                        }
                        else
                        {
                            var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                            return BadRequest(dto);
                        }

                    }
                }
                catch
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                    return BadRequest(dto);
                }
            }
            else
            {
                // Only the first validation error is returned, even when the validator reports
                // several.
                var validationError = validationResult.Errors.FirstOrDefault();
                var dto1 = JsonConvert.SerializeObject(new { status = "0", message = validationError.ErrorMessage });
                return BadRequest(dto1);
            }

        }

        /// <summary>
        /// Creates or updates one device parameter row, selected by whether Id is null. It is gated
        /// on action id 43 for both paths. After saving, it calls a local restart endpoint before
        /// answering.
        /// </summary>
        [HttpPost("DeviceParameterCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceParameterCreateUpdate([FromBody] DeviceParameterDto DeviceParameterDto)
        {
            // The parameter's ParameterTypeId is looked up before validation and passed to the
            // validator, so the rules can depend on the chosen parameter. An unknown ParameterId
            // yields the default value of that column's type.
            var type = context.Parameters.Where(x => x.Id == DeviceParameterDto.ParameterId).Select(x => x.ParameterTypeId).FirstOrDefault();
            // Validation, and the lookup above it, run outside the try block, so exceptions raised
            // there are not caught by this handler.
            DeviceParameterDto.DeviceParameterDtoValidator validator = new DeviceParameterDto.DeviceParameterDtoValidator(type);
            var validationResult = validator.Validate(DeviceParameterDto);
            if (validationResult.IsValid)
            {
                try
                {
                    string token = string.Empty;
                    string header = Request.Headers["Authorization"];

                    if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                    {
                        token = header.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    var jwtToken = handler.ReadJwtToken(token);
                    var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                    var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                    if (roleName == null)
                    {
                        var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                        return BadRequest(ddtolog);
                    }


                    if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                    {
                        if (roleName == "SuperAdmin" || actionIds.Contains(43))
                        {
                            if (DeviceParameterDto.Id == null)
                            {
                                // The topic names are stored according to TopicTypeId. The publish
                                // name is kept only for 1 or 3 and the subscribe name only for 2
                                // or 3. Example: type 2 with both names sent stores a null publish
                                // name and the subscribe name. A value outside 1 to 3 stores both
                                // as null.
                                var DeviceParameter = new DeviceParameter { DeviceId = DeviceParameterDto.DeviceId, Name = DeviceParameterDto.Name, ParameterId = DeviceParameterDto.ParameterId, UomId = DeviceParameterDto.UomId, PublishTopicName = DeviceParameterDto.TopicTypeId == 1 || DeviceParameterDto.TopicTypeId == 3 ? DeviceParameterDto.PublishTopicName : null, SubscribeTopicName = DeviceParameterDto.TopicTypeId == 2 || DeviceParameterDto.TopicTypeId == 3 ? DeviceParameterDto.SubscribeTopicName : null, TopicTypeId = DeviceParameterDto.TopicTypeId };
                                context.DeviceParameters.Add(DeviceParameter);
                                // Changes are detected before logging so the new row is part of
                                // the pending changes passed to the logger. It is saved in the
                                // next step.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                // The POST sends no body and is awaited before the response. If it
                                // throws, the row is already saved but the catch answers
                                // "Something Went Wrong".
                                using (var client = new HttpClient())
                                {
                                    await client.PostAsync("http://localhost:5003/restart-hosted", null);

                                    var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Parameter Created", Id = DeviceParameter.Id });
                                    return Ok(result);
                                }
                            }
                            else
                            {
                                // The existing row is loaded by Id and stays tracked. A missing
                                // row answers "Invalid Credential" and nothing is written.
                                var DeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameterDto.Id).FirstOrDefault();
                                if (DeviceParameter != null)
                                {
                                    // DeviceId is overwritten as well, so an update can move the
                                    // row to another device.
                                    DeviceParameter.DeviceId = DeviceParameterDto.DeviceId;
                                    DeviceParameter.Name = DeviceParameterDto.Name;
                                    DeviceParameter.ParameterId = DeviceParameterDto.ParameterId;
                                    DeviceParameter.UomId = DeviceParameterDto.UomId;
                                    // The same TopicTypeId rule as on create is reapplied, so
                                    // changing the type clears a topic name the new type does not
                                    // keep.
                                    DeviceParameter.PublishTopicName = DeviceParameterDto.TopicTypeId == 1 || DeviceParameterDto.TopicTypeId == 3 ? DeviceParameterDto.PublishTopicName : null;
                                    DeviceParameter.SubscribeTopicName = DeviceParameterDto.TopicTypeId == 2 || DeviceParameterDto.TopicTypeId == 3 ? DeviceParameterDto.SubscribeTopicName : null;
                                    DeviceParameter.TopicTypeId = DeviceParameterDto.TopicTypeId;
                                    context.DeviceParameters.Update(DeviceParameter);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();

                                    // The local restart call is made after the update as well, and
                                    // it runs only once SaveChanges has succeeded.
                                    using (var client = new HttpClient())
                                    {
                                        await client.PostAsync("http://localhost:5003/restart-hosted", null);

                                        var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Parameter Updated", Id = DeviceParameter.Id });
                                        return Ok(result);
                                    }
                                }
                                else
                                {
                                    var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                                    return BadRequest(invalidrecordstatus);
                                }
                            }
                        }
                        else
                        {
                            var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                            return BadRequest(dto);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                        return BadRequest(dto);
                    }

                }
                catch
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                    return BadRequest(dto);
                }
            }
            else
            {
                var validationError = validationResult.Errors.FirstOrDefault();
                var dto1 = JsonConvert.SerializeObject(new { status = "0", message = validationError.ErrorMessage });
                return BadRequest(dto1);
            }

        }

        /// <summary>
        /// Creates or updates one custom parameter row for a device, selected by whether Id is
        /// null, and is gated on action id 43. Unlike device parameters, no restart call follows
        /// the save.
        /// </summary>
        [HttpPost("DeviceCustomParameterCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceCustomParameterCreateUpdate([FromBody] DeviceCustomParameterDto DeviceCustomParameterDto)
        {
            DeviceCustomParameterDto.DeviceCustomParameterDtoValidator validator = new DeviceCustomParameterDto.DeviceCustomParameterDtoValidator();
            var validationResult = validator.Validate(DeviceCustomParameterDto);
            if (validationResult.IsValid)
            {
                try
                {
                    string token = string.Empty;
                    string header = Request.Headers["Authorization"];

                    if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                    {
                        token = header.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    var jwtToken = handler.ReadJwtToken(token);
                    var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                    var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                    if (roleName == null)
                    {
                        var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                        return BadRequest(ddtolog);
                    }


                    if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                    {
                        if (roleName == "SuperAdmin" || actionIds.Contains(43))
                        {
                            if (DeviceCustomParameterDto.Id == null)
                            {
                                // The unit is not taken from the body. It is copied from the
                                // referenced custom parameter's UomId, and an unknown
                                // CustomParameterId yields that column's default value.
                                var uom = context.CustomParameters.Where(x => x.Id == DeviceCustomParameterDto.CustomParameterId).Select(x=>x.UomId).FirstOrDefault();
                                // The row receives DeviceId, Name and CustomParameterId from the
                                // body and the looked-up unit. Its own Id is set when SaveChanges
                                // inserts it.
                                var DeviceParameter = new DeviceCustomParameter { DeviceId = DeviceCustomParameterDto.DeviceId, Name = DeviceCustomParameterDto.Name, CustomParameterId = DeviceCustomParameterDto.CustomParameterId, UomId = uom };
                                context.DeviceCustomParameters.Add(DeviceParameter);
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();
                                var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Custom Parameter Created", Id = DeviceParameter.Id });
                                return Ok(result);
                            }
                            else
                            {
                                // The update first checks that the row exists, and only then looks
                                // up the unit. A missing row answers "Invalid Credential" without
                                // that second query.
                                var DeviceParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameterDto.Id).FirstOrDefault();
                                if (DeviceParameter != null)
                                {
                                    // The unit is fetched again on each update, so a row that
                                    // points to a different custom parameter also takes that
                                    // parameter's unit.
                                    var uom = context.CustomParameters.Where(x => x.Id == DeviceCustomParameterDto.CustomParameterId).Select(x => x.UomId).FirstOrDefault();
                                    DeviceParameter.DeviceId = DeviceCustomParameterDto.DeviceId;
                                    DeviceParameter.Name = DeviceCustomParameterDto.Name;
                                    DeviceParameter.CustomParameterId = DeviceCustomParameterDto.CustomParameterId;
                                    DeviceParameter.UomId = uom;
                                    context.DeviceCustomParameters.Update(DeviceParameter);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Custom Parameter Updated", Id = DeviceParameter.Id });
                                    return Ok(result);
                                }
                                else
                                {
                                    var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                                    return BadRequest(invalidrecordstatus);
                                }
                            }
                        }
                        else
                        {
                            var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                            return BadRequest(dto);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                        return BadRequest(dto);
                    }

                }
                catch
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                    return BadRequest(dto);
                }
            }
            else
            {
                var validationError = validationResult.Errors.FirstOrDefault();
                var dto1 = JsonConvert.SerializeObject(new { status = "0", message = validationError.ErrorMessage });
                return BadRequest(dto1);
            }

        }

        /// <summary>
        /// Deletes a device together with all of its parameter and custom parameter rows in one
        /// SaveChanges. It answers an HTTP GET and needs action id 41 for roles other than
        /// SuperAdmin.
        /// </summary>
        [HttpGet("DeviceDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceDelete(long Id)
        {
            try
            {

                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(41))
                    {
                        // Zero and negative ids are refused before any query. A positive id that
                        // matches no device falls out of the block below to the second "Invalid
                        // Credential" answer.
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                        {
                            var Device = context.Devices.Where(x => x.Id == Id).FirstOrDefault();
                            if (Device != null)
                            {
                                // The child rows of both kinds are loaded into the context so that
                                // RemoveRange can mark them deleted together with the device.
                                var parameters = context.DeviceParameters.Where(x => x.DeviceId == Device.Id).ToList();
                                var customParameters = context.DeviceCustomParameters.Where(x => x.DeviceId == Device.Id).ToList();
                                // Children are marked before the device, and all three removals
                                // are sent in the single SaveChanges below. If it fails, none of
                                // the rows is deleted.
                                context.DeviceParameters.RemoveRange(parameters);
                                context.DeviceCustomParameters.RemoveRange(customParameters);
                                context.Devices.Remove(Device);
                                // Remove already marks the entries as Deleted, so they are pending
                                // when the logger receives the context, even though DetectChanges
                                // runs after it.
                                _loggerService.GenerateOperationsLog(context);
                                context.ChangeTracker.DetectChanges();
                                context.SaveChanges();
                                var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Deleted" });
                                return Ok(result);
                            }
                        }
                        // Reached only when the id is positive but no device has it. The earlier
                        // early return covers non-positive ids.
                        var invalidrecordstatus1 = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                        return BadRequest(invalidrecordstatus1);
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Deletes one device parameter row by its own id. It uses action id 43 and, unlike the
        /// device parameter create and update, makes no restart call.
        /// </summary>
        [HttpGet("DeviceParameterDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceParameterDelete(long Id)
        {
            try
            {

                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(43))
                    {
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                        // The row is loaded so Remove has a tracked entity. An unknown id answers
                        // "Invalid Credential".
                        var parameter = context.DeviceParameters.Where(x=>x.Id == Id).FirstOrDefault();
                        if (parameter != null)
                        {
                            context.DeviceParameters.Remove(parameter);
                            // The logger receives the context while the removal is pending, and
                            // SaveChanges then deletes the row.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();
                            var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Parameter Deleted"});
                            return Ok(result);
                        }
                        else
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Deletes one custom parameter row by its own id, with the same checks and order as
        /// DeviceParameterDelete.
        /// </summary>
        [HttpGet("DeviceCustomParameterDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> DeviceCustomParameterDelete(long Id)
        {
            try
            {

                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(43))
                    {
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                        // The row is looked up by its own id and not by device, so the caller does
                        // not need to pass the device id.
                        var parameter = context.DeviceCustomParameters.Where(x=>x.Id == Id).FirstOrDefault();
                        if (parameter != null)
                        {
                            // The removal is pending when the logger runs and is written by the
                            // SaveChanges that follows.
                            context.DeviceCustomParameters.Remove(parameter);
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();
                            var result = JsonConvert.SerializeObject(new { status = "1", message = "Device Custom Parameter Deleted" });
                            return Ok(result);
                        }
                        else
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns one device's id, name, broker id, broker name and IsMap flag. It is synchronous
        /// and needs action id 42 for roles other than SuperAdmin.
        /// </summary>
        [HttpGet("DeviceView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult DeviceView(long Id)
        {
            try
            {
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(42))
                    {
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }

                        // The projection runs in the database and returns one flat row.
                        // FirstOrDefault gives null for an unknown id, which is answered below as
                        // "Invalid Credential".
                        var row = context.Devices.Include(x=>x.Brokers).Where(x=>x.Id==Id).Select(x => new {x.Id, x.Name, x.BrokerId, BrokerName = x.Brokers.Name, x.IsMap }).FirstOrDefault();
                        if (row != null)
                        {
                            // The row is wrapped under data, unlike the list endpoints that use
                            // totalItems and rows.
                            var result = JsonConvert.SerializeObject(new { status = "1", data = row });
                            return Ok(result);                           
                        }
                        else
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns one device parameter row with its parameter, unit and topic type details. It
        /// uses action id 43 like the parameter list.
        /// </summary>
        [HttpGet("DeviceParameterView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult DeviceParameterView(long Id)
        {
            try
            {
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(43))
                    {
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }

                        // UomId is cast to long?, so a row without a unit gives null in the JSON
                        // instead of failing when the result is materialized.
                        var row = context.DeviceParameters.Include(x=>x.Parameters).Include(x=>x.Uoms).Include(x=>x.TopicTypes).Where(x=>x.Id==Id).Select(x => new { x.Id, x.Name, x.ParameterId, ParameterName=x.Parameters.Name, UomId = (long?)x.Uoms.Id, UomName = x.Uoms.Name, UomSymbol=x.Uoms.Symbol, x.PublishTopicName, x.SubscribeTopicName, TopicType = x.TopicTypes.Id, TopicName = x.TopicTypes.Name
                        }).FirstOrDefault();
                        if (row != null)
                        {
                            var result = JsonConvert.SerializeObject(new { status = "1", data = row });
                            return Ok(result);                           
                        }
                        else
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns one custom parameter row with the custom parameter's name and expression and its
        /// unit. It is gated on action id 43.
        /// </summary>
        [HttpGet("DeviceCustomParameterView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult DeviceCustomParameterView(long Id)
        {
            try
            {
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(43))
                    {
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }

                        // Selects the same fields as DeviceCustomParameterList for a single row. A
                        // missing id gives null and the "Invalid Credential" answer.
                        var row = context.DeviceCustomParameters.Include(x=>x.Uoms).Include(x=>x.CustomParameters).Where(x=>x.Id==Id).Select(x => new { x.Id, x.Name, CustomParameterId = x.CustomParameters.Id, CustomParameterName=x.CustomParameters.Name, x.CustomParameters.Expression, UomId = x.Uoms.Id, UomName = x.Uoms.Name, UomSymbol=x.Uoms.Symbol}).FirstOrDefault();
                        if (row != null)
                        {
                            var result = JsonConvert.SerializeObject(new { status = "1", data = row });
                            return Ok(result);                           
                        }
                        else
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }

        /// <summary>
        /// Returns one device with its broker and the nested lists of its parameter and custom
        /// parameter rows in a single response. It is gated on action id 42, the same id as
        /// DeviceView.
        /// </summary>
        [HttpGet("DeviceCompleteView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult DeviceCompleteView(long Id)
        {
            try
            {
                string token = string.Empty;
                string header = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer "))
                {
                    token = header.Substring("Bearer ".Length).Trim();
                }

                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var claimValue = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var roleName = UserCustomRoleIdsGetService.GetRole(claimValue);
                var actionIds = this.UserCustomRoleIdsGetService.GetActionIds(claimValue);


                if (roleName == null)
                {
                    var ddtolog = JsonConvert.SerializeObject(new { status = "0", message = "Not Authorized" });
                    return BadRequest(ddtolog);
                }


                if (roleName == "SuperAdmin" || roleName == "Monitoring System" || roleName == "Digital Monitoring And Analytics")
                {
                    if (roleName == "SuperAdmin" || actionIds.Contains(42))
                    {
                        if (Id <= 0)
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }

                        // One query projects the device and two nested lists whose entries match
                        // the fields of DeviceParameterView and DeviceCustomParameterView. A
                        // device without rows gets empty lists, and an unknown id gets null, which
                        // leads to "Invalid Credential".
                        var row = context.Devices.Include(x=>x.Brokers).Include(x=>x.DeviceParameters).ThenInclude(x=>x.Uoms).Include(x=>x.DeviceParameters).ThenInclude(x=>x.Parameters).Include(x=>x.DeviceParameters).ThenInclude(x=>x.TopicTypes).Include(x=>x.DeviceCustomParameters).ThenInclude(x=>x.Uoms).Include(x=>x.DeviceCustomParameters).ThenInclude(x=>x.CustomParameters).Where(x => x.Id == Id).Select(x => new { x.Id, x.Name, BrokerId = x.Brokers.Id, BrokerName = x.Brokers.Name, x.IsMap, DeviceParameters = x.DeviceParameters.Select(x => new { x.Id, x.Name, x.ParameterId, ParameterName = x.Parameters.Name, UomId = (long?)x.Uoms.Id, UomName = x.Uoms.Name, UomSymbol = x.Uoms.Symbol, x.PublishTopicName, x.SubscribeTopicName, TopicType = x.TopicTypes.Id, TopicName = x.TopicTypes.Name }).ToList(), DeviceCustomParameters = x.DeviceCustomParameters.Select(x => new { x.Id, x.Name, CustomParameterId = x.CustomParameters.Id, CustomParameterName = x.CustomParameters.Name, x.CustomParameters.Expression, UomId = x.Uoms.Id, UomName = x.Uoms.Name, UomSymbol = x.Uoms.Symbol }).ToList() }).FirstOrDefault();
                        if (row != null)
                        {
                            // The whole nested object is serialized under data, so clients read
                            // the device fields and both lists from a single response.
                            var result = JsonConvert.SerializeObject(new { status = "1", data = row });
                            return Ok(result);
                        }
                        else
                        {
                            var invalidrecordstatus = JsonConvert.SerializeObject(new { status = "0", message = "Invalid Credential" });
                            return BadRequest(invalidrecordstatus);
                        }
                    }
                    else
                    {
                        var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have Permission" });
                        return BadRequest(dto);
                    }
                }
                else
                {
                    var dto = JsonConvert.SerializeObject(new { status = "0", message = "You Don't Have The Right To Access" });
                    return BadRequest(dto);
                }
            }
            catch (Exception)
            {
                var dto = JsonConvert.SerializeObject(new { status = "0", message = "Something Went Wrong" });
                return BadRequest(dto);
            }
        }
    }
}
