/*
 * Serves the real-time dashboard API. Dashboard records are listed, created, updated, deleted and
 * viewed through the Entity Framework context. Alert notifications and current, hourly, daily,
 * monthly and yearly parameter values are read from MongoDB and joined with relational alert,
 * parameter and unit rows. Most actions first read the bearer token's sub claim and fetch a role
 * name and action ids from UserCustomRoleIdsGetService. They then admit SuperAdmin, or the Digital
 * Monitoring And Analytics role when it holds the required action id. Values are converted between
 * units by multiplying with a stored rate, and every reply is Newtonsoft-serialized JSON text with
 * Result "1" or "0", returned through Ok or BadRequest.
 */
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models;
using PharmaCommon.Models.Dashboard;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.MongoDb.DeviceParamter;
using PharmaCommon.Models.User;
using PharmaCommon.Services;

namespace PharmaApi.Controllers.Dashboard
{
    /// <summary>
    /// Routes resolve to api/RealDashboard/..., because [controller] is replaced by the class name
    /// without its Controller suffix. Every field is read-only and set once in the constructor from
    /// injected services, so actions share no mutable state between requests.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class RealDashboardController : ControllerBase
    {
        /// <summary>
        /// Notification documents queried with an $in filter on AlertActionId in
        /// GetRealDashboardAlertActionList. Each one points back to a relational AlertAction row
        /// through that id.
        /// </summary>
        private readonly IMongoCollection<AlertNotification> AlertNotificationCollection;
        /// <summary>
        /// Holds the latest reading per device parameter. The card action reads only its Value
        /// field, and only when IsCurrent is true.
        /// </summary>
        private readonly IMongoCollection<CurrentValue> DeviceParameterCurrentValueCollection;
        /// <summary>
        /// This and the next three collections hold averages keyed by DeviceParameterId plus Year,
        /// Month, Day and Hour, as far as each granularity needs. The card and graph actions
        /// project only their Avg field.
        /// </summary>
        private readonly IMongoCollection<Yearly> DeviceParameterYearlyCollection;
        private readonly IMongoCollection<Monthly> DeviceParameterMonthlyCollection;
        private readonly IMongoCollection<Daily> DeviceParameterDailyCollection;
        private readonly IMongoCollection<Hourly> DeviceParameterHourlyCollection;
        /// <summary>
        /// Mirrors the five device parameter collections above for custom parameters, keyed by
        /// DeviceCustomParameterId instead of DeviceParameterId.
        /// </summary>
        private readonly IMongoCollection<CustomParameterCurrent> DeviceCustomParameterCurrentValueCollection;
        private readonly IMongoCollection<CustomParameterYearly> DeviceCustomParameterYearlyCollection;
        private readonly IMongoCollection<CustomParameterMonthly> DeviceCustomParameterMonthlyCollection;
        private readonly IMongoCollection<CustomParameterDaily> DeviceCustomParameterDailyCollection;
        private readonly IMongoCollection<CustomParameterHourly> DeviceCustomParameterHourlyCollection;
        /// <summary>
        /// Relational store for dashboards, alert actions, device parameters, custom parameters,
        /// units and unit conversion rates. It also opens the transaction used in
        /// DashboardCreateUpdate.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Turns the token's sub value into a role name and a collection of numeric action ids.
        /// Every guarded action calls both GetRole and GetActionIds with the same identifier.
        /// </summary>
        private readonly Services.UserCustomRoleIdsGetService UserCustomRoleIdsGetService;
        /// <summary>
        /// Receives the context in the create, update and delete paths before changes are saved, so
        /// it works on whatever the context is tracking at that moment.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;

        /// <summary>
        /// All dependencies come from dependency injection. GetCollection only builds collection
        /// handles, so constructing the controller does not contact MongoDB.
        /// </summary>
        public RealDashboardController(IMongoDatabase database, ApplicationDbContext context, EntityOperationsLoggerService loggerService, Services.UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            // Collection names are literal strings and must match the names under which the
            // documents are stored. MongoDB treats an unknown name as an empty collection, so a
            // mismatch shows up as missing data, not as an error.
            AlertNotificationCollection = database.GetCollection<AlertNotification>("AlertNotification");

            DeviceParameterCurrentValueCollection = database.GetCollection<CurrentValue>("CurrentValue");
            DeviceParameterYearlyCollection = database.GetCollection<Yearly>("Yearly");
            DeviceParameterMonthlyCollection = database.GetCollection<Monthly>("Monthly");
            DeviceParameterDailyCollection = database.GetCollection<Daily>("Daily");
            DeviceParameterHourlyCollection = database.GetCollection<Hourly>("Hourly");

            // Custom parameter collections use a CustomParameter prefix, so both families can live
            // in the same database.
            DeviceCustomParameterCurrentValueCollection = database.GetCollection<CustomParameterCurrent>("CustomParameterCurrent");
            DeviceCustomParameterYearlyCollection = database.GetCollection<CustomParameterYearly>("CustomParameterYearly");
            DeviceCustomParameterMonthlyCollection = database.GetCollection<CustomParameterMonthly>("CustomParameterMonthly");
            DeviceCustomParameterDailyCollection = database.GetCollection<CustomParameterDaily>("CustomParameterDaily");
            DeviceCustomParameterHourlyCollection = database.GetCollection<CustomParameterHourly>("CustomParameterHourly");

            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }
        #region GetNotification
        /// <summary>
        /// Pages alert actions from the relational store and builds a display label for each. It
        /// needs only the ApiUser policy and reads no role or action ids. globalSearch filters on
        /// the linked alert's name, Count is taken before paging, and skip/take default to 0 and
        /// 10. Example: 25 matches with skip 20 give Count 25 and 5 items.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetAlerts")]
        public async Task<IActionResult> GetAlerts([FromQuery] string? globalSearch, int? skip, int? take)
        {
            // Any exception, including a database failure or a null alert inside the search
            // filter, ends in the catch below with Result "0".
            try
            {
                // The three Includes load the alert and whichever parameter link is set, so the
                // in-memory projection can read their names after the query runs.
                var Alerts = context.AlertActions
                                    .Include(x => x.Alerts)
                                    .Include(x => x.DeviceParameters).Include(x => x.DeviceCustomParameters)
                                    .AsQueryable();

                // An empty or missing search term leaves the query unfiltered.
                if (!string.IsNullOrEmpty(globalSearch))
                {
                    Alerts = Alerts.Where(p => p.Alerts.Name.Contains(globalSearch));
                }
                // Count runs as its own database query over the filtered set, before Skip and Take
                // narrow it.
                int Count = Alerts.Count();
                var AlertActions = Alerts.Skip(skip ?? 0).Take(take ?? 10);

                // ToList runs the paged query, and the projection then runs in memory. Label joins
                // the alert name with the parameter name and the custom parameter name, each after
                // a colon, and skips any part whose link is null. For example, an alert named High
                // on parameter Temp gives "High:Temp", and an alert with neither link gives just
                // "High".
                var AlertActionList = AlertActions.ToList().Select(x => new
                {
                    x.Id,
                    Label = $"{x?.Alerts?.Name}{(x?.DeviceParameters != null ? ":" + x?.DeviceParameters?.Name : "")}{(x?.DeviceCustomParameters != null ? ":" + x?.DeviceCustomParameters?.Name : "")}",
                    x.Alerts?.Color,
                }).ToList();

                // An empty page is answered with BadRequest but Result "1". Clients must read the
                // message as well as the status to tell "no rows" apart from a failure, which uses
                // Result "0".
                if (AlertActionList.Any())
                {
                    var Message = new { Result = "1", Count = Count, AlertActionList };
                    // Newtonsoft builds the JSON text here, and that string is what Ok returns as
                    // the body.
                    var SuccessMessage = JsonConvert.SerializeObject(Message);
                    return Ok(SuccessMessage);
                }
                else
                {
                    var Message = new { Result = "1", Message = "No Data Found" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                // The exception itself is discarded, so callers only ever see this generic
                // message.
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region RealDashboardList
        /// <summary>
        /// Returns the same id and name page as RealDashboardList. It carries no Authorize
        /// attribute and reads no token, role or action ids. globalSearch and name both filter Name
        /// with Contains, so when both are given a dashboard must match each.
        /// </summary>
        [HttpGet("SignupRealDashboardList")]
        public async Task<IActionResult> SignupRealDashboardList([FromQuery] string? globalSearch, string? name, int? skip, int? take, string? sortBy, bool? sortDesc)
        {
            try
            {
                var RealDashboards = context.RealDashboards.AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    RealDashboards = RealDashboards.Where(p => p.Name.Contains(globalSearch));
                }
                if (!string.IsNullOrEmpty(name))
                {
                    RealDashboards = RealDashboards.Where(p => p.Name.Contains(name));
                }
                // sortBy is lower-cased before matching, so "Name" and "NAME" both sort by name.
                // Any other value, or none, sorts by Id, and a missing sortDesc means ascending.
                switch (sortBy?.ToLower())
                {
                    case "name":
                        RealDashboards = (sortDesc ?? false) ? RealDashboards.OrderByDescending(p => p.Name) : RealDashboards.OrderBy(p => p.Name);
                        break;
                    default:
                        RealDashboards = (sortDesc ?? false) ? RealDashboards.OrderByDescending(p => p.Id) : RealDashboards.OrderBy(p => p.Id);
                        break;
                }
                // Count reflects the filters but not the paging, so the client can work out the
                // number of pages.
                int Count = RealDashboards.Count();
                RealDashboards = RealDashboards.Skip(skip ?? 0).Take(take ?? 10);

                // The Select is part of the database query, so only Id and Name are read.
                var Requesteds = RealDashboards.Select(x => new
                {
                    x.Id,
                    x.Name,
                }).ToList();
                // Same reply convention as GetAlerts: an empty page is a BadRequest that still
                // carries Result "1".
                if (Requesteds.Any())
                {
                    var Message = new { Result = "1", Count = Count, Requesteds };
                    var SuccessMessage = JsonConvert.SerializeObject(Message);
                    return Ok(SuccessMessage);
                }
                else
                {
                    var Message = new { Result = "1", Message = "No Data Found" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        /// <summary>
        /// Role-gated version of the dashboard listing. Only SuperAdmin or the Digital Monitoring
        /// And Analytics role passes the first check. The latter also needs action id 1 or 81,
        /// while SuperAdmin needs no action id. Filtering, sorting, counting and paging then match
        /// SignupRealDashboardList.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("RealDashboardList")]
        public async Task<IActionResult> RealDashboardList([FromQuery] string? globalSearch, string? name, int? skip, int? take, string? sortBy, bool? sortDesc)
        {
            try
            {
                // Token stays empty unless the header starts with exactly "Bearer ", which is
                // case-sensitive with one space. An empty token makes ReadJwtToken throw, and the
                // catch reports that as Something Went Wrong.
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }
                // ReadJwtToken parses the token so its claims can be read here. The sub claim is
                // the single key used for both the role lookup and the action id lookup.
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);
                // When there is no sub claim, Identifier is null and is still passed to the
                // service. The null-forgiving operator only silences the nullable warning.
                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                // A null role is checked before the role-name comparisons and gets its own Not
                // Authorized message.
                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }

                // Role names are compared by exact string equality, including case and spacing.
                if (RoleName == ("SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    // SuperAdmin is tested again here so that it skips the action id test. A
                    // Digital Monitoring And Analytics user needs 1 or 81 in ActionIds.
                    if (RoleName == ("SuperAdmin") || ActionIds.Contains(1) || ActionIds.Contains(81))
                    {
                        var RealDashboards = context.RealDashboards.AsQueryable();
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            RealDashboards = RealDashboards.Where(p => p.Name.Contains(globalSearch));
                        }
                        if (!string.IsNullOrEmpty(name))
                        {
                            RealDashboards = RealDashboards.Where(p => p.Name.Contains(name));
                        }
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                RealDashboards = (sortDesc ?? false) ? RealDashboards.OrderByDescending(p => p.Name) : RealDashboards.OrderBy(p => p.Name);
                                break;
                            default:
                                RealDashboards = (sortDesc ?? false) ? RealDashboards.OrderByDescending(p => p.Id) : RealDashboards.OrderBy(p => p.Id);
                                break;
                        }
                        // The count is taken after sorting but before Skip and Take, so it covers
                        // every matching dashboard.
                        int Count = RealDashboards.Count();
                        RealDashboards = RealDashboards.Skip(skip ?? 0).Take(take ?? 10);

                        var Requesteds = RealDashboards.Select(x => new
                        {
                            x.Id,
                            x.Name,
                        }).ToList();
                        if (Requesteds.Any())
                        {
                            var Message = new { Result = "1", Count = Count, Requesteds };
                            var SuccessMessage = JsonConvert.SerializeObject(Message);
                            return Ok(SuccessMessage);
                        }
                        else
                        {
                            var Message = new { Result = "1", Message = "No Data Found" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);
                            return BadRequest(FailureMessage);
                        }
                    }
                    else
                    {
                        // A known role without either action id gets Result "0" with this
                        // permission message, which differs from the wrong-role message below.
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    // Any role other than the two allowed names ends here, whatever its action
                    // ids.
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region RealDashboardCreatePermissionCheck
        /// <summary>
        /// Lets a client ask ahead of time whether the caller may create a dashboard. It grants
        /// SuperAdmin or any caller whose action ids contain 82. It has no null-role check and no
        /// restriction to the two role names used by DashboardCreateUpdate.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("RealDashboardCreatePermissionCheck")]
        public async Task<IActionResult> RealDashboardCreatePermissionCheck()
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }
                // Same header parsing as the listing action, so a missing header fails inside
                // ReadJwtToken and ends in the catch.
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);
                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                // When GetRole returns null the SuperAdmin comparison is simply false, and the
                // answer rests on ActionIds alone.
                if (RoleName == ("SuperAdmin") || ActionIds.Contains(82))
                {
                    var Message = new { Result = "1", Message = "You Have Permission" };
                    var SuccessMessage = JsonConvert.SerializeObject(Message);
                    return Ok(SuccessMessage);
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have Permission" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region RealDashboardUpdatePermissionCheck
        /// <summary>
        /// Companion of the create check for updates. It grants SuperAdmin or any caller holding
        /// action id 83, with the same reply shapes.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("RealDashboardUpdatePermissionCheck")]
        public async Task<IActionResult> RealDashboardUpdatePermissionCheck()
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);
                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                // Id 83 matches the one DashboardCreateUpdate requires on its update path.
                if (RoleName == ("SuperAdmin") || ActionIds.Contains(83))
                {
                    var Message = new { Result = "1", Message = "You Have Permission" };
                    var SuccessMessage = JsonConvert.SerializeObject(Message);
                    return Ok(SuccessMessage);
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have Permission" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region RealDashboardCreateUpdate
        /// <summary>
        /// One endpoint for both create and update, chosen by whether the body's Id is null. The
        /// body is validated with RealDashboardDtoValidator before any token work, and only the
        /// first error is reported. Create needs action id 82 and update needs 83, both under the
        /// two allowed roles; SuperAdmin needs neither. All writes run in one database transaction
        /// that commits only after the operations log is generated and the final save succeeds.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost("RealDashboardCreateUpdate")]
        public async Task<IActionResult> DashboardCreateUpdate([FromBody] RealDashboardDto RealDashboardDto)
        {
            // Validation runs outside the try, so an exception thrown by the validator does not
            // become the Something Went Wrong reply.
            RealDashboardDto.RealDashboardDtoValidator Validator = new RealDashboardDto.RealDashboardDtoValidator();
            ValidationResult Result = Validator.Validate(RealDashboardDto);
            if (Result.IsValid)
            {
                try
                {
                    // Stays null when an update names an Id that is not found. The reply then
                    // still says Dashboard Updated, with a null RealDashboardId.
                    long? RealDashboardId = null;
                    string Operation;
                    // The using block disposes the transaction on every return and on every
                    // exception. An exception after the first SaveChangesAsync, for example in the
                    // logger or the second save, leaves it uncommitted, so the inserted dashboard
                    // is rolled back as well.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        // A null Id means create. Any value, including 0 or a negative number,
                        // takes the update path and is looked up unchanged.
                        if (RealDashboardDto.Id == null)
                        {
                            string Token = string.Empty;
                            // Header indexing yields StringValues, which converts to string here.
                            // A missing header converts to null, which IsNullOrEmpty handles.
                            string BearerToken = Request.Headers["Authorization"];

                            if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                            {
                                Token = BearerToken.Substring("Bearer ".Length).Trim();
                            }

                            var tokenHandler = new JwtSecurityTokenHandler();
                            var jwtToken = tokenHandler.ReadJwtToken(Token);

                            var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                            var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                            var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                            // A null role returns before anything is added, so the transaction
                            // ends with nothing written.
                            if (RoleName == null)
                            {
                                var Message = new { Result = "0", Message = "Not Authorized" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);
                                return BadRequest(FailureMessage);
                            }

                            // Same two allowed role names as the listing. Other roles get the
                            // right-to-access message without their action ids being consulted.
                            if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                            {
                                if ((RoleName == "SuperAdmin") || ActionIds.Contains(82))
                                {
                                    // Only Name and Layout are copied from the DTO. The Id is left
                                    // for the database to assign.
                                    RealDashboard RealDashboard = new RealDashboard()
                                    {
                                        Name = RealDashboardDto.Name,
                                        Layout = RealDashboardDto.Layout,
                                    };
                                    context.RealDashboards.Add(RealDashboard);
                                    // Saving now, inside the transaction, fills RealDashboard.Id
                                    // so it can be returned. The insert is still undone if the
                                    // transaction never commits.
                                    await context.SaveChangesAsync();

                                    RealDashboardId = RealDashboard.Id;

                                    Operation = "Created";
                                }
                                else
                                {
                                    var Message = new { Result = "0", Message = "You Don't Have Permission" };
                                    var FailureMessage = JsonConvert.SerializeObject(Message);
                                    return BadRequest(FailureMessage);
                                }
                            }
                            else
                            {
                                var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);
                                return BadRequest(FailureMessage);
                            }
                        }
                        else
                        {
                            // The update path repeats the token reading because each branch reads
                            // the header on its own.
                            string Token = string.Empty;
                            string BearerToken = Request.Headers["Authorization"];

                            if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                            {
                                Token = BearerToken.Substring("Bearer ".Length).Trim();
                            }

                            var tokenHandler = new JwtSecurityTokenHandler();
                            var jwtToken = tokenHandler.ReadJwtToken(Token);

                            var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                            var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                            var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                            if (RoleName == null)
                            {
                                var Message = new { Result = "0", Message = "Not Authorized" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);
                                return BadRequest(FailureMessage);
                            }

                            if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                            {
                                // Update needs action id 83, the same id checked by
                                // RealDashboardUpdatePermissionCheck.
                                if ((RoleName == "SuperAdmin") || ActionIds.Contains(83))
                                {
                                    // Operation is assigned before the lookup so it has a value on
                                    // every path that reaches the success message, including a
                                    // missing row.
                                    Operation = "Updated";
                                    // Where plus FirstOrDefault loads and tracks the row, so the
                                    // property assignments below become tracked changes.
                                    RealDashboard? RealDashboard = context.RealDashboards.Where(x => x.Id == RealDashboardDto.Id).FirstOrDefault();
                                    if (RealDashboard != null)
                                    {
                                        RealDashboardId = RealDashboard.Id;

                                        Operation = "Updated";
                                        RealDashboard.Name = RealDashboardDto.Name;
                                        RealDashboard.Layout = RealDashboardDto.Layout;

                                        // Update marks the entity Modified, so the save writes
                                        // every mapped column, not only Name and Layout.
                                        context.RealDashboards.Update(RealDashboard);
                                    }
                                }
                                else
                                {
                                    var Message = new { Result = "0", Message = "You Don't Have Permission" };
                                    var FailureMessage = JsonConvert.SerializeObject(Message);
                                    return BadRequest(FailureMessage);
                                }

                            }
                            else
                            {
                                var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);
                                return BadRequest(FailureMessage);
                            }
                        }

                        // DetectChanges brings tracked entries up to date before the context is
                        // handed to GenerateOperationsLog. The following save writes the update
                        // together with anything the context tracks after logging, and Commit then
                        // makes the whole unit durable.
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        await context.SaveChangesAsync();
                        transaction.Commit();

                    }
                    // Operation is either "Created" or "Updated", which gives messages such as
                    // "Dashboard Created" alongside the id.
                    var Messages = new { Result = "1", Message = $"Dashboard {Operation}", RealDashboardId };
                    var SuccessMessage = JsonConvert.SerializeObject(Messages);
                    return Ok(SuccessMessage);
                }
                catch
                {
                    var Message = new { Result = "0", Message = "Something Went Wrong" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }
            }
            else
            {
                // Only the first error's message is returned, even when several rules fail.
                var Error = Result.Errors.FirstOrDefault();
                var Message = new { Result = "0", Message = Error.ErrorMessage };
                var FailureMessage = JsonConvert.SerializeObject(Message);
                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region RealDashboardDelete
        /// <summary>
        /// Deletes one dashboard by route Id. It is gated by action id 84, or SuperAdmin, under the
        /// two allowed roles. Ids of 0 or below, and ids with no matching row, both get Invalid
        /// Credential. It saves with a plain synchronous SaveChanges and opens no explicit
        /// transaction.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("RealDashboardDelete/{Id}")]
        public async Task<IActionResult> RealDashboardDelete(long Id)
        {
            try
            {

                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);
                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }

                if (RoleName == ("SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if ((RoleName == "SuperAdmin") || ActionIds.Contains(84))
                    {
                        // This check runs after the permission checks, so a caller without
                        // permission gets the permission message even for an invalid id.
                        if (Id <= 0)
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                        // Tracks the row so Remove can mark it Deleted.
                        var RealDashboard = context.RealDashboards.Where(x => x.Id == Id).FirstOrDefault();
                        if (RealDashboard != null)
                        {
                            // Remove sets the Deleted state directly. If a foreign key on related
                            // rows blocks the delete, SaveChanges throws and the reply is
                            // Something Went Wrong.
                            context.RealDashboards.Remove(RealDashboard);
                            // Here the log is generated before DetectChanges. Because Remove
                            // already set the entity's state, the deletion is tracked when the
                            // logger receives the context.
                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();

                            var Message = new { Result = "1", Message = "Process Dashboard Deleted" };
                            var SuccessMessage = JsonConvert.SerializeObject(Message);
                            return Ok(SuccessMessage);
                        }
                        else
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }

            }
            catch (Exception )
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region RealDashboardView
        /// <summary>
        /// Returns a dashboard's id, name and the users assigned to it. It is gated by action id 85
        /// under the two allowed roles. Layout is not part of this reply; GetRealDashboardLayout
        /// serves it. Unlike most actions here, this one runs synchronously.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("RealDashboardView/{Id}")]
        public IActionResult RealDashboardView(long Id)
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);

                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }

                if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if ((RoleName == "SuperAdmin") || ActionIds.Contains(85))
                    {
                        // A non-positive id is refused before any query, with the same message
                        // used for an id that has no row.
                        if (Id <= 0)
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                        // Include and ThenInclude load the join rows and each row's user in the
                        // same query, so the projection can read user ids and names without more
                        // round trips.
                        var RealDashboard = context.RealDashboards
                            .Include(x=> x.ApplicationUserRealDashboards).ThenInclude(x=> x.ApplicationUsers)
                            .Where(x => x.Id == Id).FirstOrDefault();

                        if (RealDashboard != null)
                        {
                            // Each allotted entry carries the join row's own Id, the user's Id as
                            // UserId, and the user's Name. A join row without a loaded user would
                            // throw in the projection and end in the catch.
                            var Response = new
                            {
                                RealDashboard.Id,
                                RealDashboard.Name,
                                RealDashboardAllotedUsers = RealDashboard.ApplicationUserRealDashboards.Select(x=> new
                                {
                                    x.Id,
                                    UserId = x.ApplicationUsers.Id,
                                    x.ApplicationUsers.Name,
                                }).ToList(),
                            };
                            var Message = new { Result = "1", RealDashboard = Response };
                            var SuccessMessage = JsonConvert.SerializeObject(Message);
                            return Ok(SuccessMessage);
                        }
                        else
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }

                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        /// <summary>
        /// Returns Id, Name and the stored Layout of one dashboard. It is gated by action id 3, the
        /// id the card and graph data actions also use, rather than the view id 85.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetRealDashboardLayout/{Id}")]
        public IActionResult GetRealDashboardLayout(long Id)
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"];

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);

                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }

                if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if ((RoleName == "SuperAdmin") || ActionIds.Contains(3))
                    {
                        if (Id <= 0)
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                        // The full entity is loaded, but only Id, Name and Layout are copied into
                        // the reply.
                        var RealDashboard = context.RealDashboards.Where(x => x.Id == Id).FirstOrDefault();

                        if (RealDashboard != null)
                        {
                            var Response = new
                            {
                                Id = RealDashboard.Id,
                                Name = RealDashboard.Name,
                                Layout = RealDashboard.Layout,
                            };
                            var Message = new { Result = "1", RealDashboard = Response };
                            var SuccessMessage = JsonConvert.SerializeObject(Message);
                            return Ok(SuccessMessage);
                        }
                        else
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }

                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception )
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region GetAlertActionList
        /// <summary>
        /// Pages alert notifications from MongoDB for a set of alert action ids sent as a JSON
        /// array in the body, with skip and take from the query defaulting to 0 and 10. Each
        /// notification is enriched with its relational AlertAction, alert and parameter details.
        /// Access is gated by action id 2 under the two allowed roles.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost("GetRealDashboardAlertActionList")]
        public async Task<IActionResult> GetRealDashboardAlertActionList( [FromBody] long[] AlertIds, int? skip, int? take)
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);
                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);
                    return BadRequest(FailureMessage);
                }

                if (RoleName == ("SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if (RoleName == ("SuperAdmin") || ActionIds.Contains(2))
                    {
                        // Rejects a null or empty array and any id of zero or below. For example,
                        // [4, 0, 7] fails as a whole; the 0 is not simply dropped.
                        if ((AlertIds == null || AlertIds.Length == 0)
                            || (AlertIds.Any(x => x <= 0))
                            || (AlertIds.Any(x => x == 0))
                            || (!AlertIds.Any()))
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);
                            return BadRequest(FailureMessage);
                        }
                        var Notifications = new List<AlertNotification>();
                        // Builds a MongoDB $in filter on the AlertActionId field by name, so
                        // notifications of any listed action match.
                        var filter = Builders<AlertNotification>.Filter.In("AlertActionId", AlertIds);
                        // The total is counted with the same filter before paging and is returned
                        // as Count.
                        var count = await AlertNotificationCollection.CountDocumentsAsync(filter);
                        if (count > 0)
                        {
                            // Skip and Limit run in MongoDB. No sort is given, so the page follows
                            // the order the server returns for the filter.
                            var Alertss = await AlertNotificationCollection.Find(filter).Skip(skip ?? 0).Limit(take ?? 10).ToListAsync(); ;
                            var AlertMessages = new List<AlertActionMessage>();
                            foreach (var Alert in Alertss)
                            {
                                // One relational query per notification, loading the alert and
                                // both parameter links. A notification whose action row no longer
                                // exists is skipped, so a page can hold fewer items than take
                                // while Count still includes it.
                                var AlertAction = context.AlertActions.Include(x => x.Alerts).Include(x => x.DeviceParameters).Include(x => x.DeviceCustomParameters).Where(x => x.Id == Alert.AlertActionId).FirstOrDefault();
                                if (AlertAction != null)
                                {
                                    // Id holds the alert action id, so several notifications of
                                    // the same action share an Id. DateTime is GeneratedDateTime
                                    // in Unix milliseconds, and a missing GeneratedDateTime throws
                                    // on Value and ends in the catch. ComparisonSymbol and Value
                                    // come from the action's rule, while ThresholdValue comes from
                                    // the notification.
                                    var AlertMessage = new AlertActionMessage()
                                    {
                                        Id = Alert.AlertActionId,
                                        DateTime = new DateTimeOffset(Alert.GeneratedDateTime.Value).ToUnixTimeMilliseconds(),
                                        AlertId = AlertAction.Alerts?.Id,
                                        AlertName = AlertAction.Alerts?.Name,
                                        AlertColor = AlertAction.Alerts?.Color,
                                        DeviceParameterId = AlertAction.DeviceParameters != null ? AlertAction.DeviceParameters.Id : null,
                                        DeviceParameterName = AlertAction.DeviceParameters != null ? AlertAction.DeviceParameters.Name : null,
                                        DeviceCustomParameterId = AlertAction.DeviceCustomParameters != null ? AlertAction.DeviceCustomParameters.Id : null,
                                        DeviceCustomParameterName = AlertAction.DeviceCustomParameters != null ? AlertAction.DeviceCustomParameters.Name : null,
                                        ComparisonSymbol = AlertAction.ComparisonSymbol,
                                        Value = AlertAction.Value,
                                        ThresholdValue = Alert.ThresholdValue,
                                        Message = AlertAction.Message,
                                        Action = AlertAction.Action,
                                    };
                                    AlertMessages.Add(AlertMessage);
                                }
                            }
                            // AlertMessages is never null here. This branch catches a page whose
                            // notifications all lacked an action row.
                            if (AlertMessages == null || !AlertMessages.Any())
                            {
                                var Message = new { Result = "1", Message = "No Data Found" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);
                                return BadRequest(FailureMessage);
                            }
                            var Messages = new { Result = "1", Count = count, AlertMessages };
                            var SuccessMessage = JsonConvert.SerializeObject(Messages);
                            return Ok(SuccessMessage);
                        }
                        // Reached only when the count is zero. The reply is a BadRequest carrying
                        // Result "1", as with the other empty results.
                        var Messagess = new { Result = "1", Message = "No Data Found" };
                        var FailureMessages = JsonConvert.SerializeObject(Messagess);
                        return BadRequest(FailureMessages);
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);
                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Messages = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessages = JsonConvert.SerializeObject(Messages);
                    return BadRequest(FailureMessages);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);
                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region GetRealDashboardCardData
        /// <summary>
        /// Returns one value for a device parameter: the current reading when IsCurrent is true,
        /// otherwise the average for the hour, day, month or year picked by which of Year, Month,
        /// Day and Hour are given. DeviceParameterUomId is not in the route template, so
        /// [ApiController] binds it from the query string; it names the unit to convert into.
        /// Access is gated by action id 3.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetRealDashboardCardDataForDeviceParameter/{DeviceParameterId}")]
        public async Task<IActionResult> GetRealDashboardCardDataForDeviceParameter(long DeviceParameterId , long DeviceParameterUomId, [FromQuery] bool? IsCurrent , [FromQuery] int? Year , [FromQuery] int? Month , [FromQuery] int? Day , [FromQuery] int? Hour)
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);

                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }

                if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if ((RoleName == "SuperAdmin") || ActionIds.Contains(3))
                    {
                        // Rejects an id of 0 or below, a missing IsCurrent, or IsCurrent false
                        // with no time parts at all. IsCurrent false with only Year passes and
                        // reads the yearly average.
                        if (!(DeviceParameterId > 0 && IsCurrent != null)
                            || (DeviceParameterId > 0 && IsCurrent == false && Year == null && Month == null && Day == null && Hour == null))
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                        // Loads the parameter together with its unit, which becomes the source
                        // unit for conversion.
                        var DeviceParameter = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameterId).FirstOrDefault();
                        if (DeviceParameter != null)
                        {
                            // An unknown target unit id, including 0 when the query value is
                            // absent, falls back to the parameter's own unit. The Id comparison is
                            // then equal and conversion is skipped.
                            var FromUom = DeviceParameter.Uoms; var ToUom = context.Uoms.Where(x => x.Id == DeviceParameterUomId).FirstOrDefault() ?? FromUom;

                            string? DeviceParameterValue = null;

                            if (IsCurrent == true)
                            {
                                var Value = await DeviceParameterCurrentValueCollection.Find(x => x.DeviceParameterId == DeviceParameterId).Project(x => x.Value).FirstOrDefaultAsync();
                                double value = Convert.ToDouble(Value);
                                if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                {
                                    // The rate comes from a single directed row from FromUom to
                                    // ToUom, and a missing row yields null and leaves the value
                                    // unconverted. Example: a reading of 2.5 with a stored rate of
                                    // 1000 becomes 2500.
                                    var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                    if (Rate != null)
                                    {
                                        value = (double)(value * Rate);
                                    }
                                }

                                // ToString without a culture argument formats the number with the
                                // server's current culture.
                                DeviceParameterValue = value.ToString();

                            }
                            else
                            {
                                // The branch is chosen by which time parts are present, most
                                // specific first. All four read Hourly, no Hour reads Daily, no
                                // Day and no Hour read Monthly, and Year alone reads Yearly. Other
                                // mixes, such as Month without Year, match no branch and leave
                                // Data null in a Result "1" reply.
                                if (Year != null && Month != null && Day != null && Hour != null)
                                {
                                    // Matches the hourly document on parameter id and all four
                                    // time parts, and projects only its Avg.
                                    var Value = await DeviceParameterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameterId && x.Year == Year && x.Month == Month && x.Day == Day && x.Hour == Hour).Project(x => x.Avg).FirstOrDefaultAsync();
                                    var value = Value;
                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = Convert.ToDouble(value) * Rate;
                                        }
                                    }

                                    DeviceParameterValue = value.ToString();
                                }
                                else if (Year != null && Month != null && Day != null && Hour == null)
                                {
                                    // Matches the daily document on year, month and day. Hour is
                                    // known to be null on this branch.
                                    var Value = await DeviceParameterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameterId && x.Year == Year && x.Month == Month && x.Day == Day).Project(x => x.Avg).FirstOrDefaultAsync();
                                    var value = Value;
                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = Convert.ToDouble(value) * Rate;
                                        }
                                    }

                                    DeviceParameterValue = value.ToString();
                                }
                                else if (Year != null && Month != null && Day == null && Hour == null)
                                {
                                    // Matches the monthly document on year and month only.
                                    var Value = await DeviceParameterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameterId && x.Year == Year && x.Month == Month).Project(x => x.Avg).FirstOrDefaultAsync();
                                    var value = Value;
                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = Convert.ToDouble(value) * Rate;
                                        }
                                    }

                                    DeviceParameterValue = value.ToString();
                                }
                                else if (Year != null && Month == null && Day == null && Hour == null)
                                {
                                    // Matches the yearly document on the year alone.
                                    var Value = await DeviceParameterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameterId && x.Year == Year).Project(x => x.Avg).FirstOrDefaultAsync();
                                    var value = Value;
                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = Convert.ToDouble(value) * Rate;
                                        }
                                    }

                                    DeviceParameterValue = value.ToString();
                                }
                            }
                            // Reports the target unit, ToUom, alongside the value so the client
                            // can label it. ToUom is null only when both the requested unit and
                            // the parameter's own unit are missing.
                            var Message = new { Result = "1", DeviceParameter.Id, DeviceParameter.Name, UomId = ToUom?.Id, UomName = ToUom?.Name, UomSymbol = ToUom?.Symbol, Data = DeviceParameterValue };
                            var SuccessMessage = JsonConvert.SerializeObject(Message);
                            return Ok(SuccessMessage);
                        }
                        else
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        /// <summary>
        /// Follows the same contract as the device parameter card action, but for custom
        /// parameters. There is no target unit parameter: FromUom and ToUom both refer to the
        /// custom parameter's own unit, so the conversion blocks never find differing Ids and
        /// values come back in that unit. A custom parameter without a unit gets Invalid
        /// Credential.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("GetRealDashboardCardDataForDeviceCustomParameter/{DeviceCustomParameterId}")]
        public async Task<IActionResult> GetRealDashboardCardDataForDeviceCustomParameter(long DeviceCustomParameterId , [FromQuery] bool? IsCurrent, [FromQuery] int? Year, [FromQuery] int? Month, [FromQuery] int? Day, [FromQuery] int? Hour)
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);

                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }

                if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if ((RoleName == "SuperAdmin") || ActionIds.Contains(3))
                    {
                        // Uses the same acceptance rule as the device parameter card: a positive
                        // id, a present IsCurrent, and at least one time part when IsCurrent is
                        // false.
                        if (!(DeviceCustomParameterId > 0 && IsCurrent != null)
                            || (DeviceCustomParameterId > 0 && IsCurrent == false && Year == null && Month == null && Day == null && Hour == null))
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                        var DeviceCustomParameter = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameterId).FirstOrDefault();
                        if (DeviceCustomParameter != null)
                        {
                            // Both variables reference the same unit object loaded through the
                            // Include.
                            var FromUom = DeviceCustomParameter.Uoms; var ToUom = DeviceCustomParameter.Uoms;

                            // Requires the custom parameter to have a unit, whereas the device
                            // parameter card tolerates a missing one and reports a null unit.
                            if (FromUom != null && ToUom != null)
                            {
                                string? DeviceCustomParameterValue = null;

                                if (IsCurrent == true)
                                {
                                    // Reads the Value field of the first current document for the
                                    // custom parameter and converts it to double.
                                    var Value = await DeviceCustomParameterCurrentValueCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterId).Project(x => x.Value).FirstOrDefaultAsync();
                                    double value = Convert.ToDouble(Value);
                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = (double)(value * Rate);
                                        }
                                    }

                                    DeviceCustomParameterValue = value.ToString();

                                }
                                else
                                {
                                    // Selects the time granularity with the same rules as the
                                    // device parameter card; an unmatched mix leaves Data null.
                                    if (Year != null && Month != null && Day != null && Hour != null)
                                    {
                                        // Hourly custom average, matched on the custom parameter
                                        // id and all four time parts.
                                        var Value = await DeviceCustomParameterHourlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterId && x.Year == Year && x.Month == Month && x.Day == Day && x.Hour == Hour).Project(x => x.Avg).FirstOrDefaultAsync();
                                        var value = Value;
                                        if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                        {
                                            var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                            if (Rate != null)
                                            {
                                                value = Convert.ToDouble(value) * Rate;
                                            }
                                        }

                                        DeviceCustomParameterValue = value.ToString();
                                    }
                                    else if (Year != null && Month != null && Day != null && Hour == null)
                                    {
                                        // Daily custom average, matched on year, month and day.
                                        var Value = await DeviceCustomParameterDailyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterId && x.Year == Year && x.Month == Month && x.Day == Day ).Project(x => x.Avg).FirstOrDefaultAsync();
                                        var value = Value;
                                        if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                        {
                                            var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                            if (Rate != null)
                                            {
                                                value = Convert.ToDouble(value) * Rate;
                                            }
                                        }

                                        DeviceCustomParameterValue = value.ToString();
                                    }
                                    else if (Year != null && Month != null && Day == null && Hour == null)
                                    {
                                        // Monthly custom average, matched on year and month.
                                        var Value = await DeviceCustomParameterMonthlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterId && x.Year == Year && x.Month == Month).Project(x => x.Avg).FirstOrDefaultAsync();
                                        var value = Value;
                                        if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                        {
                                            var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                            if (Rate != null)
                                            {
                                                value = Convert.ToDouble(value) * Rate;
                                            }
                                        }

                                        DeviceCustomParameterValue = value.ToString();
                                    }
                                    else if (Year != null && Month == null && Day == null && Hour == null)
                                    {
                                        // Yearly custom average, matched on year only.
                                        var Value = await DeviceCustomParameterYearlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterId && x.Year == Year).Project(x => x.Avg).FirstOrDefaultAsync();
                                        var value = Value;
                                        if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                        {
                                            var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                            if (Rate != null)
                                            {
                                                value = Convert.ToDouble(value) * Rate;
                                            }
                                        }

                                        DeviceCustomParameterValue = value.ToString();
                                    }
                                }
                                // ToUom is known to be non-null here because of the unit check
                                // above.
                                var Message = new { Result = "1", DeviceCustomParameter.Id, DeviceCustomParameter.Name, UomId = ToUom.Id, UomName = ToUom.Name, UomSymbol = ToUom.Symbol, Data = DeviceCustomParameterValue };
                                var SuccessMessage = JsonConvert.SerializeObject(Message);
                                return Ok(SuccessMessage);
                            }
                            else
                            {
                                var Message = new { Result = "0", Message = "Invalid Credential" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);

                                return BadRequest(FailureMessage);
                            }
                        }
                        else
                        {
                            var Message = new { Result = "0", Message = "Invalid Credential" };
                            var FailureMessage = JsonConvert.SerializeObject(Message);

                            return BadRequest(FailureMessage);
                        }
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }
            }
            catch (Exception)
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region GraphParameterDataListForParameter
        /// <summary>
        /// Builds time series for several device and custom parameters over a range. StartDateTime
        /// and EndDateTime are Unix milliseconds, and GroupBy must be exactly Hourly, Daily,
        /// Monthly or Yearly, case-sensitive. The range is expanded into slot strings, skip and
        /// take (default 0 and 10) page those slots, and each parameter gets one converted point
        /// per paged slot. An unknown GroupBy yields an empty list with Count 0 and Result "1".
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpPost("GetRealDashboardGraphData")]
        public async Task<IActionResult> GetRealDashboardGraphData(
        [FromBody] ParameterIdWithUomId ParameterIdWithUomId,
        [FromQuery] long? StartDateTime, [FromQuery] long? EndDateTime, [FromQuery] string? GroupBy,
        int? skip, int? take)
        {
            try
            {
                string Token = string.Empty;
                string BearerToken = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(BearerToken) && BearerToken.StartsWith("Bearer "))
                {
                    Token = BearerToken.Substring("Bearer ".Length).Trim();
                }

                var tokenHandler = new JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadJwtToken(Token);

                var Identifier = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var RoleName = UserCustomRoleIdsGetService.GetRole(Identifier!);
                var ActionIds = UserCustomRoleIdsGetService.GetActionIds(Identifier!);

                if (RoleName == null)
                {
                    var Message = new { Result = "0", Message = "Not Authorized" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }

                if ((RoleName == "SuperAdmin") || RoleName == ("Digital Monitoring And Analytics"))
                {
                    if ((RoleName == "SuperAdmin") || ActionIds.Contains(3))
                    {
                        // Missing inputs are reported one at a time, in the order start, end,
                        // group-by. A null body with all three query values present falls through
                        // to Invalid Credential.
                        if (StartDateTime == null || EndDateTime == null || GroupBy == null || ParameterIdWithUomId == null)
                        {
                            if (StartDateTime == null)
                            {
                                var Message = new { Result = "0", Message = "Start Date Time Is Required" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);

                                return BadRequest(FailureMessage);
                            }
                            else if (EndDateTime == null)
                            {
                                var Message = new { Result = "0", Message = "End Date Time Is Required" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);

                                return BadRequest(FailureMessage);
                            }
                            else if (GroupBy == null)
                            {
                                var Message = new { Result = "0", Message = "Group By Is Required" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);

                                return BadRequest(FailureMessage);
                            }
                            else
                            {
                                var Message = new { Result = "0", Message = "Invalid Credential" };
                                var FailureMessage = JsonConvert.SerializeObject(Message);

                                return BadRequest(FailureMessage);
                            }
                        }

                        // FromUnixTimeMilliseconds produces a zero-offset value, and .DateTime
                        // keeps that UTC wall-clock time with Kind Unspecified. Slot boundaries
                        // are therefore computed in UTC.
                        var StartDate = DateTimeOffset.FromUnixTimeMilliseconds((long)StartDateTime).DateTime;
                        var EndDate = DateTimeOffset.FromUnixTimeMilliseconds((long)EndDateTime).DateTime;
                        // Either list may be omitted from the body. Replacing null with an empty
                        // list lets the loops run zero times instead of throwing.
                        ParameterIdWithUomId.DeviceParameterIdsWithUomId ??= new List<DeviceParameterIdsWithUomId>();
                        ParameterIdWithUomId.DeviceCustomParameterIdsWithUomId ??= new List<DeviceCustomParameterIdsWithUomId>();

                        // Stays 0 when GroupBy matches none of the four names, and the reply then
                        // holds an empty list.
                        int? Count = 0;
                        var GraphParameterList = new List<GraphParameter>();
                        DateTime ParsedDateTime;
                        // Each group builds its own slot list, so Count always refers to the slots
                        // of whichever group ran.
                        if (GroupBy == "Hourly")
                        {
                            List<string> RequestedDates = new();

                            // Steps one hour at a time and compares whole-hour indexes, Ticks
                            // divided by TicksPerHour, so the last partial hour is included. A
                            // start of 10:30 and an end of 12:10 give slots 10:30, 11:30 and
                            // 12:30. A start after the end fails the first test and makes no
                            // slots. Every slot keeps the start's minute value.
                            for (; StartDateTime <= EndDateTime && StartDate.Ticks / TimeSpan.TicksPerHour <= EndDate.Ticks / TimeSpan.TicksPerHour; StartDate = StartDate.AddHours(1))
                            {
                                // Slots are stored as invariant-culture strings in dd/MM/yyyy
                                // HH:mm and parsed back with the same format below, so both format
                                // strings must stay identical or ParseExact throws. The format
                                // drops seconds and milliseconds.
                                RequestedDates.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                            }
                            // Count is the total slot count before paging. For example, 48 hourly
                            // slots with skip 10 and take 10 return slots 11 to 20 for every
                            // parameter, with Count 48.
                            Count = RequestedDates.Count();
                            // Requesteds is a lazy sequence over the list and is enumerated afresh
                            // for each parameter, giving every series the same paged slots.
                            var Requesteds = RequestedDates.Skip(skip ?? 0).Take(take ?? 10);

                            foreach (var DeviceParameterIdWithUomId in ParameterIdWithUomId.DeviceParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                // Three separate queries fetch the device, the parameter and its
                                // unit by the same id. When the id matches nothing, Device and
                                // DeviceParameter are null, building GraphParameter throws, and
                                // the catch answers Something Went Wrong.
                                var Device = context.DeviceParameters.Include(x => x.Devices).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).FirstOrDefault();
                                var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                // As in the card action, an unknown or missing target unit id
                                // falls back to the parameter's own unit, which turns conversion
                                // off for this series.
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterUomId).FirstOrDefault() ?? FromUom;

                                foreach (var Requested in Requesteds)
                                {
                                    // SpecifyKind marks the parsed slot as UTC, so the
                                    // DateTimeOffset built below has a zero offset and x
                                    // round-trips to the slot's Unix milliseconds.
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    var RequestedHourDay = ParsedDateTime.Day;
                                    var RequestedHourHour = ParsedDateTime.Hour;
                                    // One MongoDB lookup per slot per parameter. When no document
                                    // matches, FirstOrDefaultAsync returns the default of Avg's
                                    // type.
                                    var Average = await DeviceParameterHourlyCollection.Find(x => x.DeviceParameterId == DeviceParameterIdWithUomId.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    // The rate is looked up again for every slot, and a missing
                                    // row leaves the value as stored. A null value stays null
                                    // after multiplying by the rate.
                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    // x is the slot start in Unix milliseconds and y is the
                                    // converted average or null, so gaps appear as null points
                                    // rather than missing entries.
                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);

                                }

                                // The null-conditional unit fields let a device parameter without
                                // any unit still produce a series with null unit fields.
                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceParameter.Name,
                                    UomId = ToUom?.Id,
                                    UomName = ToUom?.Name,
                                    UomSymbol = ToUom?.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                            // Custom parameter series are built after all device parameter series,
                            // so the reply lists device parameters first and custom ones after.
                            foreach (var DeviceCustomParameterIdWithUomId in ParameterIdWithUomId.DeviceCustomParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceCustomParameters.Include(x => x.Devices).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).FirstOrDefault();
                                var FromUom = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Uoms).FirstOrDefault();
                                // The target unit comes from the custom parameter's own UomId,
                                // since DeviceCustomParameterIdsWithUomId carries no unit id.
                                // UomId is read before any null check, so an unknown custom
                                // parameter id throws here and ends in the catch.
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceCustomParameter.UomId).FirstOrDefault();

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    var RequestedHourDay = ParsedDateTime.Day;
                                    var RequestedHourHour = ParsedDateTime.Hour;
                                    // Hourly custom average for the slot, matched on the custom
                                    // parameter id and all four time parts.
                                    var Average = await DeviceCustomParameterHourlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay && x.Hour == RequestedHourHour).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                // Unit fields are read without null checks here, so a custom
                                // parameter whose UomId matches no unit throws while building the
                                // series.
                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceCustomParameter.Name,
                                    UomId = ToUom.Id,
                                    UomName = ToUom.Name,
                                    UomSymbol = ToUom.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                        }
                        else if (GroupBy == "Daily")
                        {
                            List<string> RequestedDates = new();
                            // Daily slots step one day and compare calendar dates only. A start at
                            // 22:00 with an end at 01:00 two days later gives three slots, each at
                            // 22:00. The time of day is ignored when matching daily documents but
                            // kept in x.
                            for (; StartDateTime <= EndDateTime && StartDate.Date <= EndDate.Date; StartDate = StartDate.AddDays(1))
                            {
                                RequestedDates.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                            }

                            // Count and paging work as in the hourly group, but over day slots.
                            Count = RequestedDates.Count();
                            var Requesteds = RequestedDates.Skip(skip ?? 0).Take(take ?? 10);

                            // Device parameter series for the daily group are built as in the
                            // hourly group, reading the Daily collection instead.
                            foreach (var DeviceParameterIdWithUomId in ParameterIdWithUomId.DeviceParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceParameters.Include(x => x.Devices).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).FirstOrDefault();
                                var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterUomId).FirstOrDefault() ?? FromUom;

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    var RequestedHourDay = ParsedDateTime.Day;
                                    // Matches the daily document on the year, month and day of the
                                    // slot; the slot's hour plays no part.
                                    var Average = await DeviceParameterDailyCollection.Find(x => x.DeviceParameterId == DeviceParameterIdWithUomId.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceParameter.Name,
                                    UomId = ToUom?.Id,
                                    UomName = ToUom?.Name,
                                    UomSymbol = ToUom?.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                            // Custom parameter series for the daily group, again converted only
                            // toward the unit named by the parameter's own UomId.
                            foreach (var DeviceCustomParameterIdWithUomId in ParameterIdWithUomId.DeviceCustomParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceCustomParameters.Include(x => x.Devices).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).FirstOrDefault();
                                var FromUom = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Uoms).FirstOrDefault();
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceCustomParameter.UomId).FirstOrDefault();

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    var RequestedHourDay = ParsedDateTime.Day;
                                    // Daily custom average for the slot's calendar date.
                                    var Average = await DeviceCustomParameterDailyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth && x.Day == RequestedHourDay).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceCustomParameter.Name,
                                    UomId = ToUom.Id,
                                    UomName = ToUom.Name,
                                    UomSymbol = ToUom.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                        }
                        else if (GroupBy == "Monthly")
                        {
                            List<string> RequestedDates = new();
                            // Months are compared as Year*12+Month, so the test works across year
                            // ends: a November start and a February end in the next year give four
                            // slots. AddMonths clamps the day, so a start on day 31 moves to each
                            // month's last day and then keeps that smaller day for later slots.
                            for (; StartDateTime <= EndDateTime && StartDate.Year * 12 + StartDate.Month <= EndDate.Year * 12 + EndDate.Month; StartDate = StartDate.AddMonths(1))
                            {
                                RequestedDates.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                            }

                            // Count is the number of month slots before paging.
                            Count = RequestedDates.Count();
                            var Requesteds = RequestedDates.Skip(skip ?? 0).Take(take ?? 10);

                            // Device parameter series for the monthly group, reading the Monthly
                            // collection.
                            foreach (var DeviceParameterIdWithUomId in ParameterIdWithUomId.DeviceParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceParameters.Include(x => x.Devices).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).FirstOrDefault();
                                var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterUomId).FirstOrDefault() ?? FromUom;

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    // Matches the monthly document on the slot's year and month;
                                    // the day kept in the slot is ignored.
                                    var Average = await DeviceParameterMonthlyCollection.Find(x => x.DeviceParameterId == DeviceParameterIdWithUomId.DeviceParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceParameter.Name,
                                    UomId = ToUom?.Id,
                                    UomName = ToUom?.Name,
                                    UomSymbol = ToUom?.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                            // Custom parameter series for the monthly group.
                            foreach (var DeviceCustomParameterIdWithUomId in ParameterIdWithUomId.DeviceCustomParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceCustomParameters.Include(x => x.Devices).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).FirstOrDefault();
                                var FromUom = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Uoms).FirstOrDefault();
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceCustomParameter.UomId).FirstOrDefault();

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    var RequestedHourMonth = ParsedDateTime.Month;
                                    // Monthly custom average for the slot's year and month.
                                    var Average = await DeviceCustomParameterMonthlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId && x.Year == RequestedHourYear && x.Month == RequestedHourMonth).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceCustomParameter.Name,
                                    UomId = ToUom.Id,
                                    UomName = ToUom.Name,
                                    UomSymbol = ToUom.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                        }
                        else if (GroupBy == "Yearly")
                        {
                            List<string> RequestedDates = new();
                            // Yearly slots compare years only. AddYears from a leap day lands on
                            // the 28th, which makes no difference because matching uses the year
                            // alone.
                            for (; StartDateTime <= EndDateTime && StartDate.Year <= EndDate.Year; StartDate = StartDate.AddYears(1))
                            {
                                RequestedDates.Add(StartDate.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                            }

                            // Count is the number of year slots before paging.
                            Count = RequestedDates.Count();
                            var Requesteds = RequestedDates.Skip(skip ?? 0).Take(take ?? 10);

                            // Device parameter series for the yearly group, reading the Yearly
                            // collection.
                            foreach (var DeviceParameterIdWithUomId in ParameterIdWithUomId.DeviceParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceParameters.Include(x => x.Devices).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceParameter = context.DeviceParameters.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).FirstOrDefault();
                                var FromUom = context.DeviceParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterId).Select(x => x.Uoms).FirstOrDefault();
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceParameterIdWithUomId.DeviceParameterUomId).FirstOrDefault() ?? FromUom;

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    // Matches the yearly document on the slot's year only.
                                    var Average = await DeviceParameterYearlyCollection.Find(x => x.DeviceParameterId == DeviceParameterIdWithUomId.DeviceParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }
                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceParameter.Name,
                                    UomId = ToUom?.Id,
                                    UomName = ToUom?.Name,
                                    UomSymbol = ToUom?.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                            // Custom parameter series for the yearly group.
                            foreach (var DeviceCustomParameterIdWithUomId in ParameterIdWithUomId.DeviceCustomParameterIdsWithUomId)
                            {
                                var GraphParameterDataList = new List<GraphParameterData>();
                                var Device = context.DeviceCustomParameters.Include(x => x.Devices).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Devices).FirstOrDefault();
                                var DeviceCustomParameter = context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).FirstOrDefault();
                                var FromUom = context.DeviceCustomParameters.Include(x => x.Uoms).Where(x => x.Id == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId).Select(x => x.Uoms).FirstOrDefault();
                                var ToUom = context.Uoms.Where(x => x.Id == DeviceCustomParameter.UomId).FirstOrDefault();

                                foreach (var Requested in Requesteds)
                                {
                                    ParsedDateTime = DateTime.SpecifyKind(DateTime.ParseExact(Requested, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                                    var RequestedHourYear = ParsedDateTime.Year;
                                    // Yearly custom average for the slot's year.
                                    var Average = await DeviceCustomParameterYearlyCollection.Find(x => x.DeviceCustomParameterId == DeviceCustomParameterIdWithUomId.DeviceCustomParameterId && x.Year == RequestedHourYear).Project(x => x.Avg).FirstOrDefaultAsync();
                                    double? value = Average != null ? Average : null;

                                    if (FromUom != null && ToUom != null && FromUom.Id != ToUom.Id)
                                    {
                                        var Rate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                        if (Rate != null)
                                        {
                                            value = value * Rate;
                                        }
                                    }

                                    var GraphParameterData = new GraphParameterData()
                                    {
                                        x = new DateTimeOffset(ParsedDateTime).ToUnixTimeMilliseconds(),
                                        y = value != null ? value : null,
                                    };
                                    GraphParameterDataList.Add(GraphParameterData);
                                }

                                var GraphParameter = new GraphParameter()
                                {
                                    DeviceId = Device.Id,
                                    DeviceName = Device.Name,
                                    ParameterName = DeviceCustomParameter.Name,
                                    UomId = ToUom.Id,
                                    UomName = ToUom.Name,
                                    UomSymbol = ToUom.Symbol,
                                    GraphParameterData = GraphParameterDataList
                                };
                                GraphParameterList.Add(GraphParameter);
                            }
                        }
                        // Count is the number of slots, or 0 for an unrecognized GroupBy. It does
                        // not count parameters or points.
                        var Messages = new { Result = "1", Count = Count, GraphParameterList };
                        var SuccessMessage = JsonConvert.SerializeObject(Messages);
                        return Ok(SuccessMessage);
                    }
                    else
                    {
                        var Message = new { Result = "0", Message = "You Don't Have Permission" };
                        var FailureMessage = JsonConvert.SerializeObject(Message);

                        return BadRequest(FailureMessage);
                    }
                }
                else
                {
                    var Message = new { Result = "0", Message = "You Don't Have The Right To Access" };
                    var FailureMessage = JsonConvert.SerializeObject(Message);

                    return BadRequest(FailureMessage);
                }


            }
            catch (Exception )
            {
                var Message = new { Result = "0", Message = "Something Went Wrong" };
                var FailureMessage = JsonConvert.SerializeObject(Message);

                return BadRequest(FailureMessage);
            }
        }
        #endregion
        #region SubClass
        /// <summary>
        /// Request body for GetRealDashboardGraphData. Either list may be null and is replaced by
        /// an empty list before use.
        /// </summary>
        public class ParameterIdWithUomId
        {
            public List<DeviceParameterIdsWithUomId>? DeviceParameterIdsWithUomId { get; set; }
            public List<DeviceCustomParameterIdsWithUomId>? DeviceCustomParameterIdsWithUomId { get; set; }
        }
        /// <summary>
        /// DeviceParameterUomId names the unit to convert into. When it matches no unit, the
        /// parameter's own unit is used and no conversion happens.
        /// </summary>
        public class DeviceParameterIdsWithUomId
        {
            public long? DeviceParameterId { get; set; }
            public long? DeviceParameterUomId { get; set; }
        }
        /// <summary>
        /// Carries no unit id, so custom parameters are always graphed in the unit named by their
        /// own UomId.
        /// </summary>
        public class DeviceCustomParameterIdsWithUomId
        {
            public long? DeviceCustomParameterId { get; set; }
        }
        /// <summary>
        /// One series in the graph reply: the device, the parameter and the target unit, with one
        /// GraphParameterData point per paged slot.
        /// </summary>
        public class GraphParameter
        {
            public long? DeviceId { get; set; }
            public string? DeviceName { get; set; }
            public string ParameterName { get; set; }

            public long? UomId { get; set; }
            public string UomName { get; set; }
            public string UomSymbol { get; set; }


            public List<GraphParameterData> GraphParameterData { get; set; }
        }
        /// <summary>
        /// x is the slot start in Unix milliseconds. y is the converted average, or null when none
        /// was found.
        /// </summary>
        public class GraphParameterData
        {
            public long? x { get; set; }
            public double? y { get; set; }
        }
        /// <summary>
        /// One enriched notification in GetRealDashboardAlertActionList. Id is the alert action id,
        /// not a notification id, so repeated notifications of one action share it.
        /// </summary>
        public class AlertActionMessage
        {
            public long? Id { get; set; }
            /// <summary>
            /// Unix milliseconds of the notification's GeneratedDateTime.
            /// </summary>
            public long? DateTime { get; set; }

            //Alert
            public long? AlertId { get; set; }
            public string AlertName { get; set; }
            public string AlertColor { get; set; }

            /// <summary>
            /// Only the parameter link set on the alert action is filled; the other pair stays
            /// null.
            /// </summary>
            public long? DeviceParameterId { get; set; }
            public string? DeviceParameterName { get; set; }
            public long? DeviceCustomParameterId { get; set; }
            public string? DeviceCustomParameterName { get; set; }

            /// <summary>
            /// ComparisonSymbol and Value describe the alert action's configured rule, while
            /// ThresholdValue comes from the notification document itself.
            /// </summary>
            public string? ComparisonSymbol { get; set; }
            public string? Value { get; set; }
            public string? ThresholdValue { get; set; }

            public string? Message { get; set; }
            public string? Action { get; set; }

        }
        #endregion
    }
}
