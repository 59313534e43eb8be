/*
 * Serves authorized endpoints that list and edit reports, their devices, those devices' parameters
 * and custom parameters, and units of measure, all through ApplicationDbContext. Each endpoint
 * reads the bearer token's "sub" claim as the user id and lets through only SuperAdmin, or
 * "Digital Monitoring And Analytics" holding that endpoint's action id. List endpoints build an id
 * query under a parent, optionally narrow it by a case-insensitive name match, page it with skip
 * and take into a search filter, then load rows by those ids. Write endpoints validate a DTO, add
 * or update one entity, log the tracked changes, then save. Failures return BadRequest with status
 * "0"; successes carry status "1".
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using MongoDB.Driver;

using PharmaApi.Dtos.Reporting;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;

using Newtonsoft.Json;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;

namespace PharmaApi.Controllers.Setting
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class ReportController : ControllerBase
    {
        /// <summary>
        /// The EF context behind every query and save here. The write endpoints add or update
        /// through it, call DetectChanges, hand it to the logger and only then call SaveChanges.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Receives the context after DetectChanges and before SaveChanges in both write endpoints,
        /// so it runs while the pending changes are still tracked as added or modified.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;

        /// <summary>
        /// Handles to the stored aggregates of plain device parameters, one collection per period,
        /// each bound by name in the constructor.
        /// </summary>
        private readonly IMongoCollection<Hourly> ParamterHourlyCollection;
        private readonly IMongoCollection<Daily> ParamterDailyCollection;
        private readonly IMongoCollection<Monthly> ParamterMonthlyCollection;
        private readonly IMongoCollection<Yearly> ParamterYearlyCollection;

        /// <summary>
        /// The same four periods for custom parameters, each bound to a collection whose name
        /// starts with "CustomParameter".
        /// </summary>
        private readonly IMongoCollection<CustomParameterHourly> CustomParamterHourlyCollection;
        private readonly IMongoCollection<CustomParameterDaily> CustomParamterDailyCollection;
        private readonly IMongoCollection<CustomParameterMonthly> CustomParamterMonthlyCollection;
        private readonly IMongoCollection<CustomParameterYearly> CustomParamterYearlyCollection;

        /// <summary>
        /// Maps a user id taken from the token to a role name and a set of action ids. Every
        /// endpoint consults it before touching data.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// All dependencies come from dependency injection. The Mongo handles are taken once per
        /// controller instance, and GetCollection returns a handle without contacting the server,
        /// so an absent collection is not detected here.
        /// </summary>
        public ReportController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, IMongoDatabase database, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService=UserCustomRoleIdsGetService;

            _loggerService = loggerService;

            // Collection names are matched literally, so renaming a stored collection means
            // changing these strings.
            ParamterHourlyCollection = database.GetCollection<Hourly>("Hourly");
            ParamterDailyCollection = database.GetCollection<Daily>("Daily");
            ParamterMonthlyCollection = database.GetCollection<Monthly>("Monthly");
            ParamterYearlyCollection = database.GetCollection<Yearly>("Yearly");

            CustomParamterHourlyCollection = database.GetCollection<CustomParameterHourly>("CustomParameterHourly");
            CustomParamterDailyCollection = database.GetCollection<CustomParameterDaily>("CustomParameterDaily");
            CustomParamterMonthlyCollection = database.GetCollection<CustomParameterMonthly>("CustomParameterMonthly");
            CustomParamterYearlyCollection = database.GetCollection<CustomParameterYearly>("CustomParameterYearly");
        }


        /// <summary>
        /// Returns the units of measure linked to one route id as a plain object rather than a
        /// pre-serialized string. A caller needs action 54 unless SuperAdmin. The optional name,
        /// skip and take query values narrow and page the result.
        /// </summary>
        [HttpGet("GetUomsByDeviceParameter/{DeviceParamterId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetUomsByDeviceParameter(long DeviceParamterId, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Only negative ids are refused. Zero and positive ids go on to the token and role
            // checks.
            if(DeviceParamterId<0){
                var rDataError = new { status = "0", response="Invalid Parameter ID" };
                string serializedDataError = JsonConvert.SerializeObject(rDataError);
                return BadRequest(serializedDataError);
            }

            // The header has to begin with exactly "Bearer ", case and trailing space included.
            // The prefix is cut off and surrounding whitespace trimmed. With no such header,
            // newtoken keeps the empty string it starts with.
            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            // ReadJwtToken parses the compact token into a JwtSecurityToken so that its claims can
            // be searched.
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            // The user id is the value of the first "sub" claim, or null when the token has none.
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            // Both lookups use the same user id and run before the null check. The role is
            // compared as a string below, and the action ids are only tested with Contains.
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            // A null role stops the request with "Not Authorized" before any role name is
            // compared.
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            // There are two gates. First the role must be one of the two named here. Then
            // SuperAdmin passes outright, while the other role also needs action 54. Failing the
            // first gate gives "You Don't Have The Right To Access"; failing the second gives "You
            // Don't Have Permission".
            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(54))
                {
                    // The id is a device custom parameter id, and the unit is the one that
                    // custom parameter carries.
                    var CustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceParamterId).FirstOrDefault();
                    // This yields the UomId of the matching custom parameter. Since Id is a key,
                    // at most one value comes back, so totalRecord is 0 or 1.
                    var query = from DeviceCustomParameter in context.DeviceCustomParameters
                                where DeviceCustomParameter.Id == CustomParameter.Id
                                select (long)DeviceCustomParameter.UomId;
                    // totalRecord is the fallback for Take when no take value arrives, so an
                    // absent take returns everything left after skip.
                    var totalRecord = query.Count();

                    // Filled by one of the two branches below. Only its Ids list is read
                    // afterwards.
                    UomsSearchFilter UomsSearchFilter;

                    // With no name, paging runs over the unit ids directly. With a name, it runs
                    // over the units whose name contains the given text, in any case.
                    if (string.IsNullOrEmpty(name))
                    {
                        // PageNumber stores the raw skip count, not a page index, and PageSize is
                        // 0 when take is absent. Example: one linked unit id 7 with skip and take
                        // absent gives Skip(0).Take(1), which is [7]. With skip=1 the list is
                        // empty and no units are returned.
                        UomsSearchFilter = new UomsSearchFilter
                        {
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };
                    }
                    else
                    {
                        // The Contains on query is translated into a subquery in the database, so
                        // only the parameter's own unit can match the name test.
                        var newId = from re in context.Uoms
                        where query.Contains(re.Id) && re.Name.ToLower().Contains(name.ToLower())
                        select re.Id;
                        // totalRecordNew counts the name matches and is the Take fallback for this
                        // branch, so an absent take keeps every match after skip.
                        var totalRecordNew = newId.Count();
                        UomsSearchFilter = new UomsSearchFilter
                        {
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = newId.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList(),
                        };
                    }


                    // Contains on the in-memory id list becomes an IN over those ids when the
                    // query runs. An empty list yields no units.
                    var UomIdsList =
                    from re in context.Uoms
                    where UomsSearchFilter.Ids.Contains(re.Id)
                    select re;

                    // Paging chose ids in ascending id order, but the returned rows are sorted by
                    // Name, so within one page the order is alphabetical.
                    var pnn = UomIdsList.OrderBy(x => x.Name).ToList();
                    // This success reply is an object that the framework serializes, while every
                    // error reply in this method is a JSON string passed to BadRequest.
                    var rData = new { status = "1", response=pnn };
                    return Ok(rData);
                }
                else
                {
                    // Reached by the "Digital Monitoring And Analytics" role when it lacks action
                    // 54.
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                // Reached by any role other than the two accepted names.
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Lists the units linked to one report device parameter; the caller needs action 61 unless
        /// SuperAdmin. The reply is a serialized string that holds the unit page twice: once inside
        /// response as UomData and once at the top level as responses.
        /// </summary>
        [HttpGet("ReportDeviceParameterUomList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceParameterUomList([FromQuery] long? ReportDeviceParameterId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            // A missing id is refused before the token is read.
            if (ReportDeviceParameterId == null)
            {
                var rDataError = new { status = "0", response="Device Parameter Id is Null" };
                string serializedDataError = JsonConvert.SerializeObject(rDataError);
                return BadRequest(serializedDataError);
            }

            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(61))
                {

                    // Loads the report device parameter whose Id then selects its unit links.
                    var ReportDeviceParameter = context.ReportDeviceParameters.Where(x => x.Id == ReportDeviceParameterId).FirstOrDefault();
                    // The units of a report device parameter are its ReportDeviceParameterUom rows,
                    // whose DeviceParameterUomId holds the unit id.
                    var query = context.ReportDeviceParameterUoms.Where(x => x.ReportDeviceParameterId == ReportDeviceParameter.Id).Select(x => (long)x.DeviceParameterUomId);
                    // Counts every unit link of the parameter before any name filter. This count
                    // is the Take fallback in the no-name branch and fills both counts in the
                    // reply.
                    var totalRecord = query.Count();

                    UomsSearchFilter UomsSearchFilter;
                    // Set in either branch. Without a name it is loaded by id with no order; with
                    // a name it is the paged, name-filtered query result itself.
                    List<Uom> UomList;

                    if (string.IsNullOrEmpty(name))
                    {
                        // Example: link ids 4, 9 and 2 with skip=1 and take=1 are ordered to 2, 4,
                        // 9, and Skip(1).Take(1) gives [4].
                        UomsSearchFilter = new UomsSearchFilter
                        {
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };

                        // Reads the units in the page without an order clause, so their order is
                        // whatever the database returns.
                        UomList = context.Uoms.Where(x => UomsSearchFilter.Ids.Contains(x.Id)).ToList();
                    }
                    else
                    {
                        // With a name, the units of this parameter whose lowercased name contains
                        // the text, in any case, are selected.
                        var queryNew =
                        from re in context.Uoms
                        where re.Name.ToLower().Contains(name.ToLower()) && query.Contains(re.Id)
                        select re;
                        // totalRecordNew counts only the name matches and is the Take fallback for
                        // this branch when no take is given.
                        var totalRecordNew = queryNew.Count();

                        // Example: matching unit ids 3, 5, 8, 9 and 12 with skip=2 and take=2 give
                        // units 8 and 9.
                        var re11 = queryNew.OrderBy(x => x.Id).Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList();
                        UomList = re11;

                        // The Ids are rebuilt from the loaded units, so the lookup below works the
                        // same way after either branch.
                        UomsSearchFilter = new UomsSearchFilter
                        {
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = UomList.Select(x => x.Id).ToList(),
                        };
                    }



                    // Loads the same page of units again by id. This copy goes into UomData, while
                    // UomList goes into responses.
                    var UomIdsList =
                            from re in context.Uoms
                            where UomsSearchFilter.Ids.Contains(re.Id)
                            select re;



                    // FilteredRecordsCount and TotalRecordsCount both carry totalRecord, the
                    // unit-link count taken before the name filter and before paging.
                    var Records = new { FilteredRecordsCount = totalRecord, TotalRecordsCount = totalRecord, UomData = UomIdsList.ToList() };
                    // responses sits beside response at the top level of the reply object.
                    var rData = new { status = "1", response=Records, responses=UomList };
                    // Serialized here with Newtonsoft, so Ok returns a JSON string rather than an
                    // object.
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return Ok(serializedData);
                }
                else
                {
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Lists the parameters attached to one report device. Each row is flattened with its
        /// parameter name and its unit ids and names. The caller needs action 38 unless SuperAdmin.
        /// Paging runs over report device parameter ids, and the reply is a serialized string.
        /// </summary>
        [HttpGet("ReportDeviceParameterList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceParameterList([FromQuery] long? ReportDeviceId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            // A missing device id is refused before the token is read.
            if (ReportDeviceId == null)
            {
                var rDataError = new { status = "0", response="Device ID id Null" };
                string serializedDataError = JsonConvert.SerializeObject(rDataError);
                return BadRequest(serializedDataError);
            }

            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(38))
                {

                    // Loads the report device whose Id selects the parameter rows below.
                    var ReportDevice = context.ReportDevices.Where(x => x.Id == ReportDeviceId).FirstOrDefault();
                    // Ids of every ReportDeviceParameter under this report device. Their count is
                    // the Take fallback and fills both reported counts.
                    var query =
                        from re in context.ReportDeviceParameters
                        where re.ReportDeviceId == ReportDevice.Id
                        select re.Id;
                    var totalRecord = query.Count();

                    ReportDeviceParameterSearchFilter ReportDeviceParameterSearchFilter;

                    if (string.IsNullOrEmpty(name))
                    {
                        // globalSearch and sortBy fall back to empty strings and are stored in the
                        // filter. SortDesc takes sortDesc, which defaults to false when the query
                        // leaves it out.
                        ReportDeviceParameterSearchFilter = new ReportDeviceParameterSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };
                    }
                    else
                    {
                        // The join to DeviceParameters lets the name search run over the device
                        // parameter's name. The matching ids are then ordered by id and paged.
                        var newId = from re in context.ReportDeviceParameters
                        join x1 in context.DeviceParameters on re.DeviceParameterId equals x1.Id
                        where query.Contains(re.Id) && x1.Name.ToLower().Contains(name.ToLower())
                        select re.Id;
                        var totalRecordNew = newId.Count();
                        ReportDeviceParameterSearchFilter = new ReportDeviceParameterSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = newId.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList(),
                        };
                    }


                    // The rows flatten the device parameter name and the linked unit ids and
                    // names, so callers get display text without further lookups.
                    var ReportDeviceParametersList =
                    from re in context.ReportDeviceParameters
                    where ReportDeviceParameterSearchFilter.Ids.Contains(re.Id)
                    select new
                    {
                        // UomId and Uom are lists built from the same ReportDeviceParameterUoms
                        // rows, so a parameter with no linked units gets two empty lists.
                        Id = re.Id,
                        ReportDeviceId = re.ReportDeviceId,
                        DeviceParameterId = re.DeviceParameterId,
                        DeviceParameter = re.DeviceParameters.Name,
                        UomId = re.ReportDeviceParameterUoms.Select(x => x.DeviceParameterUomId).ToList(),
                        Uom = re.ReportDeviceParameterUoms.Select(x => x.Uoms.Name).ToList()
                    };



                    // The page is sorted by device parameter name here. Take(take ?? totalRecord)
                    // cannot shorten it further, because the page already holds at most take rows,
                    // or at most totalRecord rows when take is absent. Example: take=10 with a
                    // page of 7 rows returns 7.
                    var Records = new { FilteredRecordsCount = totalRecord, TotalRecordsCount = totalRecord,Records = ReportDeviceParametersList.OrderBy(x => x.DeviceParameter).Take(take ?? totalRecord).ToList() };
                    var rData = new { status = "1", response=Records };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return Ok(serializedData);
                }
                else
                {
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Lists the custom parameters of one report device, paged over the custom parameters of
        /// its physical device. The caller needs action 56 unless SuperAdmin.
        /// </summary>
        [HttpGet("ReportDeviceCustomParameterList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceCustomParameterList([FromQuery] long? ReportDeviceId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            // Refused before the token is read when no report device id arrives.
            if (ReportDeviceId == null)
            {
                var rDataError = new { status = "0", response="Device ID id Null" };
                string serializedDataError = JsonConvert.SerializeObject(rDataError);
                return BadRequest(serializedDataError);
            }

            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(56))
                {

                    // The custom parameter ids come from the report device's DeviceId, so paging
                    // runs over every custom parameter of the physical device, whether or not this
                    // report device has a row for it.
                    var ReportDevice = context.ReportDevices.Where(x => x.Id == ReportDeviceId).FirstOrDefault();
                    var query =
                        from re in context.DeviceCustomParameters
                        where re.DeviceId == ReportDevice.DeviceId
                        select re.Id;
                    // Counts all custom parameters of that device. The count is the Take fallback
                    // and fills both reported counts.
                    var totalRecord = query.Count();

                    ReportDeviceCustomParameterSearchFilter ReportDeviceCustomParameterSearchFilter;

                    if (string.IsNullOrEmpty(name))
                    {
                        // As in the other lists, PageNumber keeps the raw skip and PageSize is 0
                        // when take is absent.
                        ReportDeviceCustomParameterSearchFilter = new ReportDeviceCustomParameterSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };
                    }
                    else
                    {
                        // The page is taken from the custom parameters whose lowercased name
                        // contains the search text, in any case.
                        var newId =
                        from re in context.DeviceCustomParameters
                        where re.Name.ToLower().Contains(name.ToLower()) && query.Contains(re.Id)
                        select re.Id;
                        // totalRecordNew counts only the name matches and becomes the Take
                        // fallback in this branch.
                        var totalRecordNew = newId.Count();
                        ReportDeviceCustomParameterSearchFilter = new ReportDeviceCustomParameterSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = newId.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList(),
                        };
                    }


                    // This report device's custom parameter rows are matched on
                    // DeviceCustomParameterId against the paged custom parameter ids. The cast
                    // assumes DeviceCustomParameterId has a value for the rows being compared.
                    var ReportDeviceParametersList =
                    from re in context.ReportDeviceCustomParameters
                    where re.ReportDeviceId == ReportDevice.Id && ReportDeviceCustomParameterSearchFilter.Ids.Contains((long)re.DeviceCustomParameterId!)
                    select new
                    {
                        // DeviceParameterId here holds the custom parameter id. The unit comes
                        // from the custom parameter itself, as a single id and a single name
                        // rather than lists.
                        Id = re.Id,
                        ReportDeviceId = re.ReportDeviceId,
                        DeviceParameterId = re.DeviceCustomParameterId,
                        DeviceParameter = re.DeviceCustomParameters.Name,
                        UomId = re.DeviceCustomParameters.UomId,
                        Uom = re.DeviceCustomParameters.Uoms.Name
                    };

                    // Records holds only the custom parameters from the page that this report
                    // device has rows for, so it can be shorter than the page.
                    // CustomParameterRecords lists every custom parameter id of the physical
                    // device, neither paged nor filtered by name. Example: custom parameters 1 to
                    // 5, page [1, 2] and rows for 2 and 4 give Records with 2 only, and
                    // CustomParameterRecords with 1 to 5.
                    var Records = new { FilteredRecordsCount = totalRecord, TotalRecordsCount = totalRecord, Records = ReportDeviceParametersList.OrderBy(x => x.DeviceParameter).Take(take ?? totalRecord).ToList(), CustomParameterRecords=query.ToList() };
                    var rData = new { status = "1", response=Records };
                    // Returned as an object, not as a pre-serialized string.
                    return Ok(rData);
                }
                else
                {
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Lists the devices attached to one report, together with the report's name and its
        /// owner's user name. The caller needs action 33 unless SuperAdmin, the same action the two
        /// report lists require.
        /// </summary>
        [HttpGet("ReportDeviceList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceList([FromQuery] long? ReportId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            // Refused before the token is read when no report id arrives.
            if (ReportId == null)
            {
                var rDataError = new { status = "0", response="Report ID id Null" };
                string serializedDataError = JsonConvert.SerializeObject(rDataError);
                return BadRequest(serializedDataError);
            }

            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(33))
                {

                    // The report is loaded first because its ApplicationUserId selects the owning
                    // user, whose UserName goes into the reply.
                    var Report = context.Reports.Where(x => x.Id == ReportId).FirstOrDefault();
                    var applicationUser=context.Users.Where(x => x.Id == Report.ApplicationUserId).FirstOrDefault();
                    // Ids of every ReportDevice row of this report. Their count is the Take
                    // fallback and fills both reported counts.
                    var query =
                        from re in context.ReportDevices
                        where re.ReportId == Report.Id
                        select re.Id;
                    var totalRecord = query.Count();

                    ReportDeviceSearchFilter ReportDeviceSearchFilter;

                    if (string.IsNullOrEmpty(name))
                    {
                        ReportDeviceSearchFilter = new ReportDeviceSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };
                    }
                    else
                    {
                        // With a name, the match runs on the joined device's name, and the ids are
                        // ordered by that name before paging. The no-name branch orders by report
                        // device id instead.
                        var newId = from re in context.ReportDevices
                        join x1 in context.Devices on re.DeviceId equals x1.Id
                        where query.Contains(re.Id) && x1.Name.ToLower().Contains(name.ToLower())
                        orderby x1.Name ascending
                        select re.Id;
                        var totalRecordNew = newId.Count();
                        ReportDeviceSearchFilter = new ReportDeviceSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = newId.Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList(),
                        };
                    }


                    // This query has no order clause, so rows come back in database order
                    // regardless of how the page was chosen.
                    var ReportDevicesList =
                    from re in context.ReportDevices
                    where ReportDeviceSearchFilter.Ids.Contains(re.Id)
                    select new
                    {
                        Id = re.Id,
                        ReportId = re.ReportId,
                        DeviceId = re.DeviceId,
                        Device = re.Devices.Name
                    };
                    // Both counts carry totalRecord, the number of devices on the report before
                    // name filtering. Name and AppUserName come from the report and its owner.
                    var Records = new { FilteredRecordsCount = totalRecord, TotalRecordsCount = totalRecord, Name = Report.Name, AppUserName = applicationUser.UserName, Records = ReportDevicesList.Take(take ?? totalRecord).ToList() };
                    var rData = new { status = "1", response=Records };
                    return Ok(rData);
                }
                else
                {
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Lists the reports owned by the user id in the route, sorted by report name. The caller
        /// needs action 33 unless SuperAdmin.
        /// </summary>
        [HttpGet("UserReportList/{ApplicationUserId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UserReportList(string ApplicationUserId, [FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            // Null or empty user ids are refused before the token is read.
            if (string.IsNullOrEmpty(ApplicationUserId))
            {
                var rDataError = new { status = "0", response="Application User ID id Null" };
                string serializedDataError = JsonConvert.SerializeObject(rDataError);
                return BadRequest(serializedDataError);
            }

            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(33))
                {

                    // Selects reports whose ApplicationUserId equals the route value exactly.
                    var query =
                        from re in context.Reports
                        where re.ApplicationUserId == ApplicationUserId
                        select re.Id;

                    // records and totalRecord come from the same query and hold the same count.
                    // They fill FilteredRecordsCount and TotalRecordsCount respectively.
                    var totalRecord = query.Count();
                    var records = query.Count();


                    ReportSearchFilter ReportSearchFilter;

                    // Without a name, the page holds the lowest ids. With a name, the page is
                    // taken in name order, because that query orders before Skip.
                    if (string.IsNullOrEmpty(name))
                    {
                        ReportSearchFilter = new ReportSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };
                    }
                    else
                    {
                        // Name matching compares the lowercased report name with the text
                        // lowercased too, so case does not matter.
                        var newId = from re in context.Reports
                        where query.Contains(re.Id) && re.Name.ToLower().Contains(name.ToLower())
                        orderby re.Name ascending
                        select re.Id;
                        // totalRecordNew, the number of name matches, is the Take fallback in this
                        // branch.
                        var totalRecordNew = newId.Count();

                        ReportSearchFilter = new ReportSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = newId.Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList(),
                        };
                    }


                    // Reports are ordered by Name when read.
                    var ReportList =
                    from re in context.Reports
                    where ReportSearchFilter.Ids.Contains(re.Id)
                    orderby re.Name ascending
                    select new
                    {
                        // ApplicationUser is the owner's Name read through the navigation, while
                        // ApplicationUserId repeats the raw id.
                        Id = re.Id,
                        ApplicationUser = re.ApplicationUsers.Name,
                        ApplicationUserId=re.ApplicationUserId,
                        Name = re.Name
                    };




                    // Take(take ?? totalRecord) runs on a page that already has at most that many
                    // rows. Example: 25 reports with skip=20 and take=10 give a page of 5, and the
                    // reply lists those 5 with both counts at 25.
                    var Records = new { FilteredRecordsCount = records, TotalRecordsCount = totalRecord, Records = ReportList.Take(take ?? totalRecord).ToList() };
                    var rData = new { status = "1", response=Records };
                    return Ok(rData);
                }
                else
                {
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Lists every report regardless of owner, along with each owner's name. The caller needs
        /// action 33 unless SuperAdmin. Unlike the other lists it takes no parent id, so it goes
        /// straight to the token.
        /// </summary>
        [HttpGet("AllReportList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AllReportList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string?applicationUserName, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = false)
        {
            string newtoken=string.Empty;
            var authorizationHeader = Request.Headers["Authorization"];
            var bearerToken = authorizationHeader.ToString();
            if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
            {
                newtoken = bearerToken.Substring("Bearer ".Length).Trim();
            }
            var token = new JwtSecurityTokenHandler();
            var NewToken = token.ReadJwtToken(newtoken);
            var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var Role=UserCustomRoleIdsGetService.GetRole(UserId);
            var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
            if(Role==null){
                var rData = new { status = "0", response="Not Authorized" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }

            if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
            {
                if (Role == "SuperAdmin" || RoleActionIds.Contains(33))
                {

                    // The base query has no filter, so totalRecord is the number of all reports.
                    var query =
                        from re in context.Reports
                        select re.Id;

                    var totalRecord = query.Count();
                    var records = query.Count();


                    ReportSearchFilter ReportSearchFilter;

                    if (string.IsNullOrEmpty(name))
                    {
                        // applicationUserName is kept in the filter's UserName, falling back to an
                        // empty string.
                        ReportSearchFilter = new ReportSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            UserName = applicationUserName ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = query.OrderBy(x => x).Skip(skip ?? 0).Take(take ?? totalRecord).ToList(),
                        };
                    }
                    else
                    {
                        // With a name, the matches are ordered by report name before Skip and
                        // Take, so the page follows name order. Without a name, the page follows
                        // id order.
                        var newId = from re in context.Reports
                        where query.Contains(re.Id) && re.Name.ToLower().Contains(name.ToLower())
                        orderby re.Name ascending
                        select re.Id;
                        var totalRecordNew = newId.Count();

                        ReportSearchFilter = new ReportSearchFilter
                        {
                            GlobalSearch = globalSearch ?? string.Empty,
                            UserName = applicationUserName ?? string.Empty,
                            SortBy = sortBy ?? string.Empty,
                            SortDesc = (bool)sortDesc!,
                            PageNumber = skip ?? 0,
                            PageSize = take ?? 0,
                            Ids = newId.Skip(skip ?? 0).Take(take ?? totalRecordNew).ToList(),
                        };
                    }


                    // Rows carry the owner's Name but not the owner id, unlike the per-user list.
                    var ReportList =
                    from re in context.Reports
                    where ReportSearchFilter.Ids.Contains(re.Id)
                    select new
                    {
                        Id = re.Id,
                        ApplicationUser = re.ApplicationUsers.Name,
                        Name = re.Name
                    };




                    // The page is sorted by name only after it was chosen. Example: reports id 1
                    // "Zeta", id 2 "Alpha" and id 3 "Beta" with take=2 and no name give the page
                    // of ids 1 and 2, returned as Alpha then Zeta.
                    var Records = new { FilteredRecordsCount = records, TotalRecordsCount = totalRecord, Records = ReportList.OrderBy(x => x.Name).Take(take ?? totalRecord).ToList() };
                    var rData = new { status = "1", response=Records };
                    return Ok(rData);
                }
                else
                {
                    var rData = new { status = "0", response="You Don't Have Permission" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                var rData = new { status = "0", response="You Don't Have The Right To Access" };
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Creates a report when the DTO has no Id, and otherwise updates the report with that Id.
        /// Validation runs before any token or role check, so an invalid body gets the first
        /// validation message whatever the caller's role.
        /// </summary>
        [HttpPost("ReportCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportCreateUpdate([FromBody] ReportDto ReportDto)
        {
            // The validator type is nested in ReportDto. Validate returns a result whose IsValid
            // and Errors drive the two outer branches.
            ReportDto.ReportDtoValidator validator = new ReportDto.ReportDtoValidator();

            var valRes = validator.Validate(ReportDto);
            if (valRes.IsValid)
            {
                // Token parsing and database work sit inside this try, so any exception from them
                // becomes "Something Went Wrong" with status "0".
                try
                {
                    // Each branch repeats the token and role checks because they require different
                    // actions: 65 to create and 66 to update.
                    if (!ReportDto.Id.HasValue)
                    {
                        string newtoken=string.Empty;
                        var authorizationHeader = Request.Headers["Authorization"];
                        var bearerToken = authorizationHeader.ToString();
                        if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                        {
                            newtoken = bearerToken.Substring("Bearer ".Length).Trim();
                        }
                        var token = new JwtSecurityTokenHandler();
                        var NewToken = token.ReadJwtToken(newtoken);
                        var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var Role=UserCustomRoleIdsGetService.GetRole(UserId);
                        var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
                        if(Role==null){
                            var rData = new { status = "0", response="Not Authorized" };
                            string serializedData = JsonConvert.SerializeObject(rData);
                            return BadRequest(serializedData);
                        }

                        if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                        {
                            if (Role == "SuperAdmin" || RoleActionIds.Contains(65))
                            {
                                // Only ApplicationUserId and Name are copied from the DTO.
                                var Report = new Report
                                {
                                    ApplicationUserId=ReportDto.ApplicationUserId,
                                    Name = ReportDto.Name
                                };
                                context.Reports.Add(Report);
                                // DetectChanges brings the tracker's entry states up to date
                                // before the logger receives the context. SaveChanges comes last
                                // because a successful save resets those entries to unchanged.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();
                                // Report.Id is read only after SaveChanges, when the context has
                                // filled in any key the database generated.
                                var rData = new { status = "1", response= "Report Created", Identity=Report.Id };
                                string serializedData = JsonConvert.SerializeObject(rData);
                                return Ok(serializedData);
                            }
                            else
                            {
                                var rData = new { status = "0", response="You Don't Have Permission" };
                                string serializedData = JsonConvert.SerializeObject(rData);
                                return BadRequest(serializedData);
                            }
                        }
                        else
                        {
                            var rData = new { status = "0", response="You Don't Have The Right To Access" };
                            string serializedData = JsonConvert.SerializeObject(rData);
                            return BadRequest(serializedData);
                        }
                    }
                    else
                    {
                        string newtoken=string.Empty;
                        var authorizationHeader = Request.Headers["Authorization"];
                        var bearerToken = authorizationHeader.ToString();
                        if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                        {
                            newtoken = bearerToken.Substring("Bearer ".Length).Trim();
                        }
                        var token = new JwtSecurityTokenHandler();
                        var NewToken = token.ReadJwtToken(newtoken);
                        var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        var Role=UserCustomRoleIdsGetService.GetRole(UserId);
                        var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
                        if(Role==null){
                            var rData = new { status = "0", response="Not Authorized" };
                            string serializedData = JsonConvert.SerializeObject(rData);
                            return BadRequest(serializedData);
                        }

                        if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                        {
                            if (Role == "SuperAdmin" || RoleActionIds.Contains(66))
                            {
                                // A missing report gives "Invalid Credential" under BadRequest,
                                // not a not-found status.
                                var ReportEdit = context.Reports.Where(x => x.Id == ReportDto.Id).FirstOrDefault();
                                if (ReportEdit != null)
                                {
                                    ReportEdit.ApplicationUserId=ReportDto.ApplicationUserId;
                                    ReportEdit.Name=ReportDto.Name;
                                    // Update marks the whole entity as modified, so both
                                    // properties are written even if only one changed.
                                    context.Reports.Update(ReportEdit);
                                    context.ChangeTracker.DetectChanges();
                                    // Same order as creation: detect changes, log, then save.
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var rData = new { status = "1", response= "Report Updated", Identity=ReportEdit.Id };
                                    string serializedData = JsonConvert.SerializeObject(rData);
                                    return Ok(serializedData);
                                }
                                else
                                {
                                    var rData = new { status = "0", response="Invalid Credential" };
                                    string serializedData = JsonConvert.SerializeObject(rData);
                                    return BadRequest(serializedData);
                                }
                            }
                            else
                            {
                                var rData = new { status = "0", response="You Don't Have Permission" };
                                string serializedData = JsonConvert.SerializeObject(rData);
                                return BadRequest(serializedData);
                            }
                        }
                        else
                        {
                            var rData = new { status = "0", response="You Don't Have The Right To Access" };
                            string serializedData = JsonConvert.SerializeObject(rData);
                            return BadRequest(serializedData);
                        }
                    }
                }
                catch
                {
                    var rData = new { status = "0", response="Something Went Wrong" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                // Only the first validation error is sent back, even when several rules fail.
                var FirstValidatorErrors = valRes.Errors[0];
                var rData = new { status = "0", response=FirstValidatorErrors.ErrorMessage};
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }

        /// <summary>
        /// Creates or updates one link between a report and a device. Unlike report saving, the
        /// single action 69 covers both paths, and the role checks run once before the Id decides
        /// the path.
        /// </summary>
        [HttpPost("ReportDeviceCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ReportDeviceCreateUpdate([FromBody] ReportDeviceDto ReportDeviceDto)
        {

            ReportDeviceDto.ReportDeviceDtoValidator validator = new ReportDeviceDto.ReportDeviceDtoValidator();

            var valRes = validator.Validate(ReportDeviceDto);
            if (valRes.IsValid)
            {
                try
                {
                    // Validation has passed at this point. Token and database failures from here
                    // on fall to the catch and give "Something Went Wrong".
                    string newtoken=string.Empty;
                    var authorizationHeader = Request.Headers["Authorization"];
                    var bearerToken = authorizationHeader.ToString();
                    if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                    {
                        newtoken = bearerToken.Substring("Bearer ".Length).Trim();
                    }
                    var token = new JwtSecurityTokenHandler();
                    var NewToken = token.ReadJwtToken(newtoken);
                    var UserId = NewToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var Role=UserCustomRoleIdsGetService.GetRole(UserId);
                    var RoleActionIds=UserCustomRoleIdsGetService.GetActionIds(UserId);
                    if(Role==null){
                        var rData = new { status = "0", response="Not Authorized" };
                        string serializedData = JsonConvert.SerializeObject(rData);
                        return BadRequest(serializedData);
                    }

                    if (Role == "SuperAdmin" || Role == "Digital Monitoring And Analytics")
                    {
                        if (Role == "SuperAdmin" || RoleActionIds.Contains(69))
                        {
                            // A null Id means creation.
                            if (ReportDeviceDto.Id == null)
                            {
                                // Reads the device ids already linked to the report; this
                                // duplicate check runs only on the creation path. Example: if
                                // report 3 has devices 10 and 12, posting DeviceId 12 returns
                                // "Already Added" and nothing is saved.
                                var advanceFilterExist = context.ReportDevices.Where(x => x.ReportId == ReportDeviceDto.ReportId).Select(x => x.DeviceId).ToList();
                                if (advanceFilterExist.Contains(ReportDeviceDto.DeviceId))
                                {
                                    var rDataExist = new { status = "0", response="Already Added" };
                                    string serializedDataExist = JsonConvert.SerializeObject(rDataExist);
                                    return BadRequest(serializedDataExist);
                                }
                                // The new link row gets its Id from the save below.
                                var ReportDevice = new ReportDevice
                                {
                                    ReportId = ReportDeviceDto.ReportId,
                                    DeviceId = ReportDeviceDto.DeviceId
                                };
                                context.ReportDevices.Add(ReportDevice);
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();
                                // Identity carries the new row's key, read after SaveChanges.
                                var rData = new { status = "1", response= "Report Device Created", Identity=ReportDevice.Id };
                                string serializedData = JsonConvert.SerializeObject(rData);
                                return Ok(serializedData);
                            }
                            else
                            {
                                // A missing row gives "Invalid Credential", as in report updating.
                                var ReportDeviceEdit = context.ReportDevices.Where(x => x.Id == ReportDeviceDto.Id).FirstOrDefault();
                                if (ReportDeviceEdit != null)
                                {
                                    // Both ReportId and DeviceId are overwritten, so an update can
                                    // move the link to another report or device.
                                    ReportDeviceEdit.ReportId=ReportDeviceDto.ReportId;
                                    ReportDeviceEdit.DeviceId=ReportDeviceDto.DeviceId;
                                    context.ReportDevices.Update(ReportDeviceEdit);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();
                                    var rData = new { status = "1", response= "Report Device Updated", Identity=ReportDeviceEdit.Id };
                                    string serializedData = JsonConvert.SerializeObject(rData);
                                    return Ok(serializedData);
                                }
                                else
                                {
                                    var rData = new { status = "0", response="Invalid Credential" };
                                    string serializedData = JsonConvert.SerializeObject(rData);
                                    return BadRequest(serializedData);
                                }

                            }
                        }
                        else
                        {
                            var rData = new { status = "0", response="You Don't Have Permission" };
                            string serializedData = JsonConvert.SerializeObject(rData);
                            return BadRequest(serializedData);
                        }
                    }
                    else
                    {
                        var rData = new { status = "0", response="You Don't Have The Right To Access" };
                        string serializedData = JsonConvert.SerializeObject(rData);
                        return BadRequest(serializedData);
                    }
                }
                catch
                {
                    var rData = new { status = "0", response="Something Went Wrong" };
                    string serializedData = JsonConvert.SerializeObject(rData);
                    return BadRequest(serializedData);
                }
            }
            else
            {
                // Only the first validation message is returned, even when several rules fail.
                var FirstValidatorErrors = valRes.Errors[0];
                var rData = new { status = "0", response=FirstValidatorErrors.ErrorMessage};
                string serializedData = JsonConvert.SerializeObject(rData);
                return BadRequest(serializedData);
            }
        }




    }
}
