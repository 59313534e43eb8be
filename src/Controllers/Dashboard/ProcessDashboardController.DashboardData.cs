/*
 * Two GET endpoints return the latest stored values for the parameters linked to one process
 * dashboard. Both read the caller's id from the bearer token and look up a role and action ids
 * through UserCustomRoleIdsGetService. Both then validate the dashboard id and load the dashboard
 * through the shared EF context. For each linked device parameter and device custom parameter they
 * query the MongoDB collections CurrentValueCollection and CustomParameterCurrentCollection. The
 * first endpoint converts device parameter values into the unit chosen on the dashboard and
 * returns typed lists; the second returns unconverted string values keyed by parameter id.
 */
using System.Data;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Data;
using PharmaCommon.Models.Dashboard.ProcessDashboard;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.User;
using System.Data;
using Microsoft.AspNetCore.Authorization;
using PharmaApi.Services;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using PharmaCommon.Models.MongoDb.DeviceParamter;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaMqtt.MQTTRespond;
namespace PharmaApi.Controllers.Dashboard
{
    public partial class ProcessDashboardController : ControllerBase
    {
        /// <summary>
        /// Returns current values with unit details, converting each device parameter value from
        /// its parameter's own unit into the unit set on the dashboard link, through a row in
        /// UomConversions.
        /// </summary>
        [HttpGet]
        [Route("GetProcessDashboardDataWithUoms/{Id}")]
        [Authorize(Policy = "ApiUser")]
        


        public async Task<IActionResult> GetProcessDashboardDataWithUoms(long Id)
        {
            // Every outcome is a Newtonsoft-serialized JSON string: ResponseCode "1" with Ok on
            // success, and ResponseCode "0" with BadRequest for each rejection or exception.
            try
            {

                // If the header is missing or lacks the "Bearer " prefix, the token stays empty,
                // ReadJwtToken throws, and the catch block returns the generic failure.
                var token = string.Empty;
                var authHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                // ReadJwtToken only parses the token to read its claims; the "sub" claim supplies
                // the user id used for the role and action lookups.
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(token);
                var userId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(userId);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);

                    // A user with no role is rejected before any dashboard data is read.
                    if (role == null)
                    {
                        var data3 = new { ResponseCode = "0", Message = "Not Authorized" };
                        var response3 = Newtonsoft.Json.JsonConvert.SerializeObject(data3);
                        return BadRequest(response3);
                    }

                    // Only these three role names may continue; any other role gets the "Right To
                    // Access" rejection at the outer else.
                    if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                    {
                    // SuperAdmin skips the action check; the other two roles also need action id 5
                    // in their action list.
                    if (role == "SuperAdmin" || actionIds.Contains(5))
                    {

                        // Ids of zero or below are rejected without querying the database, with
                        // the same message as an unknown id.
                        if (Id <= 0)
                        {
                            var data4 = new { ResponseCode = "0", Message = "Invalid Credential" };
                            var response4 = Newtonsoft.Json.JsonConvert.SerializeObject(data4);
                            return BadRequest(response4);
                        }

                        // The Include chains load both unit objects the loop compares: the device
                        // parameter's own unit and the unit chosen on the dashboard link, plus the
                        // custom parameter's unit.
                        var ProcessDashboard = context.ProcessDashboards
                            .Include(x => x.ProcessDashboardDeviceParameters).ThenInclude(x => x.DeviceParameters).ThenInclude(x => x.Uoms)
                            .Include(x => x.ProcessDashboardDeviceParameters).ThenInclude(x => x.Uoms)
                            .Include(x => x.ProcessDashboardDeviceCustomParameters).ThenInclude(x => x.DeviceCustomParameters).ThenInclude(x => x.Uoms)
                            .Where(x => x.Id == Id).FirstOrDefault();
                        if (ProcessDashboard == null)
                        {
                            var data5 = new { ResponseCode = "0", Message = "Invalid Credential" };
                            var response5 = Newtonsoft.Json.JsonConvert.SerializeObject(data5);
                            return BadRequest(response5);
                        }

                        List<PDDeviceParameter> PDDeviceParameterList = new List<PDDeviceParameter>();
                        // Each linked parameter costs one awaited MongoDB lookup, run one after
                        // another; a parameter with no current-value document gets a null Value.
                        foreach (var item in ProcessDashboard.ProcessDashboardDeviceParameters)
                        {
                            //Start Mongo Db Changes
                            var CurrentValueMonoValue = await CurrentValueCollection.Find(x => x.DeviceParameterId == item.DeviceParameterId).FirstOrDefaultAsync();

                            //Start Uom Conversion
                            double? objectValue = CurrentValueMonoValue != null ? Convert.ToDouble(CurrentValueMonoValue.Value) : null;
                            // FromUom is the unit the stored value is recorded in; ToUom is the
                            // unit the dashboard asks for.
                            var FromUom = item.DeviceParameters.Uoms;
                            var ToUom = item.Uoms;

                            // Conversion runs only when a value exists, both units are known and
                            // they differ; otherwise the stored value is returned unchanged.
                            if (objectValue != null && FromUom != null && ToUom != null && FromUom?.Id != ToUom?.Id)
                            {
                                // The rate and the expression come from two separate queries on
                                // the same unit pair; with no matching row both are null and the
                                // value is left unconverted.
                                var objectrate = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.ConversionRate).FirstOrDefault();
                                var objectconversionRule = context.UomConversions.Where(x => x.FromUomId == FromUom.Id && x.ToUomId == ToUom.Id).Select(x => x.Expression).FirstOrDefault();

                                // Exactly one of rate or expression must be set for a conversion
                                // to happen; if both are set or both are null, the value passes
                                // through unchanged. Example: a value of 25 with rate 1.8 becomes
                                // 45.
                                if (objectrate != null && objectconversionRule == null)
                                {
                                    // If rate is not null, use it for conversion
                                    objectValue = objectValue * objectrate;
                                }
                                else if (objectrate == null && objectconversionRule != null)
                                {
                                    // Use rule for conversion
                                    var modifiedRule = objectconversionRule.Replace("@Value", objectValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                    // The expression's "@Value" placeholder is replaced with the
                                    // invariant-culture number before evaluation. For example,
                                    // "@Value * 1.8 + 32" with 25 becomes "25 * 1.8 + 32", and
                                    // Compute returns 77.
                                    DataTable dataTable = new DataTable();


                                    // Evaluate the rule
                                    var result = Convert.ToDouble(dataTable.Compute(modifiedRule, string.Empty));


                                    // An expression that Compute cannot parse throws, which aborts
                                    // the whole request through the catch block.
                                    objectValue = result;
                                }
                            }
                            //End Uom Conversion


                            //End Mongo Db Changes
                            PDDeviceParameter pDDeviceParameter = new()
                            {
                                DeviceParameterId = item?.DeviceParameterId,
                                UomId = item?.Uoms?.Id,
                                UomName = item?.Uoms?.Name,
                                UomSymbol = item?.Uoms?.Symbol,
                                Value = objectValue,
                            };

                            // The unit fields describe the dashboard's target unit, which matches
                            // Value whenever a conversion ran or none was needed.
                            PDDeviceParameterList.Add(pDDeviceParameter);
                        }

                        // Custom parameter values are never converted; their unit fields come from
                        // the custom parameter definition, not from the dashboard link.
                        List<PDDeviceCustomParameter> PDDeviceCustomParameterList = new List<PDDeviceCustomParameter>();
                        foreach (var item in ProcessDashboard.ProcessDashboardDeviceCustomParameters)
                        {
                            //Start Mongo Db Changes
                            var CustomParameterCurrentMongoValue = await CustomParameterCurrentCollection.Find(x => x.DeviceCustomParameterId == item.DeviceCustomParameterId).FirstOrDefaultAsync();

                            double? objectValue = CustomParameterCurrentMongoValue != null ? Convert.ToDouble(CustomParameterCurrentMongoValue.Value) : null;


                            //End Mongo Db Changes
                            PDDeviceCustomParameter pDDeviceCustomParameter = new()
                            {
                                DeviceCustomParameterId = item?.DeviceCustomParameterId,
                                UomId = item?.DeviceCustomParameters?.Uoms?.Id,
                                UomName = item?.DeviceCustomParameters?.Uoms?.Name,
                                UomSymbol = item?.DeviceCustomParameters?.Uoms?.Symbol,
                                Value = objectValue,
                            };

                            PDDeviceCustomParameterList.Add(pDDeviceCustomParameter);
                        }


                        // Both lists keep the order in which the dashboard's link collections were
                        // loaded.
                        var data = new
                        {
                            ResponseCode = "1",
                            Response = new
                            {
                                DeviceParameterValueList = PDDeviceParameterList,
                                DeviceCustomParameterValueList = PDDeviceCustomParameterList,
                            }
                        };
                        var response = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                        return Ok(response);
                    }
                    else
                    {
                        // Reached when the role is allowed but is not SuperAdmin and lacks action
                        // id 5.
                        var data2 = new { ResponseCode = "0", Message = "You Don't Have Permission" };
                        var response2 = Newtonsoft.Json.JsonConvert.SerializeObject(data2);
                        return BadRequest(response2);
                    }
                    }
                    else
                    {
                        // Reached for any non-null role outside the three allowed names.
                        var data1 = new { ResponseCode = "0", Message = "You Don't Have The Right To Access" };
                        var response1 = Newtonsoft.Json.JsonConvert.SerializeObject(data1);
                        return BadRequest(response1);
                    }

            }
            catch (Exception ex)
            {
                // Any exception from token parsing, database or MongoDB access, or conversion is
                // reduced to this generic message.
                var data = new
                {
                    ResponseCode = "0",
                    Message = "Something Went Wrong",
                };
                var response = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Returns raw current values keyed by parameter id, with no unit information and no
        /// conversion.
        /// </summary>
        [HttpGet]
        [Route("GetProcessDashboardData/{Id}")]
        [Authorize(Policy = "ApiUser")]

        public async Task<IActionResult> GetProcessDashboardData(long Id)
        {
            // Same token, role and action checks as GetProcessDashboardDataWithUoms, with
            // identical messages.
            try
            {

                var token = string.Empty;
                var authHeader = Request.Headers["Authorization"].ToString();

                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(token);
                var userId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var role = UserCustomRoleIdsGetService.GetRole(userId);
                var actionIds = UserCustomRoleIdsGetService.GetActionIds(userId);

                    if (role == null)
                    {
                        var data3 = new { ResponseCode = "0", Message = "Not Authorized" };
                        var response3 = Newtonsoft.Json.JsonConvert.SerializeObject(data3);
                        return BadRequest(response3);
                    }

                    if (role == "SuperAdmin" || role == "Monitoring System" || role == "Digital Monitoring And Analytics")
                    {
                    if (role == "SuperAdmin" || actionIds.Contains(5))
                    {

                        if (Id <= 0)
                        {
                            var data4 = new { ResponseCode = "0", Message = "Invalid Credential" };
                            var response4 = Newtonsoft.Json.JsonConvert.SerializeObject(data4);
                            return BadRequest(response4);
                        }

                        // The dashboard is loaded without includes because only its existence and
                        // Id are needed; the links are queried directly below.
                        var ProcessDashboard = context.ProcessDashboards.Where(x => x.Id == Id).FirstOrDefault();
                        if (ProcessDashboard == null)
                        {
                            var data5 = new { ResponseCode = "0", Message = "Invalid Credential" };
                            var response5 = Newtonsoft.Json.JsonConvert.SerializeObject(data5);
                            return BadRequest(response5);
                        }


                        // Only the linked parameter ids are selected, so no parameter or unit
                        // entities are loaded.
                        List<long?> DeviceParameterList = context.ProcessDashboardDeviceParameters.Where(x => x.ProcessDashboardId == ProcessDashboard.Id).Select(x => x.DeviceParameterId).ToList();
                        // Dictionary keys are the parameter ids; a duplicate id overwrites the
                        // earlier entry, so each id appears once.
                        Dictionary<long?, string?> DeviceParameterValueList = new();
                        foreach (var item in DeviceParameterList)
                        {
                            //Start Mongo Db Changes
                            var CurrentValueMonoValue = await CurrentValueCollection.Find(x => x.DeviceParameterId == item).FirstOrDefaultAsync();
                            // A null id is stored under key 0 by GetValueOrDefault. When no
                            // MongoDB document exists, the value is the literal string "null", not
                            // a JSON null.
                            DeviceParameterValueList[item.GetValueOrDefault()] = CurrentValueMonoValue != null ? CurrentValueMonoValue.Value : "null";
                            
                            //End Mongo Db Changes
                        }

                        // Custom parameter ids are collected the same way, with one MongoDB lookup
                        // per id in the loop below.
                        List<long?> DeviceCustomParameterList = context.ProcessDashboardDeviceCustomParameters.Where(x => x.ProcessDashboardId == ProcessDashboard.Id).Select(x => x.DeviceCustomParameterId).ToList();
                        Dictionary<long?, string?> DeviceCustomParameterValueList = new();
                        foreach (var item in DeviceCustomParameterList)
                        {
                                        //Start Mongo Db Changes
                            var CustomParameterCurrentMongoValue = await CustomParameterCurrentCollection.Find(x => x.DeviceCustomParameterId == item).FirstOrDefaultAsync();
                            // As with device parameters, a missing document gives the string
                            // "null", and a null id maps to key 0.
                            DeviceCustomParameterValueList[item.GetValueOrDefault()] = CustomParameterCurrentMongoValue != null ? CustomParameterCurrentMongoValue.Value : "null";
                            
                            //End Mongo Db Changes
                        }



                        // Newtonsoft writes each dictionary as a JSON object whose property names
                        // are the ids as text, for example {"12":"25.4"}.
                        var data = new
                        {
                            ResponseCode = "1",
                            Response = new
                            {
                                DeviceParameterValueList = DeviceParameterValueList,
                                DeviceCustomParameterValueList = DeviceCustomParameterValueList,
                            }
                        };
                        var response = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                        return Ok(response);
                    }
                    else
                    {
                        // The role is allowed but lacks action id 5, and it is not SuperAdmin.
                        var data2 = new { ResponseCode = "0", Message = "You Don't Have Permission" };
                        var response2 = Newtonsoft.Json.JsonConvert.SerializeObject(data2);
                        return BadRequest(response2);
                    }
                    }
                    else
                    {
                        // Any role other than the three allowed names ends here.
                        var data1 = new { ResponseCode = "0", Message = "You Don't Have The Right To Access" };
                        var response1 = Newtonsoft.Json.JsonConvert.SerializeObject(data1);
                        return BadRequest(response1);
                    }

            }
            catch (Exception ex)
            {
                // Any failure in this endpoint returns the same generic response as the first
                // endpoint.
                var data = new
                {
                    ResponseCode = "0",
                    Message = "Something Went Wrong",
                };
                var response = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                return BadRequest(response);
            }
        }
    }
}
