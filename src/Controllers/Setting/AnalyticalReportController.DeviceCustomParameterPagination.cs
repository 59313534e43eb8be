/*
 * Serves a paged, filtered and sorted list of device custom parameters for an analytical report,
 * returned as a JSON string. The caller's user id is read from the bearer token's "sub" claim and
 * passed to UserCustomRoleIdsGetService to get a role and a set of action ids. Only two roles
 * pass, and the non-SuperAdmin one also needs action id 75. Without AnalyticalReportDeviceId the
 * rows come from ReportDeviceCustomParameters; with it, they come from
 * AnalyticalReportDeviceCustomParameters for that id. Both branches then run the same filter,
 * sort, count, page and projection steps, and any exception becomes a generic BadRequest.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;

namespace PharmaApi.Controllers.Setting
{
    public partial class AnalyticalReportController : ControllerBase
    {


        /// <summary>
        /// Every query value is optional: skip defaults to 0, take to 10 and sortDesc to false.
        /// sortBy recognises only "name", in any letter case; any other value, or none, sorts by
        /// Id. For example, skip=20&amp;take=10 over 23 matching rows returns rows 21 to 23 with
        /// count 23.
        /// </summary>
        [Authorize(Policy = "ApiUser")]
        [HttpGet("getallanalyticalreportdevicecustomparameterpagination")]
        public async Task<IActionResult> getallanalyticalreportdevicecustomparameterpagination(
           string? globalSearch, string? name, long? AnalyticalReportDeviceId,
        bool? sortDesc, string? sortBy, int? skip, int? take)
        {
            try
            {
                //Get User ID From Token //
                string token = string.Empty;
                // The user id comes from the raw Authorization header. If the header is missing or
                // lacks the exact "Bearer " prefix, the token stays empty.
                string authHeader = Request.Headers["Authorization"].ToString();
                if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
                {
                    token = authHeader.Substring("Bearer ".Length).Trim();
                }

                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                // ReadJwtToken parses the token text. An empty or malformed token makes it throw,
                // which ends in the catch block's "Something Went Wrong" reply with a 400.
                var jsonToken = handler.ReadJwtToken(token);
                // If the token has no "sub" claim, userid is null and is passed on to the role
                // lookups as is.
                string userid = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                // The role and the action ids are both fetched before the role is checked. The
                // action ids are consulted only when the role is not SuperAdmin.
                var checkRole = UserCustomRoleIdsGetService.GetRole(userid);
                var actionsCustom = UserCustomRoleIdsGetService.GetActionIds(userid);
                // A null role is refused with response "0" and a 400, before any data is queried.
                if (checkRole is null)
                {
                    var errormessagereturn = new
                    {
                        response = "0",
                        message = "Not Authorized"
                    };
                    string errormessage = JsonConvert.SerializeObject(errormessagereturn);
                    return BadRequest(errormessage);
                }
                else if (checkRole == "SuperAdmin" || checkRole == "Digital Monitoring And Analytics")
                {
                    //check permision
                    if (checkRole == "SuperAdmin" || actionsCustom.Contains(75))
                    {

                        // Whether AnalyticalReportDeviceId is present selects the source table. In
                        // this branch, the AnalyticalReportDeviceId copied into each projected row
                        // is null.
                        if (AnalyticalReportDeviceId is null)
                        {
                            // Include loads the linked DeviceCustomParameters so its Name can be
                            // filtered and sorted on. The query runs against the database only at
                            // Count and ToList.
                            var reportDeviceCustomParameters = context.ReportDeviceCustomParameters.Include(x => x.DeviceCustomParameters).AsQueryable();
                            // globalSearch and name both match against the same parameter name and
                            // are combined with AND, so a row must contain both substrings.
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                reportDeviceCustomParameters = reportDeviceCustomParameters.Where(p => (p.DeviceCustomParameters.Name.Contains(globalSearch)));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                reportDeviceCustomParameters = reportDeviceCustomParameters.Where(p => (p.DeviceCustomParameters.Name.Contains(name)));
                            }
                            bool sortDescValue = sortDesc ?? false;
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    reportDeviceCustomParameters = sortDescValue ? reportDeviceCustomParameters.OrderByDescending(p => p.DeviceCustomParameters.Name)
                                        : reportDeviceCustomParameters.OrderBy(p => p.DeviceCustomParameters.Name);
                                    break;

                                default:
                                    reportDeviceCustomParameters = sortDescValue ? reportDeviceCustomParameters.OrderByDescending(p => p.Id)
                                        : reportDeviceCustomParameters.OrderBy(p => p.Id);
                                    break;
                            }

                            // The total is counted after filtering but before Skip and Take. It
                            // therefore reports all matches, not the page size, which lets the
                            // client work out how many pages exist.
                            int totalRecords = reportDeviceCustomParameters.Count();
                            // Paging is applied after ordering, so each page follows the chosen
                            // order. A skip past the end yields an empty page and the "No Data
                            // Found" reply below, even though totalRecords is nonzero.
                            reportDeviceCustomParameters = reportDeviceCustomParameters.Skip(skip ?? 0).Take(take ?? 10);

                            // The projection reaches through DeviceCustomParameters to Uoms, so
                            // the query joins those tables here. ToList runs the paged query.
                            var reportDeviceCustomParameterPagginated = reportDeviceCustomParameters.Select(x => new
                            {
                                x.Id,
                                AnalyticalReportDeviceId,
                                DeviceCustomParameterId = x.DeviceCustomParameters.Id,
                                DeviceCustomParameterName = x.DeviceCustomParameters.Name,
                                DeviceCustomParameterUomId = x.DeviceCustomParameters.Uoms.Id,
                                DeviceCustomParameterUomName = x.DeviceCustomParameters.Uoms.Name,
                                DeviceCustomParameterUomSymbol = x.DeviceCustomParameters.Uoms.Symbol,
                            }).ToList();
                            // The list's JSON key is taken from this local variable's name, so
                            // renaming it changes the response shape. The other branch uses a
                            // different key.
                            if (reportDeviceCustomParameterPagginated.Any())
                            {
                                var thereturn = new
                                {
                                    response = "1",
                                    count = totalRecords,
                                    reportDeviceCustomParameterPagginated
                                };
                                string jsonstring = JsonConvert.SerializeObject(thereturn);
                                return Ok(jsonstring);
                            }
                            else
                            {
                                // An empty page still returns 200 with response "0", while the
                                // authorization failures return 400.
                                var erorr = new
                                {
                                    response = "0",
                                    message = "No Data Found",
                                };
                                string erorrreturn = JsonConvert.SerializeObject(erorr);
                                return Ok(erorrreturn);
                            }

                        }
                        else
                        {


                            // The Where clause limits rows to the requested device before the
                            // search filters are added. The steps after it mirror the first branch
                            // one for one, so a change to filtering, sorting or the projection
                            // usually belongs in both.
                            var analyticalReportDeviceCustomParameters = context.AnalyticalReportDeviceCustomParameters.Include(x => x.DeviceCustomParameters).Where(x => x.AnalyticalReportDeviceId == AnalyticalReportDeviceId).AsQueryable();
                            if (!string.IsNullOrEmpty(globalSearch))
                            {
                                analyticalReportDeviceCustomParameters = analyticalReportDeviceCustomParameters.Where(p => (p.DeviceCustomParameters.Name.Contains(globalSearch)));
                            }
                            if (!string.IsNullOrEmpty(name))
                            {
                                analyticalReportDeviceCustomParameters = analyticalReportDeviceCustomParameters.Where(p => (p.DeviceCustomParameters.Name.Contains(name)));
                            }
                            bool sortDescValue = sortDesc ?? false;
                            switch (sortBy?.ToLower())
                            {
                                case "name":
                                    analyticalReportDeviceCustomParameters = sortDescValue ? analyticalReportDeviceCustomParameters.OrderByDescending(p => p.DeviceCustomParameters.Name)
                                        : analyticalReportDeviceCustomParameters.OrderBy(p => p.DeviceCustomParameters.Name);
                                    break;

                                default:
                                    analyticalReportDeviceCustomParameters = sortDescValue ? analyticalReportDeviceCustomParameters.OrderByDescending(p => p.Id)
                                        : analyticalReportDeviceCustomParameters.OrderBy(p => p.Id);
                                    break;
                            }

                            // As in the first branch, the count covers every filtered row for this
                            // device and ignores skip and take.
                            int totalRecords = analyticalReportDeviceCustomParameters.Count();
                            analyticalReportDeviceCustomParameters = analyticalReportDeviceCustomParameters.Skip(skip ?? 0).Take(take ?? 10);

                            var analyticalReportDeviceCustomParametersPagginated = analyticalReportDeviceCustomParameters.Select(x => new
                            {
                                x.Id,
                                AnalyticalReportDeviceId,
                                DeviceCustomParameterId = x.DeviceCustomParameters.Id,
                                DeviceCustomParameterName = x.DeviceCustomParameters.Name,
                                DeviceCustomParameterUomId = x.DeviceCustomParameters.Uoms.Id,
                                DeviceCustomParameterUomName = x.DeviceCustomParameters.Uoms.Name,
                                DeviceCustomParameterUomSymbol = x.DeviceCustomParameters.Uoms.Symbol,
                            }).ToList();
                            if (analyticalReportDeviceCustomParametersPagginated.Any())
                            {
                                // Here the list is serialised under the key
                                // analyticalReportDeviceCustomParametersPagginated, which differs
                                // from the first branch's key.
                                var thereturn = new
                                {
                                    response = "1",
                                    count = totalRecords,
                                    analyticalReportDeviceCustomParametersPagginated
                                };
                                string jsonstring = JsonConvert.SerializeObject(thereturn);
                                return Ok(jsonstring);
                            }
                            else
                            {
                                var erorr = new
                                {
                                    response = "0",
                                    message = "No Data Found",
                                };
                                string erorrreturn = JsonConvert.SerializeObject(erorr);
                                return Ok(erorrreturn);
                            }

                        }
                    }
                    else
                    {
                        // This branch is reached by the "Digital Monitoring And Analytics" role
                        // when action id 75 is not among the user's action ids.
                        var errormessagereturn = new
                        {
                            response = "0",
                            message = "You Don't Have Permission"
                        };
                        string errormessage = JsonConvert.SerializeObject(errormessagereturn);
                        return BadRequest(errormessage);
                    }

                }
                else
                {
                    // Any role other than the two accepted ones is refused here with response "0"
                    // and a 400.
                    var errormessagereturn = new
                    {
                        response = "0",
                        message = "You Don't Have The Right To Access"
                    };
                    string errormessage = JsonConvert.SerializeObject(errormessagereturn);
                    return BadRequest(errormessage);
                }
            }
            catch (Exception)
            {
                // Every exception, whether from the token parse, the role lookups or the database
                // query, ends here. Only this fixed message is returned, with no detail about the
                // cause.
                var erorr = new
                {
                    response = "0",
                    message = "Something Went Wrong",
                };
                string erorrreturn = JsonConvert.SerializeObject(erorr);
                return BadRequest(erorrreturn);
            }

        }

    }
}
