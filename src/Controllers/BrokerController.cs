/*
 * Serves HTTP endpoints that list, create, update, delete and view broker records stored through
 * Entity Framework Core, and replies with JSON strings built by Newtonsoft.Json. Every action runs
 * the same gate first. It takes the bearer token from the Authorization header, reads its sub
 * claim as the user id, and asks UserCustomRoleIdsGetService for that user's role and action ids.
 * SuperAdmin is let through outright, and two other named roles are let through only if they hold
 * the action id fixed for that endpoint. Writes go through the shared context, and the operations
 * logger is handed that context before SaveChanges, while the changes are still pending. Every
 * reply carries a Code of "1" for success or "0" for failure in its body, alongside the HTTP
 * status.
 */
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaApi.Dtos;
using PharmaApi.Services;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace PharmaApi.Controllers
{
    /// <summary>
    /// Routes resolve to api/Broker/..., because [controller] takes the class name without the
    /// Controller suffix. [ApiController] also returns 400 on its own when model binding fails,
    /// before the action body runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class BrokerController : ControllerBase
    {
        /// <summary>
        /// Database context used for every query and write in this controller; the logger also
        /// receives it so it can read the pending changes.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly EntityOperationsLoggerService _loggerService;
        /// <summary>
        /// Maps a user id to a role name and to a list of action ids. The actions answer a null
        /// role with "Not Authorized" and check the list for one fixed id per endpoint.
        /// </summary>
        private readonly UserCustomRoleIdsGetService UserCustomRoleIdsGetService;

        /// <summary>
        /// All three dependencies come from dependency injection; the constructor only stores them.
        /// </summary>
        public BrokerController(ApplicationDbContext context, EntityOperationsLoggerService loggerService, UserCustomRoleIdsGetService UserCustomRoleIdsGetService)
        {
            this.context = context;
            this.UserCustomRoleIdsGetService = UserCustomRoleIdsGetService;
            _loggerService = loggerService;
        }

        /// <summary>
        /// Returns one page of brokers, filtered by a free-text search and by per-column filters
        /// and sorted by one column, together with the total number of matches before paging.
        /// </summary>
        [HttpGet("BrokerList")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> BrokerList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? address, [FromQuery] string? port,[FromQuery] string? userName, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string? sortBy, [FromQuery] bool? sortDesc = null)
        {
            try
            {
                // If the header is absent or lacks the "Bearer " prefix, token stays empty,
                // ReadJwtToken throws, and the catch at the end answers "Something Went Wrong".
                string token = string.Empty;
                var bearerToken = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                {
                    token = bearerToken.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                // The sub claim of the parsed token is taken as the user id; a token without one
                // yields null, which is passed to the service as is.
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string? Role = UserCustomRoleIdsGetService.GetRole(UserId);

                // Action ids are fetched before the role is checked, so this lookup also runs for
                // callers who are refused on the next lines.
                var CustomRoleIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                if (Role == null)
                {
                    var errorresponse = new { Code = "0", Message = "Not Authorized" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    // Refusals are sent as 400 Bad Request with Code "0", not as 401 or 403, so
                    // clients tell the cases apart by Message.
                    return BadRequest(serializederrorresponse);
                }

                // Only these three exact, case-sensitive role names reach the permission check.
                // SuperAdmin then passes without any action id, and the other two roles need
                // action id 33 in their list.
                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    if (Role == "SuperAdmin" || CustomRoleIds.Contains(33))
                    {
                        // The query stays an IQueryable, so the filters, the sort and the paging
                        // below are composed into database queries rather than applied in memory.
                        var BrokerList = context.Brokers.Include(x => x.ApplicationUsers).AsQueryable();

                        // The global search matches when the name, address, port or linked user's
                        // Name contains the text. The column filters below are ANDed on top, so
                        // global "10" with port "1883" keeps only rows that satisfy both. How case
                        // is handled depends on the database collation.
                        if (!string.IsNullOrEmpty(globalSearch))
                        {
                            BrokerList = BrokerList.Where(p => p.Name.Contains(globalSearch) || p.Address.Contains(globalSearch) || p.Port.Contains(globalSearch)|| p.ApplicationUsers.Name.Contains(globalSearch));
                        }

                        if (!string.IsNullOrEmpty(name))
                        {
                            BrokerList = BrokerList.Where(p => p.Name.Contains(name));
                        }

                        if (!string.IsNullOrEmpty(address))
                        {
                            BrokerList = BrokerList.Where(p => p.Address.Contains(address));
                        }
                        if (!string.IsNullOrEmpty(port))
                        {
                            BrokerList = BrokerList.Where(p => p.Port.Contains(port));
                        }
                        if (!string.IsNullOrEmpty(userName))
                        {
                            BrokerList = BrokerList.Where(p => p.ApplicationUsers.Name.Contains(userName));
                        }




                        // sortBy is lower-cased, so "UserName" and "username" both match. A null,
                        // empty or unknown value falls to the default case and orders by Id,
                        // ascending unless sortDesc is true.
                        bool desc = sortDesc ?? false;
                        switch (sortBy?.ToLower())
                        {
                            case "name":
                                BrokerList = desc ? BrokerList.OrderByDescending(p => p.Name) : BrokerList.OrderBy(p => p.Name);
                                break;
                            case "address":
                                BrokerList = desc ? BrokerList.OrderByDescending(p => p.Address) : BrokerList.OrderBy(p => p.Address);
                                break;
                            case "port":
                                BrokerList = desc ? BrokerList.OrderByDescending(p => p.Port) : BrokerList.OrderBy(p => p.Port);
                                break;
                            case "username":
                                BrokerList = desc ? BrokerList.OrderByDescending(p => p.ApplicationUsers.Name) : BrokerList.OrderBy(p => p.ApplicationUsers.Name);
                                break;
                            default:
                                BrokerList = desc ? BrokerList.OrderByDescending(p => p.Id) : BrokerList.OrderBy(p => p.Id);
                                break;
                        }

                        // Count runs as its own query over the filtered set before Skip and Take,
                        // so it gives the total number of matches, not the page size. For example,
                        // 25 matches with skip 20 give Count 25 and a page of 5.
                        int Count = BrokerList.Count();

                        // Missing paging values default to the first 10 rows. Paging comes after
                        // the sort, so skip and take count positions in the chosen order.
                        BrokerList = BrokerList.Skip(skip ?? 0).Take(take ?? 10);

                        // The list sends only the file names, with a null Document for each of the
                        // three files; the bytes come from BrokerView. UserName here is the linked
                        // user's Name, while BrokerView reports the user's UserName column.
                        var ListofBrokerList = BrokerList.Select(x => new {
                            Id = x.Id,
                            Name = x.Name,
                            Address = x.Address,
                            Port = x.Port,
                            UserId = x.ApplicationUsers.Id,
                            UserName = x.ApplicationUsers.Name,
                            Password = x.Password,
                            CA = new { Name = x.CAFileName, Document = (byte[]?)null },
                            RootCertificate = new { Name = x.RootCertificateFileName, Document = (byte[]?)null },
                            PrivateKey = new { Name = x.PrivateKeyFileName, Document = (byte[]?)null }
                        }).ToList();


                        // An empty page is reported as "No Data Found" with status 200 and no
                        // Count, even when matches exist but skip lies past them. For example, 25
                        // matches with skip 30 give this reply.
                        if (ListofBrokerList.Any())
                        {
                            var response = new
                            {
                                Code = "1",
                                Count = Count,
                                BrokerList = ListofBrokerList
                            };
                            var serializedresponse = JsonConvert.SerializeObject(response);
                            return Ok(serializedresponse);
                        }
                        else
                        {
                            var errorresponse = new { Code = "0", Message = "No Data Found" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return Ok(serializederrorresponse);
                        }
                    }
                    else
                    {
                        var errorresponse = new { Code = "0", Message = "You Don't Have Permission" };
                        var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                        return BadRequest(serializederrorresponse);
                    }
                }
                else
                {
                    // Any role outside the three listed ends here, and its action ids are never
                    // consulted.
                    var errorresponse = new { Code = "0", Message = "You Don't Have The Right To Access" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    return BadRequest(serializederrorresponse);
                }
            }
            catch (Exception)
            {
                // Any exception, such as a missing or malformed token, a failed role lookup or a
                // database error, ends in this same generic reply.
                var errorresponse = new { Code = "0", Message = "Something Went Wrong" };
                var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                return BadRequest(serializederrorresponse);
            }

        }

        /// <summary>
        /// Creates a broker when the body's Id is null and otherwise overwrites the broker with
        /// that Id. The body is validated before the token is read, so an invalid body is refused
        /// with its validation message whatever the token.
        /// </summary>
        [HttpPost("BrokerCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> BrokerCreate([FromBody] BrokerDto BrokerDto)
        {
            BrokerDto.BrokerDtoValidator validator = new BrokerDto.BrokerDtoValidator();

            ValidationResult results = validator.Validate(BrokerDto);

            if (results.IsValid == true)
            {
                try
                {
                    // A null Id selects the create path, which needs action id 34. Any other
                    // value, including 0 or a negative number, takes the update path, which needs
                    // action id 35, and is answered as not found unless a row has that Id.
                    if (BrokerDto.Id == null)
                    {
                        string token = string.Empty;
                        var bearerToken = Request.Headers["Authorization"].ToString();
                        if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                        {
                            token = bearerToken.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtToken = handler.ReadJwtToken(token);     
                        var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        string? Role = UserCustomRoleIdsGetService.GetRole(UserId);

                        var CustomRoleIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                        if (Role == null)
                        {
                            var errorresponse = new { Code = "0", Message = "Not Authorized" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }

                        if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                        {
                            if (Role == "SuperAdmin" || CustomRoleIds.Contains(34))
                            {
                                // Every field, including the three file contents and their names,
                                // is copied from the DTO as is. Id is not set here.
                                var Broker = new Broker
                                {
                                    Name = BrokerDto.Name,
                                    Address = BrokerDto.Address,
                                    Port = BrokerDto.Port,
                                    ApplicationUserId = BrokerDto.ApplicationUserId,
                                    Password = BrokerDto.Password,
                                    CAFileName = BrokerDto.CAFileName,
                                    CAFile = BrokerDto.CAFile,
                                    RootCertificateFileName = BrokerDto.RootCertificateFileName,
                                    RootCertificateFile = BrokerDto.RootCertificateFile,
                                    PrivateKeyFileName = BrokerDto.PrivateKeyFileName,
                                    PrivateKeyFile = BrokerDto.PrivateKeyFile,
                                };
                                context.Brokers.Add(Broker);

                                // DetectChanges brings the change tracker up to date before the
                                // logger reads the context, and the logger runs before
                                // SaveChanges, while the new entry is still pending.
                                context.ChangeTracker.DetectChanges();
                                _loggerService.GenerateOperationsLog(context);

                                context.SaveChanges();

                                // Broker.Id is read after SaveChanges, which is when EF Core
                                // writes a database-generated key back into the entity.
                                var response = new { Code = "1", Message = "Broker Created", Id = Broker.Id };
                                var serializedresponse = JsonConvert.SerializeObject(response);
                                return Ok(serializedresponse);
                            }
                            else
                            {
                                var errorresponse = new { Code = "0", Message = "You Don't Have Permission" };
                                var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                                return BadRequest(serializederrorresponse);
                            }
                        }
                        else
                        {
                            var errorresponse = new { Code = "0", Message = "You Don't Have The Right To Access" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }
                    }
                    else
                    {
                        string token = string.Empty;
                        var bearerToken = Request.Headers["Authorization"].ToString();
                        if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                        {
                            token = bearerToken.Substring("Bearer ".Length).Trim();
                        }
                        var handler = new JwtSecurityTokenHandler();
                        var jwtToken = handler.ReadJwtToken(token);
                        var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                        string? Role = UserCustomRoleIdsGetService.GetRole(UserId);

                        var CustomRoleIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                        if (Role == null)
                        {
                            var errorresponse = new { Code = "0", Message = "Not Authorized" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }

                        if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                        {
                            // Updates are allowed for SuperAdmin, or for the two other roles when
                            // they hold action id 35.
                            if (Role == "SuperAdmin" || CustomRoleIds.Contains(35))
                            {
                                // Loading the row first means an unknown Id is answered with
                                // "Invalid Credential" and never reaches SaveChanges.
                                var Broker = context.Brokers.Where(x => x.Id == BrokerDto.Id).FirstOrDefault();

                                if (Broker != null)
                                {
                                    // Each field is replaced outright, so a null in the DTO clears
                                    // the stored value, file contents included. A client that
                                    // wants to keep a file must send it again.
                                    Broker.Name = BrokerDto.Name;
                                    Broker.Address = BrokerDto.Address;
                                    Broker.Port = BrokerDto.Port;
                                    Broker.ApplicationUserId = BrokerDto.ApplicationUserId;
                                    Broker.Password = BrokerDto.Password;
                                    Broker.CAFileName = BrokerDto.CAFileName;
                                    Broker.CAFile = BrokerDto.CAFile;
                                    Broker.RootCertificateFileName = BrokerDto.RootCertificateFileName;
                                    Broker.RootCertificateFile = BrokerDto.RootCertificateFile;
                                    Broker.PrivateKeyFileName = BrokerDto.PrivateKeyFileName;
                                    Broker.PrivateKeyFile = BrokerDto.PrivateKeyFile;

                                    // The entity is already tracked from the query above, and
                                    // Update marks it and all of its properties as modified for
                                    // SaveChanges.
                                    context.Brokers.Update(Broker);

                                    context.ChangeTracker.DetectChanges();
                                    _loggerService.GenerateOperationsLog(context);

                                    context.SaveChanges();

                                    var response = new { Code = "1", Message = "Broker Updated", Id = Broker.Id };
                                    var serializedresponse = JsonConvert.SerializeObject(response);
                                    return Ok(serializedresponse);
                                }
                                else
                                {
                                    // A missing broker on update gets "Invalid Credential", the
                                    // same message BrokerDelete and BrokerView use for an unknown
                                    // Id.
                                    var errorresponse = new { Code = "0", Message = "Invalid Credential" };
                                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                                    return BadRequest(serializederrorresponse);
                                }
                            }
                            else
                            {
                                var errorresponse = new { Code = "0", Message = "You Don't Have Permission" };
                                var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                                return BadRequest(serializederrorresponse);
                            }
                        }
                        else
                        {
                            var errorresponse = new { Code = "0", Message = "You Don't Have The Right To Access" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }
                    }
                }
                catch
                {
                    // This catch covers token parsing, the role lookup and the save. Validation
                    // failures never reach it, because they are answered in the else branch below.
                    var errorresponse = new { Code = "0", Message = "Something Went Wrong" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    return BadRequest(serializederrorresponse);
                }
            }
            else
            {
                // Validation failed, so Errors holds at least one entry; only the first message is
                // returned, and any further failures are dropped.
                var item = results.Errors.FirstOrDefault();
                var error = new { Code = "0", Message = item.ErrorMessage };
                var serializedError = JsonConvert.SerializeObject(error);
                return BadRequest(serializedError);
            }
        }

        /// <summary>
        /// Removes the broker whose Id is in the route. SuperAdmin may always do this; the two
        /// other roles need action id 36.
        /// </summary>
        [HttpGet("BrokerDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> BrokerDelete(long Id)
        {
            try
            {
                string token = string.Empty;
                var bearerToken = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                {
                    token = bearerToken.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string? Role = UserCustomRoleIdsGetService.GetRole(UserId);

                var CustomRoleIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                if (Role == null)
                {
                    var errorresponse = new { Code = "0", Message = "Not Authorized" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    return BadRequest(serializederrorresponse);
                }

                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    if (Role == "SuperAdmin" || CustomRoleIds.Contains(36))
                    {
                        // An Id of zero or below is refused before any query, with the same
                        // "Invalid Credential" message used when no row matches.
                        if(Id <= 0)
                        {
                            var errorresponse = new { Code = "0", Message = "Invalid Credential" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }

                        var Broker = context.Brokers.Where(x => x.Id == Id).FirstOrDefault();

                        if (Broker != null)
                        {
                            // Remove only marks the row as deleted; the delete itself happens at
                            // SaveChanges, after the logger has been handed the context with the
                            // removal pending.
                            context.Brokers.Remove(Broker);

                            _loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();

                            var response = new { Code = "1", Message = "Broker Deleted" };
                            var serializedresponse = JsonConvert.SerializeObject(response);
                            return Ok(serializedresponse);
                        }
                        else
                        {
                            var errorresponse = new { Code = "0", Message = "Invalid Credential" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }
                    }
                    else
                    {
                        var errorresponse = new { Code = "0", Message = "You Don't Have Permission" };
                        var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                        return BadRequest(serializederrorresponse);
                    }
                }
                else
                {
                    var errorresponse = new { Code = "0", Message = "You Don't Have The Right To Access" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    return BadRequest(serializederrorresponse);
                }
            }
            catch (Exception)
            {
                var errorresponse = new { Code = "0", Message = "Something Went Wrong" };
                var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                return BadRequest(serializederrorresponse);
            }
        }

        /// <summary>
        /// Returns one broker with all of its stored fields, including the three file contents.
        /// SuperAdmin may always call it; the two other roles need action id 37. Unlike the other
        /// actions, it runs synchronously.
        /// </summary>
        [HttpGet("BrokerView/{Id}")]
        [Authorize(Policy = "ApiUser")]
        public IActionResult BrokerView(long Id)
        {
            try
            {
                string token = string.Empty;
                var bearerToken = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(bearerToken) && bearerToken.StartsWith("Bearer "))
                {
                    token = bearerToken.Substring("Bearer ".Length).Trim();
                }
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var UserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string? Role = UserCustomRoleIdsGetService.GetRole(UserId);

                var CustomRoleIds = UserCustomRoleIdsGetService.GetActionIds(UserId);

                if (Role == null)
                {
                    var errorresponse = new { Code = "0", Message = "Not Authorized" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    return BadRequest(serializederrorresponse);
                }

                if (Role == "SuperAdmin" || Role == "Monitoring System" || Role == "Digital Monitoring And Analytics")
                {
                    if (Role == "SuperAdmin" || CustomRoleIds.Contains(37))
                    {
                        // As in BrokerDelete, an Id of zero or below is refused before the
                        // database is queried.
                        if (Id <= 0)
                        {
                            var errorresponse = new { Code = "0", Message = "Invalid Credential" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }

                        // Unlike the list, this projection includes the file bytes, which
                        // Newtonsoft.Json writes as base64 strings, and the linked user's UserName
                        // instead of Name. FirstOrDefault gives null when no row has the Id.
                        var Broker = context.Brokers.Where(x => x.Id == Id).Select(x => new {
                            Id = x.Id,
                            Name = x.Name,
                            Address = x.Address,
                            Port = x.Port,
                            ApplicationUserId = x.ApplicationUserId,
                            ApplicationUserName = x.ApplicationUsers.UserName,
                            Password= x.Password,
                            CA = new { Name = x.CAFileName, Document = x.CAFile },
                            RootCertificate = new { Name = x.RootCertificateFileName, Document = x.RootCertificateFile },
                            PrivateKey = new { Name = x.PrivateKeyFileName, Document = x.PrivateKeyFile }
                        }).FirstOrDefault();

                        if (Broker != null)
                        {
                            var response = new { Code = "1", Broker = Broker };
                            var serializedresponse = JsonConvert.SerializeObject(response);
                            return Ok(serializedresponse);
                        }
                        else
                        {
                            var errorresponse = new { Code = "0", Message = "Invalid Credential" };
                            var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                            return BadRequest(serializederrorresponse);
                        }
                    }
                    else
                    {
                        var errorresponse = new { Code = "0", Message = "You Don't Have Permission" };
                        var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                        return BadRequest(serializederrorresponse);
                    }
                }
                else
                {
                    var errorresponse = new { Code = "0", Message = "You Don't Have The Right To Access" };
                    var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                    return BadRequest(serializederrorresponse);
                }
            }
            catch (Exception)
            {
                var errorresponse = new { Code = "0", Message = "Something Went Wrong" };
                var serializederrorresponse = JsonConvert.SerializeObject(errorresponse);
                return BadRequest(serializederrorresponse);
            }
        }

    }
}
