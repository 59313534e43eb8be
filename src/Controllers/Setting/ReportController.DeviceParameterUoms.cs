/*
 * Returns one page of the units of measure linked to a device parameter, as a JSON string. The
 * linked units are filtered by name, counted, then paged. The device parameter's own unit is
 * placed ahead of the page. A "1" message marks success, and any exception gives a "0" message
 * with BadRequest.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;
using System.Data;
using PharmaCommon.Models.Setting;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Linq;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
       
        // GET: api/<ReportController>/uoms/5
        [HttpGet("uoms/{DeviceParamterId}")]
        public async Task<IActionResult> GetDeviceParameterUoms(long DeviceParamterId, string? name, int? skip, int? take)
        {
            try
            {
                // The units come from the parameter behind the device parameter; an unknown id
                // gives an empty query, not an error.
                var qry = context.DeviceParameters.Where(x => x.Id == DeviceParamterId).SelectMany(x => x.Parameters.ParameterUoms);
                if (!String.IsNullOrEmpty(name))
                {
                    qry = qry.Where(p => p.Uoms.Name.Contains(name));
                }

                // Counted before paging, so the count covers every match and not just the page.
                int totalcount = qry.Count();

                // Skip defaults to 0 and take to 10; skip 10 with take 10 returns matches 11 to
                // 20.
                qry = qry.Skip(skip ?? 0).Take(take ?? 10);

                var res = qry.Select(x => new
                {
                    Id = x.Id,
                    UomId = x.Uoms.Id,
                    UomName = x.Uoms.Name,
                    UomSymbol = x.Uoms.Symbol
                }).ToList();

                // The name filter and paging do not apply here, so this unit leads every page. Its
                // Id is the device parameter id, not a link row id.
                var res2 = context.DeviceParameters.Where(x => x.Id == DeviceParamterId).Select(x => new
                {
                    Id = x.Id,
                    UomId = x.Uoms.Id,
                    UomName = x.Uoms.Name,
                    UomSymbol = x.Uoms.Symbol
                }).FirstOrDefault();

                List<DeviceParameterUomsDto> Dput = new List<DeviceParameterUomsDto>();

                if (res2 != null)
                {
                    Dput.Add(new DeviceParameterUomsDto
                    {
                        Id = res2.Id,
                        UomId = res2.UomId,
                        UomName = res2.UomName,
                        UomSymbol = res2.UomSymbol,
                    });
                }

                if (res.Any())
                {
                    foreach (var value in res)
                    {
                        Dput.Add(new DeviceParameterUomsDto
                        {
                            Id = value.Id,
                            UomId = value.UomId,
                            UomName = value.UomName,
                            UomSymbol = value.UomSymbol,
                        });
                    }
                }

                // The count adds one for the leading unit, so 7 matches give 8.
                var OT = new { message = "1", count = totalcount + 1, qry = Dput };
                var res3 = JsonConvert.SerializeObject(OT);
                return Ok(res3);
            }
            catch (Exception)
            {
                // The exception details are not returned to the caller.
                var output = new { message = "0", details = "Something Went Wrong" };
                var serializedResult = JsonConvert.SerializeObject(output);
                return BadRequest(serializedResult);
            }
        }
 
    }
}
