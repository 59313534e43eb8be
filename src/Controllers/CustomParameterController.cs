/*
 * Serves an HTTP API for device parameters and for custom parameters, which are named expressions
 * with a unit of measure. Two lookups page through device parameters and device custom parameters,
 * and the remaining actions list, create, update, delete and view custom parameters. Each of those
 * five reads the "sub" claim from the bearer token, asks UserCustomRoleIdsGetService for the
 * user's role and action ids, and goes on only for SuperAdmin or for one of two other roles
 * holding the action id it checks. Writes pass the shared context to the operations logger before
 * SaveChanges, and an update then asks CalculateDeviceCustomParameterUpdateService to recompute.
 * Every response body is a string built by JsonConvert with a "results" flag of "1" or "0".
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text.RegularExpressions;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;
using PharmaCommon.Services.CustomParameterServices;
using PharmaApi.Dtos;
using PharmaApi.Services;

namespace PharmaApi.Controllers;

/// <summary>
/// The dependencies come in through the primary constructor. Only the context is copied into a
/// field; the logger, scope factory and the two services are used straight from the constructor
/// parameters.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class CustomParameterController(
    ApplicationDbContext context,
    EntityOperationsLoggerService loggerService,
    IServiceScopeFactory scopeFactory,
    CalculateDeviceCustomParameterUpdateService CalculateDeviceCustomParameterUpdateService,
    UserCustomRoleIdsGetService UserCustomRoleIdsGetService
) : ControllerBase
{
    /// <summary>
    /// All actions share this request-scoped context, except ExtractNumbersFromExpression, which
    /// opens a context of its own.
    /// </summary>
    private readonly ApplicationDbContext context = context;

    /// <summary>
    /// Anonymous page of device parameters filtered by name. Unlike the custom parameter actions,
    /// it checks no role or action id beyond the ApiUser policy.
    /// </summary>
    [HttpGet("GetDeviceParameters")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> GetDeviceParameters([FromQuery] string name, [FromQuery] int? skip, [FromQuery] int? take)
    {
        try
        {
            // Rows whose linked parameter has type id 1 are left out before any other filter, so
            // they never count toward COUNT.
            var query = context.DeviceParameters
            .Where(x => x.Parameters.ParameterTypeId != 1)
            .AsQueryable();

            if (!string.IsNullOrEmpty(name))
            {
                query = query.Where(p => p.Name.Contains(name));
            }
            // The count is taken after filtering but before paging, so COUNT is the total number
            // of matches. With 25 matches, skip=20 and take=10, the page holds 5 rows and COUNT is
            // 25.
            var count = query.Count();
            // A missing skip starts at the first row and a missing take gives pages of 10. No
            // ordering is applied, so the database decides which rows fall on which page.
            query = query.Skip(skip ?? 0).Take(take ?? 10);
            var resultList = await query.Select(x => new
            {
                x.Id,
                x.Name
            }).ToListAsync();

            // An empty page, including one past the last match, is answered with BadRequest rather
            // than Ok.
            if (resultList.Any())
            {
                var jsonData = new
                {
                    results = "1",
                    COUNT = count,
                    parameter = resultList,
                };

                string set = JsonConvert.SerializeObject(jsonData);

                return Ok(set);
            }
            else
            {
                var list = new
                {
                    results = "0",
                    message = "No Data Found",
                };

                string noData = JsonConvert.SerializeObject(list);

                return BadRequest(noData);
            }
        }
        catch (Exception)
        {
            var list = new
            {
                results = "0",
                message = "Something Went Wrong",
            };

            string error = JsonConvert.SerializeObject(list);

            return BadRequest(error);
        }


    }


    /// <summary>
    /// Same paging contract as GetDeviceParameters, but over device custom parameters, with each
    /// row's unit of measure id, name and symbol flattened into the result.
    /// </summary>
    [HttpGet("GetDeviceCustomParameters")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> GetDeviceCustomParameters([FromQuery] string name, [FromQuery] int? skip, [FromQuery] int? take)
    {
        try
        {
            // No type filter is applied here, so every device custom parameter is a candidate
            // before the name filter.
            var query = context.DeviceCustomParameters
            .Include(x => x.Uoms)
            .AsQueryable();

            if (!string.IsNullOrEmpty(name))
            {
                query = query.Where(p => p.Name.Contains(name));
            }

            // Counted before Skip/Take, so COUNT reports all name matches, not only the returned
            // page.
            var count = query.Count();
            query = query.Skip(skip ?? 0).Take(take ?? 10);
            var resultList = await query.Select(x => new
            {
                x.Id,
                x.Name,
                UomId = x.Uoms.Id,
                UomName = x.Uoms.Name,
                UomSymbol = x.Uoms.Symbol,
            }).ToListAsync();

            // An empty page returns BadRequest with "No Data Found", the same as in
            // GetDeviceParameters.
            if (resultList.Any())
            {
                var jsonData = new
                {
                    results = "1",
                    COUNT = count,
                    DeviceParameter = resultList,
                };

                string set = JsonConvert.SerializeObject(jsonData);

                return Ok(set);
            }
            else
            {
                var list = new
                {
                    results = "0",
                    message = "No Data Found",
                };

                string noData = JsonConvert.SerializeObject(list);

                return BadRequest(noData);
            }
        }
        catch (Exception)
        {
            var list = new
            {
                results = "0",
                message = "Something Went Wrong",
            };

            string error = JsonConvert.SerializeObject(list);

            return BadRequest(error);
        }


    }

    /// <summary>
    /// Turns an expression into the device parameters it references. Each run of digits inside
    /// braces is read as a device parameter id, so "{12}*{7}" yields the entries for ids 12 and 7
    /// in that order. Ids with no matching row are skipped silently, a repeated placeholder is
    /// looked up and added once per occurrence, and a null expression returns null rather than an
    /// empty list.
    /// </summary>
    internal List<DP> ExtractNumbersFromExpression(string expression)
    {
        if (expression != null)
        {
            var numbers = new List<DP>();
            // Only braces that enclose digits alone match. "{a1}" or "{ 12 }" are ignored, and
            // text outside braces never counts.
            var regex = new Regex(@"\{(\d+)\}");
            var matches = regex.Matches(expression);

            // The lookups go through a context from a new DI scope rather than the controller's
            // field, and that scope and its context are disposed when the method returns.
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            foreach (Match match in matches)
            {
                // Group 1 is the captured digit run, so a match of "{12}" hands "12" to
                // long.Parse.
                if (match.Groups.Count > 1)
                {
                    // One query runs per placeholder. A digit run too large for a long makes
                    // long.Parse throw, and the exception reaches the caller's catch.
                    var deviceParameter = dbContext.DeviceParameters
                        .Where(x => x.Id == long.Parse(match.Groups[1].Value))
                        .Select(x => new DP
                        {
                            Id = x.Id,
                            Name = x.Name
                        })
                        .FirstOrDefault();

                    if (deviceParameter != null)
                    {
                        numbers.Add(deviceParameter);
                    }
                }
            }
            return numbers;
        }
        return null;
    }


    /// <summary>
    /// Filtered, sorted and paged list of custom parameters for users who pass the role check and
    /// hold action id 28. Each row carries its unit of measure and the device parameters its
    /// expression references.
    /// </summary>
    [HttpGet("CustomParameterList")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> CustomParameterList([FromQuery] string globalSearch, [FromQuery] string name, [FromQuery] string expression, [FromQuery] string uom, [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string sortBy, [FromQuery] bool? sortDesc = null)
    {
        try
        {
            // If the header is missing or lacks the "Bearer " prefix, the token stays empty.
            // Reading an empty token throws, and the catch block turns that into "Something Went
            // Wrong".
            string JwtToken = string.Empty;
            string authorizationHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
            {
                JwtToken = authorizationHeader.Substring("Bearer ".Length).Trim();
            }

            var handler = new JwtSecurityTokenHandler();
            var jsonToken = handler.ReadJwtToken(JwtToken);

            // The user is identified only by the "sub" claim. A token without it passes null to
            // both service calls.
            var userClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var role = UserCustomRoleIdsGetService.GetRole(userClaim);
            var actionIds = UserCustomRoleIdsGetService.GetActionIds(userClaim);

            // A null role is refused before any role name is compared.
            if (role is null)
            {
                var data = new
                {
                    results = "0",
                    message = "Not Authorized",
                };
                string json = JsonConvert.SerializeObject(data);

                return BadRequest(json);
            }

            // The role names are compared exactly and case-sensitively. Any other role gets "You
            // Don't Have The Right To Access".
            if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
            {
                // SuperAdmin skips the action id check. The other two roles need 28 in their
                // action id list.
                if (role == "SuperAdmin" || actionIds.Contains(28))
                {
                    var query = context.CustomParameters.Include(x => x.Uoms).AsQueryable();
                    // globalSearch matches if any of the three fields contains it. The name,
                    // expression and uom filters below are each ANDed on top, so
                    // globalSearch="temp" with uom="C" keeps only rows matching "temp" somewhere
                    // whose unit name contains "C".
                    if (!string.IsNullOrEmpty(globalSearch))
                    {
                        query = query.Where(p => p.Name.Contains(globalSearch) || p.Expression.Contains(globalSearch) || p.Uoms.Name.Contains(globalSearch));
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        query = query.Where(p => p.Name.Contains(name));
                    }

                    if (!string.IsNullOrEmpty(expression))
                    {
                        query = query.Where(p => p.Expression.Contains(expression));
                    }

                    if (!string.IsNullOrEmpty(uom))
                    {
                        query = query.Where(p => p.Uoms.Name.Contains(uom));
                    }

                    // A missing sortDesc means ascending.
                    bool sortDescValue = sortDesc ?? false;
                    // sortBy is lowercased, so "Name" and "NAME" both sort by name. A null or
                    // unrecognised value falls back to Id. Sorting happens before Skip/Take so the
                    // pages follow this order.
                    switch (sortBy?.ToLower())
                    {
                        case "name":
                            query = sortDescValue ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name);
                            break;
                        case "expression":
                            query = sortDescValue ? query.OrderByDescending(p => p.Expression) : query.OrderBy(p => p.Expression);
                            break;
                        case "uom":
                            query = sortDescValue ? query.OrderByDescending(p => p.Uoms.Name) : query.OrderBy(p => p.Uoms.Name);
                            break;
                        default:
                            query = sortDescValue ? query.OrderByDescending(p => p.Id) : query.OrderBy(p => p.Id);
                            break;
                    }

                    // COUNT covers every filtered row, not only the current page.
                    var count = query.Count();
                    query = query.Skip(skip ?? 0).Take(take ?? 10);
                    // The page is loaded into memory first, so the projection below runs in C#.
                    // That is where ExtractNumbersFromExpression can be called, and it adds one
                    // database query per placeholder in each listed expression.
                    var value = query.Include(x => x.Uoms).ToList();
                    var task = value.Select(x => new
                    {
                        x.Id,
                        x.Name,
                        UomId = x.Uoms.Id,
                        UomName = x.Uoms.Name,
                        UomSymbol = x.Uoms.Symbol,
                        x.Expression,
                        customparameter = ExtractNumbersFromExpression(x.Expression)
                    }).ToList();


                    // Unlike the two device lookups, an empty result here is answered with Ok and
                    // "No Data Found".
                    if (task.Any())
                    {
                        var jsonData = new
                        {
                            results = "1",
                            COUNT = count,
                            getdevicecustomparameters = task,
                        };

                        string set = JsonConvert.SerializeObject(jsonData);

                        return Ok(set);
                    }
                    else
                    {
                        var data = new
                        {
                            results = "0",
                            message = "No Data Found",
                        };

                        string json = JsonConvert.SerializeObject(data);

                        return Ok(json);
                    }
                }
                else
                {
                    var data = new
                    {
                        results = "0",
                        message = "You Don't Have Permission",
                    };

                    string json = JsonConvert.SerializeObject(data);

                    return BadRequest(json);
                }
            }
            else
            {
                var data = new
                {
                    results = "0",
                    message = "You Don't Have The Right To Access",
                };

                string json = JsonConvert.SerializeObject(data);

                return BadRequest(json);
            }
        }
        catch (Exception)
        {
            var error = new
            {
                results = "0",
                message = "Something Went Wrong",
            };

            string Json = JsonConvert.SerializeObject(error);

            return BadRequest(Json);
        }
    }


    /// <summary>
    /// Creates a custom parameter when the DTO has no Id and updates the existing one otherwise.
    /// Validation runs before the token is read, so an invalid body is rejected whatever the
    /// caller's role.
    /// </summary>
    [HttpPost("CustomParameterCreateUpdate")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> CustomParameterCreate([FromBody] CustomParameterDto CustomParameterDto)
    {
        var obj = new CustomParameterDto.CustomParameterDtoValidator();
        ValidationResult results = obj.Validate(CustomParameterDto);

        if (results.IsValid)
        {
            try
            {
                // A null Id selects the create path, which checks action id 29. Any Id value
                // selects the update path, which checks action id 30.
                if (CustomParameterDto.Id == null)
                {
                    string JwtToken = string.Empty;
                    string authorizationHeader = Request.Headers["Authorization"].ToString();
                    if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                    {
                        JwtToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    var jsonToken = handler.ReadJwtToken(JwtToken);

                    var userClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var role = UserCustomRoleIdsGetService.GetRole(userClaim);
                    var actionIds = UserCustomRoleIdsGetService.GetActionIds(userClaim);

                    if (role is null)
                    {
                        var data = new
                        {
                            results = "0",
                            message = "Not Authorized",
                        };
                        string json = JsonConvert.SerializeObject(data);

                        return BadRequest(json);
                    }

                    if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin bypasses the check, and the other two roles need action id
                        // 29.
                        if (role == "SuperAdmin" || actionIds.Contains(29))
                        {
                            var obj1 = new CustomParameter
                            {
                                Name = CustomParameterDto.Name,
                                Expression = CustomParameterDto.Expression,
                                UomId = CustomParameterDto.UomId
                            };

                            // The entity is tracked as Added. Nothing reaches the database until
                            // SaveChanges below.
                            context.CustomParameters.Add(obj1);

                            // Changes are detected and the log is generated before SaveChanges,
                            // while the new entry still carries its pending Added state.
                            context.ChangeTracker.DetectChanges();
                            loggerService.GenerateOperationsLog(context);
                            context.SaveChanges();

                            // obj1.Id is read after SaveChanges, so a key generated by the store
                            // has already been filled in.
                            var data = new
                            {
                                results = "1",
                                message = "Custom Parameter Created",
                                CustomParameterId = obj1.Id
                            };
                            string json = JsonConvert.SerializeObject(data);

                            return Ok(json);
                        }
                        else
                        {
                            var list = new
                            {
                                results = "0",
                                message = "You Don't Have Permission",
                            };
                            string set = JsonConvert.SerializeObject(list);

                            return BadRequest(set);
                        }
                    }
                    else
                    {
                        var list = new
                        {
                            results = "0",
                            message = "You Don't Have The Right To Access",
                        };
                        string set = JsonConvert.SerializeObject(list);

                        return BadRequest(set);
                    }

                }
                else
                {
                    string JwtToken = string.Empty;
                    string authorizationHeader = Request.Headers["Authorization"].ToString();
                    if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
                    {
                        JwtToken = authorizationHeader.Substring("Bearer ".Length).Trim();
                    }

                    var handler = new JwtSecurityTokenHandler();
                    var jsonToken = handler.ReadJwtToken(JwtToken);

                    var userClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                    var role = UserCustomRoleIdsGetService.GetRole(userClaim);
                    var actionIds = UserCustomRoleIdsGetService.GetActionIds(userClaim);

                    if (role is null)
                    {
                        var data = new
                        {
                            results = "0",
                            message = "Not Authorized",
                        };
                        string json = JsonConvert.SerializeObject(data);

                        return BadRequest(json);
                    }

                    if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                    {
                        // SuperAdmin bypasses the check, and the other two roles need action id
                        // 30.
                        if (role == "SuperAdmin" || actionIds.Contains(30))
                        {
                            // The row is loaded through the shared context, so it is tracked and
                            // the assignments below are picked up as changes.
                            var Idt = context.CustomParameters
                                .Where(x => x.Id == CustomParameterDto.Id)
                                .FirstOrDefault();

                            if (Idt != null)
                            {
                                Idt.Name = CustomParameterDto.Name;
                                Idt.Expression = CustomParameterDto.Expression;
                                Idt.UomId = CustomParameterDto.UomId;

                                // Update marks the whole entity as modified, so every mapped
                                // column is written, not only the three fields assigned above.
                                context.CustomParameters.Update(Idt);
                                context.ChangeTracker.DetectChanges();
                                // As on create, the log is generated before SaveChanges so it sees
                                // the pending changes.
                                loggerService.GenerateOperationsLog(context);
                                context.SaveChanges();

                                // The recalculation runs only after the save has succeeded, with
                                // the parameter's id and its stored creation time. If it throws,
                                // the saved update stays and the caller still gets "Something Went
                                // Wrong".
                                CalculateDeviceCustomParameterUpdateService.Calculate(Idt.Id, Idt.CreatedDatetime);

                                var data = new
                                {
                                    results = "1",
                                    message = "Custom Parameter Updated",
                                    CustomParameterId = Idt.Id
                                };
                                string json = JsonConvert.SerializeObject(data);

                                return Ok(json);
                            }
                            else
                            {
                                // An Id that matches no row is reported with the same "Invalid
                                // Credential" message used for bad ids elsewhere.
                                var dataa = new
                                {
                                    results = "0",
                                    message = "Invalid Credential",
                                };
                                string jsonn = JsonConvert.SerializeObject(dataa);

                                return BadRequest(jsonn);
                            }
                        }
                        else
                        {
                            var list = new
                            {
                                results = "0",
                                message = "You Don't Have Permission",
                            };
                            string set = JsonConvert.SerializeObject(list);

                            return BadRequest(set);
                        }
                    }
                    else
                    {
                        var list = new
                        {
                            results = "0",
                            message = "You Don't Have The Right To Access",
                        };
                        string set = JsonConvert.SerializeObject(list);

                        return BadRequest(set);
                    }
                }
            }
            catch
            {
                var error = new
                {
                    results = "0",
                    message = "Something Went Wrong",
                };

                string Json = JsonConvert.SerializeObject(error);

                return BadRequest(Json);
            }
        }
        else
        {
            // Only the first validation failure is returned, so a body with several problems
            // reports them one at a time.
            ValidationFailure firstError = results.Errors.FirstOrDefault();

            var errorData = new
            {
                results = "0",
                message = firstError.ErrorMessage,
            };

            string errorMessage = JsonConvert.SerializeObject(errorData);

            return BadRequest(errorMessage);
        }
    }


    /// <summary>
    /// Removes one custom parameter by id, reached with an HTTP GET, for SuperAdmin or for the
    /// other two roles holding action id 31.
    /// </summary>
    [HttpGet("CustomParameterDelete/{Id}")]
    [Authorize(Policy = "ApiUser")]
    public async Task<IActionResult> CustomParameterDelete(long Id)
    {
        try
        {
            string JwtToken = string.Empty;
            string authorizationHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
            {
                JwtToken = authorizationHeader.Substring("Bearer ".Length).Trim();
            }

            var handler = new JwtSecurityTokenHandler();
            var jsonToken = handler.ReadJwtToken(JwtToken);

            var userClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var role = UserCustomRoleIdsGetService.GetRole(userClaim);
            var actionIds = UserCustomRoleIdsGetService.GetActionIds(userClaim);

            if (role is null)
            {
                var data = new
                {
                    results = "0",
                    message = "Not Authorized",
                };
                string json = JsonConvert.SerializeObject(data);

                return BadRequest(json);
            }

            if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
            {
                if (role == "SuperAdmin" || actionIds.Contains(31))
                {
                    // Ids of zero or below are rejected before any database lookup, with the same
                    // message as an id that matches no row.
                    if (Id <= 0)
                    {
                        var list2 = new
                        {
                            results = "0",
                            message = "Invalid Credential",
                        };

                        string noData2 = JsonConvert.SerializeObject(list2);

                        return BadRequest(noData2);
                    }
                    else
                    {
                        var task = context.CustomParameters
                            .Where(x => x.Id == Id)
                            .FirstOrDefault();

                        if (task != null)
                        {
                            // Here the log is generated before DetectChanges is called, the
                            // reverse of the create and update order, but still before
                            // SaveChanges.
                            context.CustomParameters.Remove(task);
                            loggerService.GenerateOperationsLog(context);
                            context.ChangeTracker.DetectChanges();
                            context.SaveChanges();

                            var data = new
                            {
                                results = "1",
                                message = "Custom Parameter Deleted",
                            };
                            string json = JsonConvert.SerializeObject(data);

                            return Ok(json);
                        }
                        else
                        {
                            var list = new
                            {
                                results = "0",
                                message = "Invalid Credential",
                            };

                            string noData = JsonConvert.SerializeObject(list);

                            return BadRequest(noData);
                        }
                    }
                }
                else
                {
                    var list = new
                    {
                        results = "0",
                        message = "You Don't Have Permission",
                    };
                    string set = JsonConvert.SerializeObject(list);

                    return BadRequest(set);
                }
            }
            else
            {
                var list = new
                {
                    results = "0",
                    message = "You Don't Have The Right To Access",
                };
                string set = JsonConvert.SerializeObject(list);

                return BadRequest(set);
            }
        }
        catch (Exception)
        {
            var error = new
            {
                results = "0",
                message = "Something Went Wrong",
            };

            string Json = JsonConvert.SerializeObject(error);

            return BadRequest(Json);
        }
    }


    /// <summary>
    /// Returns one custom parameter with its unit of measure and referenced device parameters, for
    /// SuperAdmin or for the other two roles holding action id 32. It is the only action here that
    /// is synchronous.
    /// </summary>
    [HttpGet("CustomParameterView/{Id}")]
    [Authorize(Policy = "ApiUser")]
    public IActionResult CustomParameterView(long Id)
    {
        try
        {
            string JwtToken = string.Empty;
            string authorizationHeader = Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith("Bearer "))
            {
                JwtToken = authorizationHeader.Substring("Bearer ".Length).Trim();
            }

            var handler = new JwtSecurityTokenHandler();
            var jsonToken = handler.ReadJwtToken(JwtToken);

            var userClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            var role = UserCustomRoleIdsGetService.GetRole(userClaim);
            var actionIds = UserCustomRoleIdsGetService.GetActionIds(userClaim);

            if (role is null)
            {
                var data = new
                {
                    results = "0",
                    message = "Not Authorized",
                };
                string json = JsonConvert.SerializeObject(data);

                return BadRequest(json);
            }

            if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
            {
                if (role == "SuperAdmin" || actionIds.Contains(32))
                {
                    // Non-positive ids are rejected without a query and get the same response as
                    // an id that is not found.
                    if (Id <= 0)
                    {
                        var list2 = new
                        {
                            results = "0",
                            message = "Invalid Credential",
                        };

                        string noData2 = JsonConvert.SerializeObject(list2);

                        return BadRequest(noData2);
                    }
                    else
                    {
                        // The unit of measure is loaded along with the row because the response
                        // reads its Id, Name and Symbol.
                        var task = context.CustomParameters.Include(x => x.Uoms)
                            .Where(x => x.Id == Id)
                            .FirstOrDefault();

                        if (task != null)
                        {
                            var data = new
                            {
                                results = "1",
                                customparameterlist = new
                                {
                                    Id = task.Id,
                                    Name = task.Name,
                                    Expression = task.Expression,
                                    UomId = task.Uoms.Id,
                                    UomName = task.Uoms.Name,
                                    UomSymbol = task.Uoms.Symbol,
                                    AssociateParameters = ExtractNumbersFromExpression(task.Expression),
                                }
                            };
                            string json = JsonConvert.SerializeObject(data);

                            return Ok(json);
                        }
                        else
                        {
                            var list = new
                            {
                                results = "0",
                                message = "Invalid Credential",
                            };

                            string noData = JsonConvert.SerializeObject(list);

                            return BadRequest(noData);
                        }
                    }
                }
                else
                {
                    var list = new
                    {
                        results = "0",
                        message = "You Don't Have Permission",
                    };
                    string set = JsonConvert.SerializeObject(list);

                    return BadRequest(set);
                }
            }
            else
            {
                var list = new
                {
                    results = "0",
                    message = "You Don't Have The Right To Access",
                };
                string set = JsonConvert.SerializeObject(list);

                return BadRequest(set);
            }
        }
        catch (Exception)
        {
            var error = new
            {
                results = "0",
                message = "Something Went Wrong",
            };

            string Json = JsonConvert.SerializeObject(error);

            return BadRequest(Json);
        }
    }
}
