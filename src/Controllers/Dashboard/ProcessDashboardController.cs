/*
 * Answers GET requests under api/ProcessDashboard with paged, searchable lists read through the
 * Entity Framework context, and with two checks of whether the calling user holds a process
 * dashboard create or update permission. Nine list actions work over DeviceCustomParameters or
 * DevicesParameters: they eagerly load device, group, parameter and unit data and flatten each row
 * into an id, a dash-joined display name and unit fields. Two more list ProcessDashboards and can
 * also sort by name or description. Every list action filters, counts the matches, then applies
 * skip and take, and returns Newtonsoft-serialized text: status "1" on a non-empty page, or status
 * "0" with a message in a 400 response otherwise. Any exception becomes a 400 with a fixed
 * message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.MongoDb.DeviceParamter;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.User;
using PharmaCommon.Security;
using PharmaCommon.Services;
using PharmaMqtt.Services;
using System.Security.Claims;

namespace PharmaApi.Controllers.Dashboard
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class ProcessDashboardController : ControllerBase
    {

        /// <summary>
        /// Handle to the MongoDB collection named "CurrentValue", resolved once in the constructor;
        /// obtaining the handle runs no query against the database.
        /// </summary>
        private readonly IMongoCollection<CurrentValue> CurrentValueCollection;
        /// <summary>
        /// Handle to the "CustomParameterCurrent" collection, resolved the same way as
        /// CurrentValueCollection.
        /// </summary>
        private readonly IMongoCollection<CustomParameterCurrent> CustomParameterCurrentCollection;
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        private readonly MqttSendService MqttSendService;

        /// <summary>
        /// Relational context that the actions query with the synchronous Count, ToList and
        /// FirstOrDefault calls, so each request waits on the database for every one of those
        /// calls.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly EntityOperationsLoggerService _loggerService;

        /// <summary>
        /// All dependencies come from dependency injection; the Mongo database is only used here to
        /// resolve the two collection handles and is not kept itself.
        /// </summary>
        public ProcessDashboardController(IMongoDatabase database, ApplicationDbContext context, EntityOperationsLoggerService loggerService, MqttSendService MqttSendService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)

        {
            // The names passed to GetCollection must match the stored collection names exactly,
            // because a wrong name is not reported here and only shows up later as reads that find
            // nothing.
            CurrentValueCollection = database.GetCollection<CurrentValue>("CurrentValue");
            CustomParameterCurrentCollection = database.GetCollection<CustomParameterCurrent>("CustomParameterCurrent");
            this.context = context;
            // The constructor parameters have the same names as the fields, so the this. qualifier
            // is what makes each assignment target the field; without it the parameter would be
            // assigned to itself and the field would stay null.
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            this.MqttSendService = MqttSendService;
            _loggerService = loggerService;
        }


        #region Digital

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetDigitalPublishDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetDigitalPublishDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Lists DeviceCustomParameters rows one page at a time; the Analog, AnalogAverage,
            // AnalogMinMax and CustomParameter publish actions repeat this body, so a change to
            // the query or the response shape must be made in every copy to keep the endpoints
            // alike.
            try
            {

                // Include and ThenInclude fetch each row's device with its group, its custom
                // parameter and its unit in the same query, so they are already in memory when the
                // projection below runs after ToList.
                var query = context.DeviceCustomParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.CustomParameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // A null or empty search skips filtering, so every row is counted and paged.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // A row matches when either its own Name or the linked custom parameter's Name
                    // contains the text; both tests are translated into the SQL query, so case
                    // handling follows the database's string comparison rules.
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.CustomParameters.Name.Contains(globalSearch)
                    );
                }
                // Counting happens after the search filter but before paging, so totalCount is the
                // number of all matches; e.g. 25 matches with skip 20 and take 10 give totalCount
                // 25 and five rows.
                var totalCount = query.Count();

                // A missing skip becomes 0 and a missing take becomes 10; no ordering is applied
                // first, so which rows land on a given page is left to the database.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                // ToList runs the query; everything after this works in memory on the loaded page
                // only.
                var roles = query.ToList();

                // The display name joins group, device, row and custom parameter names with " - ";
                // a missing group prints as "None" and any other null part as an empty segment,
                // e.g. no group, device "D1", row "Temp", parameter "Avg" give "None - D1 - Temp -
                // Avg". Id is the row's own key.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.CustomParameters?.Name}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // An empty page is answered with 400 "No Data Found" even when matches exist, e.g.
                // skip 30 with 25 matches.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    // The payload is serialized here with Newtonsoft and passed to Ok as a string,
                    // so the response carries this ready-made text; clients read the anonymous
                    // property names status, totalCount and roles, with roles holding the
                    // parameter rows.
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Any exception thrown above, database errors included, ends here with the same
                // fixed message; no exception detail reaches the caller.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetDigitalDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetDigitalDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Same flow as GetDigitalPublishDeviceParameters but over DevicesParameters and their
            // linked Parameters entity; the Analog, AnalogAverage and AnalogMinMax device actions
            // repeat this body.
            try
            {

                // Each row is loaded with its device and group, its Parameters entity and its
                // unit, which the projection reads after ToList.
                var query = context.DevicesParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.Parameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // A row matches on its own Name or on the linked parameter's Name.
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Parameters.Name.Contains(globalSearch)
                    );
                }
                // totalCount counts all filtered matches before Skip and Take trim the result to
                // one page.
                var totalCount = query.Count();

                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // Id comes from the linked parameter, not from the DevicesParameters row, so two
                // rows linked to the same parameter yield entries with equal Ids; it is read
                // without a null check, so a row with no parameter throws and the caller gets the
                // generic error. The name ends with the parameter's Name and Sn.
                var newquery = roles.Select(x => new
                {
                    Id = x.Parameters.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Parameters?.Name} - {x.Parameters?.Sn}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // A page with no rows is reported as a 400 with "No Data Found", the same as the
                // publish actions.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Exceptions, including the null parameter case in the projection, end in this
                // fixed 400 response.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }
        #endregion Digital



        #region Analog

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetAnalogPublishDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalogPublishDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Query, filter and output are the same as GetDigitalPublishDeviceParameters, so both
            // routes return the same rows for the same inputs.
            try
            {

                // Same eager loading of device, group, custom parameter and unit as the other
                // publish actions.
                var query = context.DeviceCustomParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.CustomParameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.CustomParameters.Name.Contains(globalSearch)
                    );
                }
                // Counted before paging; e.g. 12 matches with skip 10 and take 5 give totalCount
                // 12 and the 11th and 12th rows.
                var totalCount = query.Count();

                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // Id is the DeviceCustomParameters row key, while the name's third and fourth
                // parts are the row's Name and its custom parameter's Name.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.CustomParameters?.Name}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // Status "1" with the page when rows exist, otherwise status "0" in a 400.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text; the caught exception is not passed on.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetAnalogDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalogDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Same body as GetDigitalDeviceParameters; Id is the linked parameter's key, not the
            // DevicesParameters row key.
            try
            {

                var query = context.DevicesParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.Parameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // Whitespace is not empty here, so a search of " " still filters, keeping names
                // that contain a space.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Parameters.Name.Contains(globalSearch)
                    );
                }
                var totalCount = query.Count();

                // A take of 0 yields no rows, and the empty page is then answered with 400 "No
                // Data Found".
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // A row without a linked parameter fails at x.Parameters.Id and turns the whole
                // request into the generic error response.
                var newquery = roles.Select(x => new
                {
                    Id = x.Parameters.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Parameters?.Name} - {x.Parameters?.Sn}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // Non-empty page returns status "1" with totalCount and the rows under roles.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Same fixed message as the other list actions.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }



        #endregion Analog

        #region AnalogAverage

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetAnalogAveragePublishDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalogAveragePublishDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Identical to the other publish actions over DeviceCustomParameters; only the route
            // differs.
            try
            {

                var query = context.DeviceCustomParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.CustomParameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // A null or empty globalSearch leaves the query unfiltered.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.CustomParameters.Name.Contains(globalSearch)
                    );
                }
                // totalCount reflects every filtered match, not only the rows of the returned
                // page.
                var totalCount = query.Count();

                // Defaults of skip 0 and take 10 apply when the query string omits them.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // Same projection as the other publish actions: row key as Id, dash-joined name
                // and the unit's Id, Name and Symbol, each null when no unit is linked.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.CustomParameters?.Name}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // Empty page gives 400 "No Data Found".
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetAnalogAverageDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalogAverageDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Same body as the other DevicesParameters actions, returning the linked parameter's
            // key as Id.
            try
            {

                var query = context.DevicesParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.Parameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // Search tests the row's Name and the linked parameter's Name.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Parameters.Name.Contains(globalSearch)
                    );
                }
                var totalCount = query.Count();

                // Paging is applied without an ordering, so repeated calls may return rows in a
                // different order.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // The unit fields stay null when no unit is linked; the name always has four
                // dash-separated parts, some possibly empty.
                var newquery = roles.Select(x => new
                {
                    Id = x.Parameters.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Parameters?.Name} - {x.Parameters?.Sn}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // Status "1" and totalCount only on a non-empty page.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }



        #endregion AnalogAverage

        #region AnalogMinMax

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetAnalogMinMaxPublishDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalogMinMaxPublishDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Another copy of the publish list over DeviceCustomParameters; keep it in step with
            // the other copies.
            try
            {

                var query = context.DeviceCustomParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.CustomParameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // An empty search skips the filter.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.CustomParameters.Name.Contains(globalSearch)
                    );
                }
                // Count of all matches, taken before Skip and Take.
                var totalCount = query.Count();

                // Missing skip becomes 0 and missing take becomes 10.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // Id is the DeviceCustomParameters key here, unlike the device actions, which
                // return the parameter's key.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.CustomParameters?.Name}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // Empty page gives status "0" in a 400.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetAnalogMinMaxDeviceParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetAnalogMinMaxDeviceParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Another copy of the DevicesParameters list; keep it in step with the other copies.
            try
            {

                var query = context.DevicesParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.Parameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // Search on the row's Name or the linked parameter's Name.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Parameters.Name.Contains(globalSearch)
                    );
                }
                // totalCount counts the filtered set before paging.
                var totalCount = query.Count();

                // Page size defaults to 10 rows.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // Id comes from the linked parameter, so it can repeat across rows that share a
                // parameter.
                var newquery = roles.Select(x => new
                {
                    Id = x.Parameters.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Parameters?.Name} - {x.Parameters?.Sn}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // Empty page gives 400 "No Data Found".
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }


        #endregion AnalogMinMax



        #region CustomParameter

        /// <summary>
        /// Get list of values to device
        /// </summary>
        /// <remarks>
        /// Get a list of value for device
        /// 
        ///
        /// </remarks>
        /// <param name="globalSearch"> search via Name </param>
        /// <param name="skip"> starting index for pagination </param> 
        /// <param name="take"> Number of records for pagination</param> 

        [HttpGet("GetDeviceCustomParameters")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> GetDeviceCustomParameters([FromQuery] string? globalSearch, [FromQuery] int? skip, [FromQuery] int? take)
        {
            // Same DeviceCustomParameters list as the publish actions, served under its own route.
            try
            {

                var query = context.DeviceCustomParameters.
                    Include(x => x.Devices).ThenInclude(x => x.Groups).
                    Include(x => x.CustomParameters).
                    Include(x => x.Uoms).
                    AsQueryable();

                // An empty search returns all rows, paged.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.CustomParameters.Name.Contains(globalSearch)
                    );
                }
                // Count before paging, so it can exceed the number of rows returned.
                var totalCount = query.Count();

                // Skip defaults to 0 and take to 10.
                query = query.Skip(skip ?? 0).Take(take ?? 10);

                var roles = query.ToList();

                // Display name puts "None" in place of a missing group; the unit fields are null
                // when no unit is linked.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = $"{x.Devices?.Groups?.Name ?? "None"} - {x.Devices?.Name} - {x.Name} - {x.CustomParameters?.Name}",
                    uomId = x.Uoms?.Id,
                    uom = x.Uoms?.Name,
                    uomSymbol = x.Uoms?.Symbol,

                }).ToList();

                // A non-empty page returns status "1"; otherwise status "0" in a 400.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }


        #endregion CustomParameter

        #region ProcessDashboard

        /// <summary>
        /// Returns the same paged ProcessDashboards list as ProcessDashboardList and differs from
        /// it only in carrying no Authorize policy on the action; the name parameter is accepted
        /// but not read.
        /// </summary>
        [HttpGet("SignupProcessDashboardList")]
        public async Task<IActionResult> SignupProcessDashboardList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = default)
        {
            try
            {
                // ProcessDashboards are read without Include, so only the entity's own columns are
                // used.
                var query = context.ProcessDashboards.AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // Search tests Name and Data; Description can be sorted on but is not
                    // searched.
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Data.Contains(globalSearch));
                }

                // Counted after the search but before sorting and paging, so totalCount is the
                // full number of matches.
                var totalCount = query.Count();

                // Only sortDesc=true sorts descending; false or a missing value takes the
                // ascending branch.
                if (sortDesc == true)
                {
                    // sortBy is lower-cased before the comparison, so "Name" and "NAME" both
                    // match; a missing or unknown sortBy applies no ordering at all.
                    if (sortBy?.ToLower() == "name")
                    {
                        query = query.OrderByDescending(m => m.Name);
                    }
                    if (sortBy?.ToLower() == "description")
                    {
                        query = query.OrderByDescending(m => m.Description);
                    }

                }
                else
                {
                    if (sortBy?.ToLower() == "name")
                    {
                        query = query.OrderBy(m => m.Name);
                    }
                    if (sortBy?.ToLower() == "description")
                    {
                        query = query.OrderBy(m => m.Description);
                    }
                }



                // Sorting is applied before Skip and Take, so the page is cut from the sorted
                // sequence; e.g. sortBy=name, sortDesc=true, skip=10, take=10 return the 11th to
                // 20th names in descending order.
                query = query.Skip(skip ?? 0).Take(take ?? 10);


                var roles = query.ToList();

                // Fields are returned as stored, with Data passed through as is; the rows go out
                // under roles.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = x.Name,
                    data = x.Data,
                    description = x.Description

                }).ToList();

                // An empty page, including a skip past the last match, gives 400 "No Data Found".
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Same query, sorting and response as SignupProcessDashboardList, but the ApiUser policy
        /// must pass before the action runs.
        /// </summary>
        [HttpGet("ProcessDashboardList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ProcessDashboardList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = default)
        {
            try
            {
                var query = context.ProcessDashboards.AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // A dashboard matches when its Name or its Data contains the search text.
                    query = query.Where(p => p.Name.Contains(globalSearch)
                    || p.Data.Contains(globalSearch));
                }

                // totalCount is taken before ordering and paging.
                var totalCount = query.Count();

                // Ascending order is the default whenever sortDesc is not true.
                if (sortDesc == true)
                {
                    // The two sortBy checks can never both match, so at most one ordering is
                    // applied.
                    if (sortBy?.ToLower() == "name")
                    {
                        query = query.OrderByDescending(m => m.Name);
                    }
                    if (sortBy?.ToLower() == "description")
                    {
                        query = query.OrderByDescending(m => m.Description);
                    }

                }
                else
                {
                    if (sortBy?.ToLower() == "name")
                    {
                        query = query.OrderBy(m => m.Name);
                    }
                    if (sortBy?.ToLower() == "description")
                    {
                        query = query.OrderBy(m => m.Description);
                    }
                }



                // Paging runs on the sorted query when a known sortBy was given, and on the
                // unordered query otherwise.
                query = query.Skip(skip ?? 0).Take(take ?? 10);


                var roles = query.ToList();

                // Each dashboard is returned with its Id, name, data and description.
                var newquery = roles.Select(x => new
                {
                    Id = x.Id,
                    name = x.Name,
                    data = x.Data,
                    description = x.Description

                }).ToList();

                // Status "1" with totalCount and rows under roles; otherwise status "0" in a 400.
                if (newquery.Any())
                {
                    var jsonres = new { status = "1", totalCount, roles = newquery };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    var jsonres = new { status = "0", responseMessage = "No Data Found" };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }
            }
            catch (Exception e)
            {
                // Fixed error text on any exception.
                var jsonres = new { status = "0", responseMessage = "Something Went Wrong" };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Reports whether the current user holds the ProcessDashboardCreate permission, answering
        /// 200 when a matching UserPermissions row exists and 400 "Access is Denied." when none
        /// does, rather than 403.
        /// </summary>
        [HttpGet("ProcessDashboardCreatePermissionCheck")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ProcessDashboardCreatePermissionCheck()
        {
            try
            {

                // The "sub" claim value is compared directly with ApplicationUserId, so it must
                // hold the same user id that UserPermissions stores; FindFirstValue returns null
                // when the claim is absent.
                string currentUserName = User.FindFirstValue(claimType: "sub");
               
                // The filter on Permissions.Name is translated into a join in the query; only the
                // existence of a first matching row matters, and the row itself is not returned.
                var isRealDashboardCreatePermission = context.UserPermissions.Include(x => x.Permissions).AsQueryable()
                   .FirstOrDefault(x => x.Permissions.Name == PermissionCheck.ProcessDashboardCreate && x.ApplicationUserId == currentUserName);

                // Any matching row counts as granted; duplicate rows change nothing.
                if (isRealDashboardCreatePermission != null)
                {
                    var jsonres = new { status = "1", responseMessage = "You Have Required Permission." };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    // A missing permission is answered with 400 status "0", the same status code
                    // as an error, so clients tell the two apart by responseMessage.
                    var jsonres = new { status = "0", responseMessage = "Access is Denied." };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }

            }
            catch (Exception e)
            {
                // This message is spelled "Something went wrong." with a lower-case w, unlike the
                // list actions, so clients matching on text must allow for both.
                var jsonres = new { status = "0", responseMessage = "Something went wrong." };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        /// <summary>
        /// Same check as ProcessDashboardCreatePermissionCheck, but against the
        /// ProcessDashboardUpdate permission name.
        /// </summary>
        [HttpGet("ProcessDashboardUpdatePermissionCheck")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> ProcessDashboardUpdatePermissionCheck()
        {
            try
            {
                // The user id is taken from the "sub" claim and must match ApplicationUserId as
                // stored.
                string currentUserName = User.FindFirstValue(claimType: "sub");

                // The first UserPermissions row for this user whose permission name equals the
                // update permission decides the result.
                var isRealDashboardUpdatePermission = context.UserPermissions.Include(x => x.Permissions).AsQueryable()
                   .FirstOrDefault(x => x.Permissions.Name == PermissionCheck.ProcessDashboardUpdate && x.ApplicationUserId == currentUserName);

                // A found row means granted; no row means denied.
                if (isRealDashboardUpdatePermission != null)
                {
                    var jsonres = new { status = "1", responseMessage = "You Have Required Permission." };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return Ok(json);
                }
                else
                {
                    // Denial is returned as a 400 with status "0".
                    var jsonres = new { status = "0", responseMessage = "Access is Denied." };
                    var json = JsonConvert.SerializeObject(jsonres);
                    return BadRequest(json);
                }

            }
            catch (Exception e)
            {
                // Any exception gives the same 400 with the lower-case "went" message.
                var jsonres = new { status = "0", responseMessage = "Something went wrong." };
                var json = JsonConvert.SerializeObject(jsonres);
                return BadRequest(json);
            }
        }

        #endregion ProcessDashboard


        
    }
}
