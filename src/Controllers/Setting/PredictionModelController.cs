/*
 * Exposes authorized HTTP endpoints to list, replace, delete and view prediction model records
 * held in ApplicationDbContext. Each action builds an anonymous object whose string status is "1"
 * on success or "0" on failure, serializes it with Newtonsoft, and returns that JSON text inside
 * Ok or BadRequest. The create/update action replaces every model of one device parameter inside a
 * transaction. The create/update and delete actions hand the context to the logger service before
 * saving so that pending changes can be recorded. Exceptions are caught and turned into a generic
 * failure message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaApi.Dtos;
using PharmaCommon.Services;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Claims;

using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace PharmaApi.Controllers.Setting
{
    [Route("api/[controller]")]
    [ApiController]
    public class PredictionModelController : ControllerBase
    {
        /// <summary>
        /// Shared by all actions; every read and write in this controller goes through this one
        /// context.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Receives the context just before a save in the create/update and delete actions.
        /// </summary>
        private readonly EntityOperationsLoggerService _loggerService;
        public PredictionModelController(ApplicationDbContext context, EntityOperationsLoggerService loggerService)
        {
            this.context = context;
            _loggerService = loggerService;
        }

        [HttpGet("PredictionModelList")]
        [Authorize(Policy = "ApiUser")]

        public async Task<IActionResult> PredictionModelList([FromQuery] string? globalSearch, [FromQuery] string? name, [FromQuery] string? deviceParameterName,
            [FromQuery] int? skip, [FromQuery] int? take, [FromQuery] string sortBy, [FromQuery] bool? sortDesc = false)
        {
            try
            {
                // Each non-empty filter below adds its own Where, so filters combine with AND. For
                // example, name "A" plus deviceParameterName "B" keeps only rows matching both.
                var query = context.PredictionModels.AsQueryable();

                if (!string.IsNullOrEmpty(globalSearch))
                {
                    // The global search matches either the model name or its device parameter
                    // name.
                    query = query.Where(p => p.Name.Contains(globalSearch) || p.DeviceParameters.Name.Contains(globalSearch));
                }

                if (!string.IsNullOrEmpty(name))
                {
                    query = query.Where(p => p.Name.Contains(name));
                }

                if (!string.IsNullOrEmpty(deviceParameterName))
                {
                    query = query.Where(p => p.DeviceParameters.Name.Contains(deviceParameterName));
                }

                // sortBy is lowercased, so "Name" and "NAME" both match. A null or unrecognized
                // value falls through to ordering by Id. Only sortDesc == true flips the order, so
                // null sorts ascending.
                switch (sortBy?.ToLower())
                {
                    case "name":
                        query = sortDesc != true ? query.OrderBy(p => p.Name) : query.OrderByDescending(p => p.Name);
                        break;
                    case "deviceparametername":
                        query = sortDesc != true ? query.OrderBy(p => p.DeviceParameters.Name) : query.OrderByDescending(p => p.DeviceParameters.Name);
                        break;
                    default:
                        query = sortDesc != true ? query.OrderBy(p => p.Id) : query.OrderByDescending(p => p.Id);
                        break;
                }

                // Counted after filtering but before paging, so this is the total number of
                // matches. For example, 25 matches with skip 20 and take 10 return 5 rows and a
                // count of 25.
                int count = query.Count();

                // Missing paging values default to the first 10 rows.
                query = query.Skip(skip ?? 0)
                                          .Take(take ?? 10);
                {
                    // Flattens the related device parameter into Id and Name fields of each row.
                    var PredictionModels = query.Select(x => new
                    {
                        x.Id,
                        x.Name,
                        DeviceParameterId = x.DeviceParameters.Id,
                        DeviceParameterName = x.DeviceParameters.Name,
                    }).ToList();
                    // An empty page still returns Ok, with status "0". A skip past the end
                    // therefore reports "No Data Found" even when count is above zero.
                    if (PredictionModels.Any())
                    {
                        var result = new { status = "1", count = count, data = PredictionModels };
                        string strans = JsonConvert.SerializeObject(result);
                        return Ok(strans);
                    }
                    else
                    {
                        var result = new { status = "0", message = "No Data Found" };
                        string strans = JsonConvert.SerializeObject(result);
                        return Ok(strans);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while querying becomes a BadRequest carrying only a generic message.
                var result1 = new { status = "0", message = "Something Went Wrong" };
                string strans1 = JsonConvert.SerializeObject(result1);
                return BadRequest(strans1);
            }
        }
        [HttpPost("PredictionModelCreateUpdate")]
        [Authorize(Policy = "ApiUser")]
        public async Task<IActionResult> PredictionModelCreateUpdate([FromBody] PredictionModelDto PredictionModelDto)
        {  

            // Validation runs before any database work; the rules live in the DTO's nested
            // validator.
            PredictionModelDto.PredictionModelDtoValidator validater = new PredictionModelDto.PredictionModelDtoValidator();
            var results = validater.Validate(PredictionModelDto);

            if (results.IsValid)
            {
                try
                {
                    // The removals and inserts commit together. If SaveChangesAsync throws, the
                    // using block disposes the transaction without Commit having run.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        // Replace semantics: every existing model for this device parameter is
                        // removed, and one new row is added per list entry, so the old Ids are not
                        // kept. An empty list, if the validator accepts it, leaves the parameter
                        // with no models.
                        var records = context.PredictionModels.Where(x => x.DeviceParameterId == PredictionModelDto.DeviceParameterId).ToList();
                        context.PredictionModels.RemoveRange(records);

                        foreach(var PredictionModelListDto in PredictionModelDto.PredictionModelListDtos)
                        {
                            var PredictionModel = new PredictionModel
                            {
                                Name = PredictionModelListDto.Name,
                                DeviceParameterId = PredictionModelDto.DeviceParameterId
                            };
                            context.PredictionModels.Add(PredictionModel);
                        }

                        // Brings change-tracker state up to date before the logger reads the
                        // context.
                        context.ChangeTracker.DetectChanges();
                        _loggerService.GenerateOperationsLog(context);
                        await context.SaveChangesAsync();
                        transaction.Commit();
                    }

                    var result = new { status = "1", message = "Prediction Models Updated" };
                    string strans = JsonConvert.SerializeObject(result);
                    return Ok(strans);
                }
                catch
                {
                    var result1 = new { status = "0", message = "Something Went Wrong" };
                    string strans1 = JsonConvert.SerializeObject(result1);
                    return BadRequest(strans1);
                }
            }
            else
            {
                // Only the first validation error is reported, even when several rules fail.
                var results1 = results.Errors.FirstOrDefault();
                var result1 = new { status = "0", message = results1.ErrorMessage };
                string strans1 = JsonConvert.SerializeObject(result1);
                return BadRequest(strans1);
            }
        }

        [HttpGet("PredictionModelDelete/{Id}")]
        [Authorize(Policy = "ApiUser")]

        public async Task<IActionResult> PredictionModelDelete(long Id)
        {
            try
            {

                // Non-positive ids are rejected before any query runs.
                if (Id <= 0)
                {
                    var result = new { status = "0", message = "Invalid Credential" };
                    string strans = JsonConvert.SerializeObject(result);
                    return BadRequest(strans);
                }
                // A missing row gets the same "Invalid Credential" response as an invalid id, so
                // callers cannot tell the two apart.
                var PredictionModel = context.PredictionModels.Where(x => x.Id == Id).FirstOrDefault();
                if (PredictionModel != null)
                {
                    context.PredictionModels.Remove(PredictionModel);
                    _loggerService.GenerateOperationsLog(context);
                    context.ChangeTracker.DetectChanges();
                    // Saves synchronously, unlike the create/update action, even though this
                    // method is declared async.
                    context.SaveChanges();
                    var result = new { status = "1", message = "Prediction Model Deleted" };
                    string strans = JsonConvert.SerializeObject(result);
                    return Ok(strans);
                }
                else
                {
                    var result = new { status = "0", message = "Invalid Credential" };
                    string strans = JsonConvert.SerializeObject(result);
                    return BadRequest(strans);
                }
            }
            catch (Exception)
            {
                var result = new { status = "0", message = "Something Went Wrong" };
                string strans = JsonConvert.SerializeObject(result);
                return BadRequest(strans);
            }
        }

        [HttpGet("PredictionModelView/{Id}")]
        [Authorize(Policy = "ApiUser")]

        public IActionResult PredictionModelView(long Id)
        {
            try
            {

                if (Id <= 0)
                {
                    var result = new { status = "0", message = "Invalid Credential" };
                    string strans = JsonConvert.SerializeObject(result);
                    return BadRequest(strans);
                }
                // Uses the same flattened shape as the list endpoint. FirstOrDefault yields null
                // when no row has this Id, which leads to the BadRequest branch below.
                var PredictionModel = context.PredictionModels.Where(x => x.Id == Id).Select(x => new
                {
                    x.Id,
                    x.Name,
                    DeviceParameterId = x.DeviceParameters.Id,
                    DeviceParameterName = x.DeviceParameters.Name,
                }).FirstOrDefault();
                if (PredictionModel != null)
                {
                    var result = new { status = "1", data = PredictionModel };
                    string strans = JsonConvert.SerializeObject(result);
                    return Ok(strans);
                }
                else
                {
                    var result = new { status = "0", message = "Invalid Credential" };
                    string strans = JsonConvert.SerializeObject(result);
                    return BadRequest(strans);
                }
            }
            catch (Exception)
            {
                var result = new { status = "0", message = "Something Went Wrong" };
                string strans = JsonConvert.SerializeObject(result);
                return BadRequest(strans);
            }
        }
    }
}
