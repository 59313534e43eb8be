/*
 * Serves HTTP endpoints that list, create or update, delete and view ForecastingModel rows through
 * ApplicationDbContext. Each action, once any body validation has passed, reads the "sub" claim
 * from the Bearer token and asks UserCustomRoleIdsGetService for that user's role and numeric
 * action ids. It proceeds only for SuperAdmin, or for the "Digital Monitoring And Analytics" role
 * when its ids contain the number that action checks. Writes hand the context to
 * EntityOperationsLoggerService before SaveChanges. Every response body is a Newtonsoft-serialized
 * JSON string whose Id field is "1" on success and "0" on failure, and last-trained times travel
 * as Unix milliseconds read as UTC.
 */
using FluentValidation;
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

namespace PharmaApi.Controllers.Setting
{
    /// <summary>
    /// Action routes resolve to api/ForecastingModel/ followed by each action's own path;
    /// authorization is set per action through the "ApiUser" policy rather than on the class.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ForecastingModelController: ControllerBase
    {
        /// <summary>
        /// Used for every query and write; its change tracker is also what the operations logger is
        /// given before each save.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Maps a user id, taken from the token's "sub" claim, to a role name and to a collection
        /// of action ids; both are fetched before any permission check runs.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        /// <summary>
        /// Receives the whole context just before SaveChanges in the create, update and delete
        /// paths, while the pending entries still carry their Added, Modified or Deleted state.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;

        public ForecastingModelController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            // The field and the parameter share the name UserCustomRoleIdsGetService, so the this.
            // qualifier is what assigns the field instead of the parameter to itself.
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Builds one database query from the optional filters, counts it, pages it and projects
        /// it. All supplied filters are combined with AND, each text filter is a substring match,
        /// and globalSearch on its own matches when any of five columns contains it.
        /// </summary>
        [HttpGet("ForecastingModelList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ForecastingModelList([FromQuery] string? globalSearch, [FromQuery] long? lastTrainedTime, [FromQuery] string? name, [FromQuery] string? modelType, [FromQuery] string? featureType, [FromQuery] string? dataDurationType, [FromQuery] string? configuration, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            try
            {
                // When the header is missing or lacks the "Bearer " prefix, jwt stays empty,
                // ReadJwtToken throws, and the catch below answers "Something Went Wrong".
                string jwt = string.Empty;
                string a = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(a) && a.StartsWith("Bearer "))
                {
                    jwt = a.Substring("Bearer ".Length).Trim();
                }
                // ReadJwtToken parses the compact token into header and claims; only the "sub"
                // claim is read here, and a token without it gives a null id.
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken data = tokenHandler.ReadJwtToken(jwt);
                var id = data.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var role = UserCustomRoleIdsGetService.GetRole(id);
                var ids = UserCustomRoleIdsGetService.GetActionIds(id);
                // A null role ends the request with "Not Authorized"; a known role outside the two
                // accepted below gets "You Don't Have The Right To Access" instead.
                if (role == null)
                {
                    var errorResponse = new { Id = "0", Message = "Not Authorized" };
                    string json2 = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json2);
                }
                // Two-level gate: SuperAdmin passes straight through, while the other accepted
                // role also needs 49 among its action ids. Example: that role with ids {50, 51}
                // gets "You Don't Have Permission".
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || ids.Contains(49))
                    {
                        // AsQueryable keeps the filters, ordering and paging composed into
                        // deferred queries; nothing reaches the database until Count and ToList
                        // run.
                        var datas = context.ForecastingModels.AsQueryable();
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            // globalSearch ORs five columns, and the result is still ANDed with
                            // the specific filters below. Example: globalSearch "lstm" together
                            // with name "daily" keeps only rows matching both.
                            datas = datas.Where(p => p.Name.Contains(globalSearch) || p.ModelType.Contains(globalSearch) || p.FeatureType.Contains(globalSearch) || p.DataDurationType.Contains(globalSearch) || p.Configuration.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            datas = datas.Where(p => p.Name.Contains(name));
                        }
                        if (!string.IsNullOrEmpty(modelType))
                        {
                            datas = datas.Where(p => p.ModelType.Contains(modelType));
                        }
                        if (!string.IsNullOrEmpty(featureType))
                        {
                            datas = datas.Where(p => p.FeatureType.Contains(featureType));
                        }
                        if (!string.IsNullOrEmpty(dataDurationType))
                        {
                            datas = datas.Where(p => p.DataDurationType.Contains(dataDurationType));
                        }
                        if (!string.IsNullOrEmpty(configuration))
                        {
                            datas = datas.Where(p => p.Configuration.Contains(configuration));
                        }
                        // lastTrainedTime is milliseconds since the Unix epoch, turned into a UTC
                        // DateTime and cut to its date, so every row trained on that calendar day
                        // matches whatever its time of day. Example: 90,000,000 ms is 25 hours
                        // past the epoch; Date drops the extra hour and keeps midnight of the
                        // second day.
                        if (lastTrainedTime.HasValue)
                        {
                            DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            time = time.AddMilliseconds((long)lastTrainedTime);
                            DateTime lastTrainedTimeDate = time.Date;
                            datas = datas.Where(p => p.LastTrainedTime!.Value.Date == lastTrainedTimeDate);
                        }
                        // A missing sortDesc means ascending order.
                        bool desc = sortDesc ?? false;
                        // sortBy is compared in lower case, so "ModelType" and "modeltype" are the
                        // same; null or an unknown name falls through to ordering by Id, so paging
                        // always runs over a defined order.
                        datas = sortBy?.ToLower() switch
                        {
                            "name" => desc ? datas.OrderByDescending(p => p.Name) : datas.OrderBy(p => p.Name),
                            "modeltype" => desc ? datas.OrderByDescending(p => p.ModelType) : datas.OrderBy(p => p.ModelType),
                            "featuretype" => desc ? datas.OrderByDescending(p => p.FeatureType) : datas.OrderBy(p => p.FeatureType),
                            "datadurationtype" => desc ? datas.OrderByDescending(p => p.DataDurationType) : datas.OrderBy(p => p.DataDurationType),
                            "configuration" => desc ? datas.OrderByDescending(p => p.Configuration) : datas.OrderBy(p => p.Configuration),
                            "lasttrainedtime" => desc ? datas.OrderByDescending(p => p.LastTrainedTime) : datas.OrderBy(p => p.LastTrainedTime),
                            _ => desc ? datas.OrderByDescending(p => p.Id) : datas.OrderBy(p => p.Id),
                        };

                        // Count runs on the filtered query before Skip and Take, so total is the
                        // number of matches across all pages. Example: 35 matches with skip 30 and
                        // take 10 give total 35 and five rows.
                        int count = datas.Count();
                        // Without paging parameters the first ten rows are returned.
                        datas = datas.Skip(skip ?? 0).Take(take ?? 10);
                        
                        // SpecifyKind marks the stored value as UTC before it becomes a
                        // DateTimeOffset; a DateTime of another kind would instead be shifted by
                        // the server's local offset. Epoch plus milliseconds is also how create
                        // and update store the value, so a sent time reads back as the same Unix
                        // milliseconds.
                        var resdatas = datas.Select(x => new
                        {
                            x.Id,
                            LastTrainedTime = x.LastTrainedTime != null ? ((DateTimeOffset)DateTime.SpecifyKind(x.LastTrainedTime.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds() : (long?)null,
                            x.Name,
                            x.ModelType,
                            x.FeatureType,
                            x.DataDurationType,
                            x.Configuration,
                        }).ToList();

                        // An empty page still returns 200 with Id "0" and "No Data Found", whereas
                        // permission failures return 400. This also happens when skip passes the
                        // last match while total is positive.
                        if (resdatas.Any())
                        {
                            var successResponse1 = new { Id = "1", total = count, data = resdatas };
                            string json2 = JsonConvert.SerializeObject(successResponse1);
                            return Ok(json2);
                        }
                        else
                        {
                            var errorResponse1 = new { Id = "0", Message = "No Data Found" };
                            string json2 = JsonConvert.SerializeObject(errorResponse1);
                            return Ok(json2);
                        }
                    }
                    else
                    {
                        var errorResponse = new { Id = "0", Message = "You Don't Have Permission" };
                        string json = JsonConvert.SerializeObject(errorResponse);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var errorResponse = new { Id = "0", Message = "You Don't Have The Right To Access" };
                    string json = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json);
                }
            }
            catch (Exception)
            {
                var errorResponse = new { Id = "0", Message = "Something Went Wrong" };
                string json = JsonConvert.SerializeObject(errorResponse);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// A null Id in the body creates a row and any other Id updates one; create checks action
        /// id 50 and update checks 51. Validation runs first, so an invalid body is rejected before
        /// the token is read or the role service is consulted.
        /// </summary>
        [HttpPost("ForecastingModelCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ForecastingModelCreateUpdate([FromBody] ForecastingModelDto ForecastingModelDto)
        {
            // The validator type is nested inside the DTO; on failure only its first error message
            // is sent back.
            var validator = new ForecastingModelDto.ForecastingModelDtoValidator();
            var validationResult = validator.Validate(ForecastingModelDto);

            if (validationResult.IsValid)
            {
                try
                {
                    if (ForecastingModelDto.Id == null)
                    {
                        string jwt = string.Empty;
                        string a = Request.Headers["Authorization"].ToString();
                        if (!string.IsNullOrEmpty(a) && a.StartsWith("Bearer "))
                        {
                            jwt = a.Substring("Bearer ".Length).Trim();
                        }
                        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                        JwtSecurityToken data = tokenHandler.ReadJwtToken(jwt);
                        var id = data.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                        var role = UserCustomRoleIdsGetService.GetRole(id);
                        var ids = UserCustomRoleIdsGetService.GetActionIds(id);
                        if (role == null)
                        {
                            var errorResponse = new { Id = "0", Message = "Not Authorized" };
                            string json2 = JsonConvert.SerializeObject(errorResponse);
                            return BadRequest(json2);
                        }
                        if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                        {
                            if (role == "SuperAdmin" || ids.Contains(50))
                            {
                                // The body's LastTrainedTime is Unix milliseconds added to the UTC
                                // epoch. Example: 1,000 gives one second past the epoch, with kind
                                // UTC.
                                DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                time = time.AddMilliseconds((double)ForecastingModelDto.LastTrainedTime!);

                                var newdata = new ForecastingModel
                                {
                                    LastTrainedTime = time,
                                    Name = ForecastingModelDto.Name,
                                    ModelType = ForecastingModelDto.ModelType,
                                    FeatureType = ForecastingModelDto.FeatureType,
                                    DataDurationType = ForecastingModelDto.DataDurationType,
                                    Configuration = ForecastingModelDto.Configuration,
                                };
                                // Add, DetectChanges, logger, SaveChanges: the logger sees the new
                                // entity in the Added state, which SaveChanges would reset to
                                // Unchanged.
                                context.ForecastingModels.Add(newdata);
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();
                                // DataId is read after SaveChanges, which is when EF Core writes a
                                // store-generated key back into newdata.
                                var successResponse1 = new { Id = "1", Message = "ForecastingModel Created", DataId = newdata.Id };
                                string json2 = JsonConvert.SerializeObject(successResponse1);
                                return Ok(json2);
                            }
                            else
                            {
                                var errorResponse = new { Id = "0", Message = "You Don't Have Permission" };
                                string json = JsonConvert.SerializeObject(errorResponse);
                                return BadRequest(json);
                            }
                        }
                        else
                        {
                            var errorResponse = new { Id = "0", Message = "You Don't Have The Right To Access" };
                            string json = JsonConvert.SerializeObject(errorResponse);
                            return BadRequest(json);
                        }
                    }
                    else
                    {
                        string jwt = string.Empty;
                        string a = Request.Headers["Authorization"].ToString();
                        if (!string.IsNullOrEmpty(a) && a.StartsWith("Bearer "))
                        {
                            jwt = a.Substring("Bearer ".Length).Trim();
                        }
                        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                        JwtSecurityToken data = tokenHandler.ReadJwtToken(jwt);
                        var id = data.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                        var role = UserCustomRoleIdsGetService.GetRole(id);
                        var ids = UserCustomRoleIdsGetService.GetActionIds(id);
                        if (role == null)
                        {
                            var errorResponse = new { Id = "0", Message = "Not Authorized" };
                            string json2 = JsonConvert.SerializeObject(errorResponse);
                            return BadRequest(json2);
                        }
                        if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                        {
                            if (role == "SuperAdmin" || ids.Contains(51))
                            {
                                // The row is loaded by this context, so it is tracked and edited
                                // in place; every editable field is overwritten from the body, so
                                // the client has to send the whole record.
                                var updatedata = context.ForecastingModels.Where(x => x.Id == ForecastingModelDto.Id).FirstOrDefault();
                                if (updatedata != null)
                                {
                                    DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                    time = time.AddMilliseconds((double)ForecastingModelDto.LastTrainedTime!);
                                    updatedata.LastTrainedTime = time;
                                    updatedata.Name = ForecastingModelDto.Name;
                                    updatedata.ModelType = ForecastingModelDto.ModelType;
                                    updatedata.FeatureType = ForecastingModelDto.FeatureType;
                                    updatedata.DataDurationType = ForecastingModelDto.DataDurationType;
                                    updatedata.Configuration = ForecastingModelDto.Configuration;
                                    // Update marks the entity Modified with all of its properties,
                                    // so SaveChanges writes every column and the logger sees them
                                    // all as changed.
                                    context.ForecastingModels.Update(updatedata);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var successResponse1 = new { Id = "1", Message = "ForecastingModel Updated", DataId = updatedata.Id };
                                    string json2 = JsonConvert.SerializeObject(successResponse1);
                                    return Ok(json2);
                                }
                                else
                                {
                                    // An Id that matches no row returns 400 "Invalid Credential",
                                    // the same message delete and view use for unknown ids.
                                    var errorResponse = new { Id = "0", Message = "Invalid Credential" };
                                    string json = JsonConvert.SerializeObject(errorResponse);
                                    return BadRequest(json);
                                }
                            }
                            else
                            {
                                var errorResponse = new { Id = "0", Message = "You Don't Have Permission" };
                                string json = JsonConvert.SerializeObject(errorResponse);
                                return BadRequest(json);
                            }
                        }
                        else
                        {
                            var errorResponse = new { Id = "0", Message = "You Don't Have The Right To Access" };
                            string json = JsonConvert.SerializeObject(errorResponse);
                            return BadRequest(json);
                        }
                    }
                }
                catch
                {
                    // Reached by any exception in either branch, including token parsing and
                    // SaveChanges; nothing is saved if SaveChanges itself failed.
                    var errorResponse = new { Id = "0", Message = "Something Went Wrong" };
                    string json = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json);
                }
            }
            else
            {
                // IsValid being false means at least one error exists, so the null-forgiving
                // access holds; only the first message is reported.
                var error = validationResult.Errors.FirstOrDefault();
                var errorResponse = new { Id = "0", Message = error!.ErrorMessage };
                string json = JsonConvert.SerializeObject(errorResponse);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Deletes one row reached by GET with the id in the path; the non-SuperAdmin role needs
        /// action id 52. Ids of zero or below are turned away before any query runs.
        /// </summary>
        [HttpGet("ForecastingModelDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ForecastingModelDelete(long Id)
        {
            try
            {
                string jwt = string.Empty;
                string a = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(a) && a.StartsWith("Bearer "))
                {
                    jwt = a.Substring("Bearer ".Length).Trim();
                }
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken data = tokenHandler.ReadJwtToken(jwt);
                var id = data.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var role = UserCustomRoleIdsGetService.GetRole(id);
                var ids = UserCustomRoleIdsGetService.GetActionIds(id);
                if (role == null)
                {
                    var errorResponse = new { Id = "0", Message = "Not Authorized" };
                    string json2 = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json2);
                }
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || ids.Contains(52))
                    {
                        // Zero or negative ids and ids with no matching row both return "Invalid
                        // Credential", so a caller cannot tell them apart.
                        if (Id > 0)
                        {
                            var deldata = context.ForecastingModels.Where(x => x.Id == Id).FirstOrDefault();
                            if (deldata != null)
                            {
                                // Remove already sets the entry to Deleted, so the logger receives
                                // it in that state; here DetectChanges follows the logger call,
                                // and SaveChanges then issues the delete.
                                context.ForecastingModels.Remove(deldata);
                                _loggerService.GenerateOperationsLog(context);
                                context.ChangeTracker.DetectChanges();
                                context.SaveChanges();
                                var successResponse = new { Id = "1", Message = "ForecastingModel Deleted" };
                                string json2 = JsonConvert.SerializeObject(successResponse);
                                return Ok(json2);
                            }
                            else
                            {
                                var errorResponse = new { Id = "0", Message = "Invalid Credential" };
                                string json = JsonConvert.SerializeObject(errorResponse);
                                return BadRequest(json);
                            }
                        }
                        else
                        {
                            var errorResponse = new { Id = "0", Message = "Invalid Credential" };
                            string json = JsonConvert.SerializeObject(errorResponse);
                            return BadRequest(json);
                        }
                    }
                    else
                    {
                        var errorResponse = new { Id = "0", Message = "You Don't Have Permission" };
                        string json = JsonConvert.SerializeObject(errorResponse);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var errorResponse = new { Id = "0", Message = "You Don't Have The Right To Access" };
                    string json = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json);
                }
            }
            catch (Exception)
            {
                var errorResponse = new { Id = "0", Message = "Something Went Wrong" };
                string json = JsonConvert.SerializeObject(errorResponse);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Returns a single row in the same shape as a list item, without a total; the
        /// non-SuperAdmin role needs action id 53.
        /// </summary>
        [HttpGet("ForecastingModelView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult ForecastingModelView(long Id)
        {
            try
            {
                string jwt = string.Empty;
                string a = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(a) && a.StartsWith("Bearer "))
                {
                    jwt = a.Substring("Bearer ".Length).Trim();
                }
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken data = tokenHandler.ReadJwtToken(jwt);
                var id = data.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                var role = UserCustomRoleIdsGetService.GetRole(id);
                var ids = UserCustomRoleIdsGetService.GetActionIds(id);
                if (role == null)
                {
                    var errorResponse = new { Id = "0", Message = "Not Authorized" };
                    string json2 = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json2);
                }
                if (role == "SuperAdmin" || role == "Digital Monitoring And Analytics")
                {
                    if (role == "SuperAdmin" || ids.Contains(53))
                    {
                        if (Id > 0)
                        {
                            // The filter and projection run in the database, and FirstOrDefault
                            // yields null when no row has this Id; LastTrainedTime comes back as
                            // Unix milliseconds treated as UTC, as in the list.
                            var datas = context.ForecastingModels.Where(x => x.Id == Id).Select(x => new
                            {
                                x.Id,
                                LastTrainedTime = x.LastTrainedTime != null ? ((DateTimeOffset)DateTime.SpecifyKind(x.LastTrainedTime.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds() : (long?)null,
                                x.Name,
                                x.ModelType,
                                x.FeatureType,
                                x.DataDurationType,
                                x.Configuration,
                            }).FirstOrDefault();

                            // A missing row gives 400 "Invalid Credential" rather than the 200 "No
                            // Data Found" the list returns for an empty page.
                            if (datas != null)
                            {
                                var successResponse1 = new { Id = "1", data = datas };
                                string json2 = JsonConvert.SerializeObject(successResponse1);
                                return Ok(json2);
                            }
                            else
                            {
                                var errorResponse = new { Id = "0", Message = "Invalid Credential" };
                                string json = JsonConvert.SerializeObject(errorResponse);
                                return BadRequest(json);
                            }
                        }
                        else
                        {
                            var errorResponse = new { Id = "0", Message = "Invalid Credential" };
                            string json = JsonConvert.SerializeObject(errorResponse);
                            return BadRequest(json);
                        }
                    }
                    else
                    {
                        var errorResponse = new { Id = "0", Message = "You Don't Have Permission" };
                        string json = JsonConvert.SerializeObject(errorResponse);
                        return BadRequest(json);
                    }
                }
                else
                {
                    var errorResponse = new { Id = "0", Message = "You Don't Have The Right To Access" };
                    string json = JsonConvert.SerializeObject(errorResponse);
                    return BadRequest(json);
                }
            }
            catch (Exception)
            {
                // Token parsing, role lookup and query failures all end here as a 400 with the
                // generic message.
                var errorResponse = new { Id = "0", Message = "Something Went Wrong" };
                string json = JsonConvert.SerializeObject(errorResponse);
                return BadRequest(json);
            }
        }
    }
}
