/*
 * Serves list and create/update endpoints for analytical reports and for the devices, device
 * parameters and device custom parameters linked to them, all read and written through the EF Core
 * context. Each endpoint first reads the caller's user id from the bearer token and asks
 * UserCustomRoleIdsGetService for the caller's role. Only the "SuperAdmin" and "Digital Monitoring
 * And Analytics" roles get data. List endpoints build a filtered IQueryable, hand it to
 * SortAndPage, then project each row with subqueries for names or linked ids. Write endpoints
 * validate the DTO first, check an action id unless the caller is SuperAdmin, then add or update,
 * log and save in that order.
 */
using FluentValidation.Results;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaCommon.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Services;
using Microsoft.AspNetCore.Authorization;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaApi.Dtos.AnalyticalReporting;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers.Setting
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class AnalyticalReportController : ControllerBase
    {
        /// <summary>
        /// EF Core context that every endpoint here queries and saves through. SortAndPage also
        /// reads its model to find which column names are sortable.
        /// </summary>
        private readonly PharmaCommon.Data.ApplicationDbContext context;
        /// <summary>
        /// Given the context after DetectChanges and before SaveChanges in every write, while the
        /// pending Added or Modified entries are still in the change tracker.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Each MongoDB collection field is bound in the constructor to the collection with the
        /// matching name in the injected database.
        /// </summary>
        private readonly IMongoCollection<MqttReceive> MqttReceiveCollection;
        private readonly IMongoCollection<HourlyPredictions> HourlyPredictionsCollection;
        private readonly IMongoCollection<Hourly> ParamterHourlyCollection;
        private readonly IMongoCollection<Daily> ParamterDailyCollection;
        private readonly IMongoCollection<Monthly> ParamterMonthlyCollection;
        private readonly IMongoCollection<Yearly> ParamterYearlyCollection;
        private readonly IMongoCollection<CustomParameterHourly> CustomParamterHourlyCollection;
        private readonly IMongoCollection<CustomParameterDaily> CustomParamterDailyCollection;
        private readonly IMongoCollection<CustomParameterMonthly> CustomParamterMonthlyCollection;
        private readonly IMongoCollection<CustomParameterYearly> CustomParamterYearlyCollection;
        /// <summary>
        /// Resolves a user id to a role name, an application user and a list of action ids, which
        /// drive every permission branch below.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// Dependencies come from injection. The constructor only stores them and binds the ten
        /// Mongo collections by fixed collection names, so it does no I/O on the relational
        /// database.
        /// </summary>
        public AnalyticalReportController(
            PharmaCommon.Data.ApplicationDbContext context,
            EntityOperationsLoggerService loggerService,
            IMongoDatabase database,
            UserCustomRoleIdsGetService UserCustomRoleIdsGetService

        )
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
            MqttReceiveCollection = database.GetCollection<MqttReceive>("MqttReceive");
            HourlyPredictionsCollection = database.GetCollection<HourlyPredictions>("HourlyPredictions");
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
        /// Lists the parameter links of one analytical report device, with each parameter's name.
        /// Skip, take and sort default to the first 10 rows by Id, descending.
        /// </summary>
        [HttpGet("AnalyticalReportDeviceParameterList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportDeviceParameterList(
           [FromQuery] long? AnalyticalReportDeviceId,
           [FromQuery] string globalSearch,
           [FromQuery] string name,
           [FromQuery] int? skip,
           [FromQuery] int? take,
           [FromQuery] string sortBy,
           [FromQuery] bool? sortDesc = null
       )
        {
            // Reads the raw Authorization header; only a "Bearer " prefix is stripped, and any
            // other text is handed to the JWT reader as it stands.
            var accessToken = Request.Headers["Authorization"];
            var token = accessToken.ToString();
            if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
            {
                token = token.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token to reach its claims. This method has no
            // try/catch, so a header that does not parse throws out of the action.
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
            // Takes the first claim that is either the NameIdentifier claim type or "sub"; the
            // write endpoints below look only at "sub".
            var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier || c.Type == "sub")?.Value;

            var rolename = UserCustomRoleIdsGetService.GetRole(userId);
            // An unknown user or a user without a role gets a 400 whose body is a JSON string with
            // status "0", not a JSON object.
            if (rolename == null)
            {
                var customResponse1 = new { status = "0", message = "Not Authorized" };
                string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                return BadRequest(responseMessage1);
            }

            var applicationUser = UserCustomRoleIdsGetService.GetApplicationUser(userId);

            // Only these two role names reach the query. Any other role falls through to the empty
            // 200 at the end of the method.
            if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
            {
                // Restricts to rows of the requested device; AsQueryable keeps the type as
                // IQueryable so the conditional Where calls below can be reassigned to it.
                var query = context.AnalyticalReportDeviceParameters.Where(mcb => mcb.AnalyticalReportDeviceId == AnalyticalReportDeviceId)
                     .AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // Matches on the decimal text of the ids, so a search for "12" finds Id 12,
                    // 112 and 1203 alike.
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(globalSearch) ||
                        mcb.DeviceParameterId.ToString().Contains(globalSearch)
                    );
                }

                // Missing paging values default to skip 0 and take 10, because SortAndPage reads
                // .Value from both and needs them non-null.
                if (skip == null)
                {
                    skip = 0;
                }
                if (take == null)
                {
                    take = 10;
                }

                // A missing sortDesc counts as true, and true means descending in SortAndPage, so
                // the default order is newest Id first.
                bool sortOrder = (bool)(sortDesc == null ? true : sortDesc);
                // An empty sortBy falls back to "Id". SortAndPage also maps a name it cannot find
                // to "Id".
                string sortColumn = string.IsNullOrEmpty(sortBy) ? "Id" : sortBy;
               
                // The name filter is ANDed with globalSearch. With both set, a row must contain
                // both strings in Id or DeviceParameterId.
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(name) ||
                        mcb.DeviceParameterId.ToString().Contains(name)
                    );
                }

                // Sorting and paging are applied before the projection, so the name subquery below
                // runs only for the rows on the requested page.
                query = SortAndPage(query, sortColumn, sortOrder, skip, take);
                // ParameterName is a correlated subquery on DeviceParameters. It yields null when
                // no parameter has that id, while the row itself is still returned.
                var List = await query.Select(Data => new
                {
                    Data.Id,
                    Data.DeviceParameterId,
                    ParameterName = context.DeviceParameters.Where(x=>x.Id == Data.DeviceParameterId).Select(x=>x.Name).FirstOrDefault(),
                    Data.IsActive
                }).ToListAsync();
                // The page is wrapped as { List: [...] } with no total count, so a client cannot
                // tell from this response how many pages exist.
                return Ok(new
                {
                    List
                     });
            }
            // A caller whose role exists but is not one of the two allowed roles gets 200 with an
            // empty object rather than an error.
            return Ok(new { });
        }

        /// <summary>
        /// Same flow as the parameter list above, over the custom parameter links of one report
        /// device. The name comes from DeviceCustomParameters.
        /// </summary>
        [HttpGet("AnalyticalReportDeviceCustomParameterList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportDeviceCustomParameterList(
           [FromQuery] long? AnalyticalReportDeviceId,
           [FromQuery] string globalSearch,
           [FromQuery] string name,
           [FromQuery] int? skip,
           [FromQuery] int? take,
           [FromQuery] string sortBy,
           [FromQuery] bool? sortDesc = null
       )
        {
            var accessToken = Request.Headers["Authorization"];
            var token = accessToken.ToString();
            if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
            {
                token = token.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
            var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier || c.Type == "sub")?.Value;

            var rolename = UserCustomRoleIdsGetService.GetRole(userId);
            if (rolename == null)
            {
                var customResponse1 = new { status = "0", message = "Not Authorized" };
                string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                return BadRequest(responseMessage1);
            }

            var applicationUser = UserCustomRoleIdsGetService.GetApplicationUser(userId);

            // Role gate identical to the other lists; only SuperAdmin and "Digital Monitoring And
            // Analytics" see rows.
            if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
            {
                var query = context.AnalyticalReportDeviceCustomParameters.Where(mcb => mcb.AnalyticalReportDeviceId == AnalyticalReportDeviceId)
                     .AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // Substring match on the text of Id or DeviceCustomParameterId, e.g. "7"
                    // matches ids 7, 17 and 70.
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(globalSearch) ||
                        mcb.DeviceCustomParameterId.ToString().Contains(globalSearch)
                    );
                }

                if (skip == null)
                {
                    skip = 0;
                }
                if (take == null)
                {
                    take = 10;
                }

                bool sortOrder = (bool)(sortDesc == null ? true : sortDesc);
                string sortColumn = string.IsNullOrEmpty(sortBy) ? "Id" : sortBy;
               
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(name) ||
                        mcb.DeviceCustomParameterId.ToString().Contains(name)
                    );
                }

                // The page is cut before the CustomParameterName subquery, so names are resolved
                // only for the returned rows.
                query = SortAndPage(query, sortColumn, sortOrder, skip, take);
                var List = await query.Select(Data => new
                {
                    Data.Id,
                    Data.DeviceCustomParameterId,
                    CustomParameterName = context.DeviceCustomParameters.Where(x=>x.Id == Data.DeviceCustomParameterId).Select(x=>x.Name).FirstOrDefault(),
                    Data.IsActive
                }).ToListAsync();
                return Ok(new
                {
                    List
                     });
            }
            // Other roles end here with an empty 200 body.
            return Ok(new { });
        }

        /// <summary>
        /// Lists the devices linked to one analytical report, with each device's name, using the
        /// same token, role, filter and paging steps as the lists above.
        /// </summary>
        [HttpGet("AnalyticalReportDeviceList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportDeviceList(
           [FromQuery] long? AnalyticalReportId,
           [FromQuery] string globalSearch,
           [FromQuery] string name,
           [FromQuery] int? skip,
           [FromQuery] int? take,
           [FromQuery] string sortBy,
           [FromQuery] bool? sortDesc = null
       )
        {
            var accessToken = Request.Headers["Authorization"];
            var token = accessToken.ToString();
            if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
            {
                token = token.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
            var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier || c.Type == "sub")?.Value;

            var rolename = UserCustomRoleIdsGetService.GetRole(userId);
            if (rolename == null)
            {
                var customResponse1 = new { status = "0", message = "Not Authorized" };
                string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                return BadRequest(responseMessage1);
            }

            var applicationUser = UserCustomRoleIdsGetService.GetApplicationUser(userId);

            if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
            {
                // Filters by the report id from the query string; the searches below narrow this
                // set further.
                var query = context.AnalyticalReportDevices.Where(mcb => mcb.AnalyticalReportId == AnalyticalReportId)
                     .AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // Search compares the text of the link row's Id and of DeviceId, not the
                    // device's name.
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(globalSearch) ||
                        mcb.DeviceId.ToString().Contains(globalSearch)
                    );
                }

                if (skip == null)
                {
                    skip = 0;
                }
                if (take == null)
                {
                    take = 10;
                }

                bool sortOrder = (bool)(sortDesc == null ? true : sortDesc);
                string sortColumn = string.IsNullOrEmpty(sortBy) ? "Id" : sortBy;
               
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(name) ||
                        mcb.DeviceId.ToString().Contains(name)
                    );
                }

                // Sorting uses columns of the AnalyticalReportDevice rows, so sortBy "DeviceName"
                // is not a column there and orders by Id.
                query = SortAndPage(query, sortColumn, sortOrder, skip, take);
                var List = await query.Select(Data => new
                {
                    Data.Id,
                    Data.DeviceId,
                    DeviceName = context.Devices.Where(x=>x.Id == Data.DeviceId).Select(x=>x.Name).FirstOrDefault(),
                    Data.IsActive
                }).ToListAsync();
                return Ok(new
                {
                    List
                     });
            }
            // Other roles end here with an empty 200 body.
            return Ok(new { });
        }

        /// <summary>
        /// Lists the reports owned by the user named in the route, which can be any user, not only
        /// the caller. Each report carries its linked device, parameter and custom parameter ids.
        /// </summary>
        [HttpGet("UserAnalyticalReportList/{ApplicationUserId}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> UserAnalyticalReportList(string ApplicationUserId,
           [FromQuery] string globalSearch,
           [FromQuery] string name,
           [FromQuery] string graphType,
           [FromQuery] int? skip,
           [FromQuery] int? take,
           [FromQuery] string sortBy,
           [FromQuery] bool? sortDesc = null
       )
        {
            var accessToken = Request.Headers["Authorization"];
            var token = accessToken.ToString();
            if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
            {
                token = token.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
            var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier || c.Type == "sub")?.Value;

            var rolename = UserCustomRoleIdsGetService.GetRole(userId);
            if (rolename == null)
            {
                var customResponse1 = new { status = "0", message = "Not Authorized" };
                string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                return BadRequest(responseMessage1);
            }

            var applicationUser = UserCustomRoleIdsGetService.GetApplicationUser(userId);

            if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
            {
                // Filters on the route's ApplicationUserId. The caller's own id is used only for
                // the role lookup.
                var query = context.AnalyticalReports.Where(mcb => mcb.ApplicationUserId == ApplicationUserId)
                     .AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // GraphType is searched as a substring here, while the graphType parameter
                    // below requires an exact match.
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(globalSearch) ||
                        mcb.GraphType.Contains(globalSearch)
                    );
                }

                if (skip == null)
                {
                    skip = 0;
                }
                if (take == null)
                {
                    take = 10;
                }

                bool sortOrder = (bool)(sortDesc == null ? true : sortDesc);
                string sortColumn = string.IsNullOrEmpty(sortBy) ? "Id" : sortBy;
               
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(name) ||
                        mcb.GraphType.Contains(name)
                    );
                }

                // Exact GraphType filter that stacks with the substring filters, so all supplied
                // conditions must hold at once.
                if (!string.IsNullOrEmpty(graphType))
                {
                    query = query.Where(mcb => mcb.GraphType == graphType);
                }

                // The page is taken before the three id-list subqueries, which then run only for
                // the reports on that page.
                query = SortAndPage(query, sortColumn, sortOrder, skip, take);
                var List = await query.Select(Data => new
                {
                    Data.Id,
                    Data.GraphType,
                    Data.Name,
                    DeviceIds = context.AnalyticalReportDevices.Where(x=>x.AnalyticalReportId == Data.Id).Select(x=>x.DeviceId).ToList(),
                    DeviceParameters = context.AnalyticalReportDeviceParameters.Where(x=>x.AnalyticalReportDevice.AnalyticalReportId == Data.Id).Select(x=>x.DeviceParameterId).ToList(),
                    DeviceCustomParameters = context.AnalyticalReportDeviceCustomParameters.Where(x=>x.AnalyticalReportDevice.AnalyticalReportId == Data.Id).Select(x=>x.DeviceCustomParameterId).ToList(),
                    
                    Data.IsActive
                }).ToListAsync();
                return Ok(new
                {
                    List
                     });
            }
            // Other roles end here with an empty 200 body.
            return Ok(new { });
        }

        /// <summary>
        /// Lists reports of every user, with the owner's details, and adds a filter on the owning
        /// user.
        /// </summary>
        [HttpGet("AllAnalyticalReportList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AllAnalyticalReportList(
           [FromQuery] string globalSearch,
           [FromQuery] string name,
           [FromQuery] string graphType,
           [FromQuery] string applicationUserName,
           [FromQuery] int? skip,
           [FromQuery] int? take,
           [FromQuery] string sortBy,
           [FromQuery] bool? sortDesc = null
       )
        {
            var accessToken = Request.Headers["Authorization"];
            var token = accessToken.ToString();
            if (!string.IsNullOrEmpty(token) && token.StartsWith("Bearer "))
            {
                token = token.Substring("Bearer ".Length).Trim();
            }

            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
            var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier || c.Type == "sub")?.Value;

            var rolename = UserCustomRoleIdsGetService.GetRole(userId);
            if (rolename == null)
            {
                var customResponse1 = new { status = "0", message = "Not Authorized" };
                string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                return BadRequest(responseMessage1);
            }

            var applicationUser = UserCustomRoleIdsGetService.GetApplicationUser(userId);

            if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
            {
                // No owner filter to start with; every report is a candidate.
                var query = context.AnalyticalReports.AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(globalSearch) ||
                        mcb.GraphType.Contains(globalSearch)
                    );
                }

                if (skip == null)
                {
                    skip = 0;
                }
                if (take == null)
                {
                    take = 10;
                }

                bool sortOrder = (bool)(sortDesc == null ? true : sortDesc);
                string sortColumn = string.IsNullOrEmpty(sortBy) ? "Id" : sortBy;
               
                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(mcb =>
                        mcb.Id.ToString().Contains(name) ||
                        mcb.GraphType.Contains(name)
                    );
                }

                if (!string.IsNullOrEmpty(graphType))
                {
                    // Exact GraphType match, combined with the other filters.
                    query = query.Where(mcb => mcb.GraphType == graphType);
                }

                if (!string.IsNullOrEmpty(applicationUserName))
                {
                    // The user filter is a substring match on user name, name, email or phone.
                    query = query.Where(mcb => mcb.ApplicationUsers.UserName.Contains(applicationUserName)
                    || mcb.ApplicationUsers.Name.Contains(applicationUserName)
                    || mcb.ApplicationUsers.Email.Contains(applicationUserName)
                    || mcb.ApplicationUsers.PhoneNumber.Contains(applicationUserName));
                }

                // Sortable columns are those of AnalyticalReport, so the owner's fields cannot be
                // used for sortBy; such names fall back to Id.
                query = SortAndPage(query, sortColumn, sortOrder, skip, take);
                var List = await query.Select(Data => new
                {
                    Data.Id,
                    Data.GraphType,
                    Data.Name,
                    ApplicationUser = Data.ApplicationUsers == null ? null : new ApplicationUserOutputDto
                    {
                        Id = Data.ApplicationUsers.Id,
                        UserName = Data.ApplicationUsers.UserName,
                        Email = Data.ApplicationUsers.Email,
                        PhoneNumber = Data.ApplicationUsers.PhoneNumber,
                        Role = Data.ApplicationUsers.RoleName,
                        IsActive = Data.ApplicationUsers.LockoutEnd == null
                    },
                    DeviceIds = context.AnalyticalReportDevices.Where(x=>x.AnalyticalReportId == Data.Id).Select(x=>x.DeviceId).ToList(),
                    DeviceParameters = context.AnalyticalReportDeviceParameters.Where(x=>x.AnalyticalReportDevice.AnalyticalReportId == Data.Id).Select(x=>x.DeviceParameterId).ToList(),
                    DeviceCustomParameters = context.AnalyticalReportDeviceCustomParameters.Where(x=>x.AnalyticalReportDevice.AnalyticalReportId == Data.Id).Select(x=>x.DeviceCustomParameterId).ToList(),
                    
                    Data.IsActive
                }).ToListAsync();
                return Ok(new
                {
                    List
                     });
            }
            // Other roles end here with an empty 200 body.
            return Ok(new { });
        }
        
        /// <summary>
        /// One route both creates and updates a report. A null Id in the DTO means create, and any
        /// value means update of that row.
        /// </summary>
        [HttpPost("AnalyticalReportCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportCreate([FromBody] AnalyticalReportDto AnalyticalReportDto)
        {
            // The DTO's nested FluentValidation validator runs before any token or database work;
            // a failure skips straight to the else branch.
            var validations = new AnalyticalReportDto.AnalyticalReportDtoValidator();
            ValidationResult results = validations.Validate(AnalyticalReportDto);
            if (results.IsValid)
            {
                // Everything inside, from token parsing to SaveChanges, is caught by the bare
                // catch below and answered as "Something Went Wrong".
                try
                {
                    if (AnalyticalReportDto.Id == null)
                    {
                        // token starts empty. A header without the "Bearer " prefix leaves it
                        // empty, and ReadJwtToken throws on that, which lands in the catch.
                        string token = "";
                        var accessToken = Request.Headers["Authorization"];
                        var stringToken = accessToken.ToString();
                        if (!string.IsNullOrEmpty(stringToken) && stringToken.StartsWith("Bearer "))
                        {
                            token = stringToken.Substring("Bearer ".Length).Trim();
                        }

                        var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                        var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
                        // Only the "sub" claim is read here, unlike the list endpoints, which also
                        // accept the NameIdentifier claim type.
                        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                        var rolename = UserCustomRoleIdsGetService.GetRole(userId);
                        // Action ids are loaded before the role null check; they are only
                        // consulted once the role is one of the allowed two.
                        var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                        if (rolename == null)
                        {
                            var customResponse1 = new { status = "0", message = "Not Authorized" };
                            string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                            return BadRequest(responseMessage1);
                        }

                        if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
                        {
                            // SuperAdmin skips the action check; the other allowed role needs
                            // action id 71 to create.
                            if (rolename == "SuperAdmin" || Actions.Contains(71))
                            {
                                // The owner comes from the DTO, not from the token, so a report
                                // can be created for another user. The Id is left for the database
                                // to assign.
                                var Data = new AnalyticalReport
                                {
                                    ApplicationUserId = AnalyticalReportDto.ApplicationUserId,
                                    Name = AnalyticalReportDto.Name,
                                    GraphType = AnalyticalReportDto.GraphType,
                                };

                                context.AnalyticalReports.Add(Data);
                                // Change detection runs before the logger is called, so the new
                                // entity is in the tracker as Added when the log is generated.
                                // SaveChanges comes last.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                // Data.Id holds the key generated by the database, because
                                // SaveChanges has filled it in by this point.
                                var customResponse = new { status = "1", message = "Analytical Report Created",Id = Data.Id };
                                string responseMessage = JsonConvert.SerializeObject(customResponse);
                                return Ok(responseMessage);
                            }

                            // Allowed role but missing action 71.
                            var customResponse2 = new { status = "0", message = "You Don't Have Permission" };
                            string responseMessage2 = JsonConvert.SerializeObject(customResponse2);
                            return BadRequest(responseMessage2);

                        }

                        // Role exists but is neither SuperAdmin nor "Digital Monitoring And
                        // Analytics".
                        var customResponse3 = new { status = "0", message = "You Don't Have The Right To Access" };
                        string responseMessage3 = JsonConvert.SerializeObject(customResponse3);
                        return BadRequest(responseMessage3);
                    }
                    else
                    {
                        string token = "";
                        var accessToken = Request.Headers["Authorization"];
                        var stringToken = accessToken.ToString();
                        if (!string.IsNullOrEmpty(stringToken) && stringToken.StartsWith("Bearer "))
                        {
                            token = stringToken.Substring("Bearer ".Length).Trim();
                        }

                        var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                        var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
                        var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                        var rolename = UserCustomRoleIdsGetService.GetRole(userId);
                        var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                        if (rolename == null)
                        {
                            var customResponse1 = new { status = "0", message = "Not Authorized" };
                            string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                            return BadRequest(responseMessage1);
                        }

                        if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
                        {
                            // Updating needs action id 72 unless the caller is SuperAdmin.
                            if (rolename == "SuperAdmin" || Actions.Contains(72))
                            {
                                // Loads the tracked row by the DTO's Id; FirstOrDefault gives null
                                // when no report has that Id.
                                var Data = context.AnalyticalReports.Where(x => x.Id == AnalyticalReportDto.Id).FirstOrDefault();
                                if (Data != null)
                                {
                                    // The owner is overwritten from the DTO too, so an update can
                                    // move a report to another user.
                                    Data.ApplicationUserId = AnalyticalReportDto.ApplicationUserId;
                                    Data.Name = AnalyticalReportDto.Name;
                                    Data.GraphType = AnalyticalReportDto.GraphType;

                                    // Update on an already tracked entity marks all of its
                                    // properties modified, so every column is written, not only
                                    // the changed ones.
                                    context.AnalyticalReports.Update(Data);
                                    context.ChangeTracker.DetectChanges();
                                    // Called after DetectChanges and before SaveChanges, as in the
                                    // create branch, so the pending changes are still in the
                                    // tracker.
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();

                                    var customResponse = new { status = "1", message = "Analytical Report Updated",Id = Data.Id };
                                    string responseMessage = JsonConvert.SerializeObject(customResponse);
                                    return Ok(responseMessage);
                                }

                                // A missing report is answered with status "0" and the text
                                // "Invalid Credential".
                                var customResponse2 = new { status = "0", message = "Invalid Credential" };
                                string responseMessage2 = JsonConvert.SerializeObject(customResponse2);
                                return BadRequest(responseMessage2);
                            }

                            // Allowed role but missing action 72.
                            var customResponse1 = new { status = "0", message = "You Don't Have Permission" };
                            string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                            return BadRequest(responseMessage1);

                        }

                        // Role exists but is not one of the two allowed roles.
                        var customResponse3 = new { status = "0", message = "You Don't Have The Right To Access" };
                        string responseMessage3 = JsonConvert.SerializeObject(customResponse3);
                        return BadRequest(responseMessage3);

                    }

                }
                catch
                {
                    // The exception is discarded; the client only sees this fixed message, and
                    // nothing here records the cause.
                    var customResponse = new { status = "0", message = "Something Went Wrong" };
                    string responseMessage = JsonConvert.SerializeObject(customResponse);
                    return BadRequest(responseMessage);
                }
            }
            else
            {
                // IsValid is false only when Errors is non-empty, so FirstOrDefault returns an
                // error here. Only the first message is sent back.
                var errors = results.Errors.FirstOrDefault();
                var customResponse = new { status = "0", message = errors.ErrorMessage };
                string responseMessage = JsonConvert.SerializeObject(customResponse);
                return BadRequest(responseMessage);
            }
        }
        
        /// <summary>
        /// Creates or updates one link between a report and a device. Both cases need action id 75
        /// unless the caller is SuperAdmin.
        /// </summary>
        [HttpPost("AnalyticalReportDeviceCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> AnalyticalReportDeviceCreateUpdate([FromBody] AnalyticalReportDeviceDto AnalyticalReportDeviceDto)
        {
            var validations = new AnalyticalReportDeviceDto.AnalyticalReportDeviceDtoValidator();
            ValidationResult results = validations.Validate(AnalyticalReportDeviceDto);
            if (results.IsValid)
            {
                try
                {
                    // Token handling matches AnalyticalReportCreate; an empty or unparsable token
                    // throws into the catch below.
                    string token = "";
                    var stringToken = Request.Headers["Authorization"].ToString();
                    if (!string.IsNullOrEmpty(stringToken) && stringToken.StartsWith("Bearer "))
                    {
                        token = stringToken.Substring("Bearer ".Length).Trim();
                    }

                    var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                    var jwtSecurityToken = tokenHandler.ReadJwtToken(token);
                    var userId = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                    var rolename = UserCustomRoleIdsGetService.GetRole(userId);
                    var Actions = UserCustomRoleIdsGetService.GetActionIds(userId);
                    if (rolename == null)
                    {
                        var customResponse1 = new { status = "0", message = "Not Authorized" };
                        string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                        return BadRequest(responseMessage1);
                    }

                    if (new[] { "SuperAdmin", "Digital Monitoring And Analytics" }.Contains(rolename))
                    {
                        // One action id, 75, covers both create and update of device links.
                        if (rolename == "SuperAdmin" || Actions.Contains(75))
                        {
                            if (AnalyticalReportDeviceDto.Id == null)
                            {
                                // Loads the device ids already linked to the target report and
                                // checks them in memory. Report 5 already holding device 9 means a
                                // second add of device 9 returns "Already Added".
                                var deviceIds = context.AnalyticalReportDevices.Where(x => x.AnalyticalReportId == AnalyticalReportDeviceDto.AnalyticalReportId).Select(x=>x.DeviceId).ToList();
                                // This duplicate check runs only on the create path.
                                if(deviceIds.Contains(AnalyticalReportDeviceDto.DeviceId))
                                {
                                    var customResponse4 = new { status = "0", message = "Already Added" };
                                    string responseMessage4 = JsonConvert.SerializeObject(customResponse4);
                                    return BadRequest(responseMessage4);
                                }

                                // The new link carries just the report and device ids; its
                                // parameter links are added elsewhere.
                                var Data = new AnalyticalReportDevice
                                {
                                    AnalyticalReportId = AnalyticalReportDeviceDto.AnalyticalReportId,
                                    DeviceId = AnalyticalReportDeviceDto.DeviceId,
                                };

                                context.AnalyticalReportDevices.Add(Data);
                                // Same order as the report writes: detect changes, log the pending
                                // Added entry, then save so the generated Id is filled in for the
                                // response.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                var customResponse = new { status = "1", message = "Analytical Report Device Created", Id = Data.Id };
                                string responseMessage = JsonConvert.SerializeObject(customResponse);
                                return Ok(responseMessage);
                            }
                            else
                            {
                                // Update path: loads the link by the DTO's Id and may move it to
                                // another report or device.
                                var Data = context.AnalyticalReportDevices.Where(x => x.Id == AnalyticalReportDeviceDto.Id).FirstOrDefault();
                                if (Data != null)
                                {
                                    Data.AnalyticalReportId = AnalyticalReportDeviceDto.AnalyticalReportId;
                                    Data.DeviceId = AnalyticalReportDeviceDto.DeviceId;

                                    // Update on the tracked row writes every column; the logger
                                    // again sees the changes before SaveChanges.
                                    context.AnalyticalReportDevices.Update(Data);
                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);
                                    context.SaveChanges();

                                    var customResponse = new { status = "1", message = "Analytical Report Device Updated", Id = Data.Id };
                                    string responseMessage = JsonConvert.SerializeObject(customResponse);
                                    return Ok(responseMessage);
                                }

                                // A missing link is answered with status "0" and the text "Invalid
                                // Credential".
                                var customResponse2 = new { status = "0", message = "Invalid Credential" };
                                string responseMessage2 = JsonConvert.SerializeObject(customResponse2);
                                return BadRequest(responseMessage2);
                            }
                        }

                        // Allowed role but missing action 75.
                        var customResponse1 = new { status = "0", message = "You Don't Have Permission" };
                        string responseMessage1 = JsonConvert.SerializeObject(customResponse1);
                        return BadRequest(responseMessage1);

                    }

                    // Role exists but is not one of the two allowed roles.
                    var customResponse3 = new { status = "0", message = "You Don't Have The Right To Access" };
                    string responseMessage3 = JsonConvert.SerializeObject(customResponse3);
                    return BadRequest(responseMessage3);

                }
                catch
                {
                    // Covers token parsing, role lookups and database errors alike, with no detail
                    // returned.
                    var customResponse = new { status = "0", message = "Something Went Wrong" };
                    string responseMessage = JsonConvert.SerializeObject(customResponse);
                    return BadRequest(responseMessage);
                }
            }
            else
            {
                // Only the first validation message is returned, as in AnalyticalReportCreate.
                var errors = results.Errors.FirstOrDefault();
                var customResponse = new { status = "0", message = errors.ErrorMessage };
                string responseMessage = JsonConvert.SerializeObject(customResponse);
                return BadRequest(responseMessage);
            }
        }

        /// <summary>
        /// Orders the rows by the column that sortBy names, in any case (a name that is no column of
        /// the rows orders by Id), and returns the page that skip and take ask for.
        /// </summary>
        private IQueryable<T> SortAndPage<T>(IQueryable<T> query, string sortColumn, bool sortOrder, int? skip, int? take)
        {
            // T must be an entity type in the context's model, because its mapped property names
            // are read from there. The match ignores case: "graphtype" becomes "GraphType", and
            // "foo" becomes "Id", so T also needs an Id property.
            string column = context.Model.FindEntityType(typeof(T)).GetProperties().Select(x => x.Name).FirstOrDefault(x => string.Equals(x, sortColumn, StringComparison.OrdinalIgnoreCase)) ?? "Id";
            // EF.Property with the resolved name lets the column be picked at run time and still
            // be translated into the SQL ORDER BY. true means descending.
            query = sortOrder ? query.OrderByDescending(x => EF.Property<object>(x, column)) : query.OrderBy(x => EF.Property<object>(x, column));
            // Callers must give non-null skip and take; .Value throws otherwise. With skip 20 and
            // take 10 this returns rows 21 to 30 of the sorted set.
            return query.Skip(skip.Value).Take(take.Value);
        }
    }
}
