/*
 * Exposes HTTP GET endpoints that each run one data-generation routine on the injected service and
 * then return a fixed confirmation message. Each action awaits its service call before building
 * the response, so the 200 reply is sent only after that call finishes. If the call throws, the
 * response line is never reached and the exception goes to the ASP.NET Core pipeline. The service
 * instance held by the controller is the only state, and no endpoint needs to be called before
 * another.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PharmaCommon.DTO.Setting_DataLogger;
using PharmaCommon.Services;

namespace PharmaApi.Controllers.ManualDataMongoDb
{
    /// <summary>
    /// The [controller] token becomes the class name without its Controller suffix, so every action
    /// is reached at api/ManualDataMongoDb/ followed by its own HttpGet template, e.g.
    /// api/ManualDataMongoDb/AnalogParameterDaily.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ManualDataMongoDbController : ControllerBase
    {
        /// <summary>
        /// All endpoints delegate to this instance. The controller does no generation or
        /// persistence itself.
        /// </summary>
        private readonly ManualDataMongoDbService ManualDataMongoDbService;

        /// <summary>
        /// Resolved by dependency injection, so the concrete ManualDataMongoDbService type itself
        /// must be registered in the container, not just an interface.
        /// </summary>
        public ManualDataMongoDbController(ManualDataMongoDbService ManualDataMongoDbService)
        {
            this.ManualDataMongoDbService = ManualDataMongoDbService;
        }

        /// <summary>
        /// Under [ApiController] a simple long parameter on a GET action is bound from the query
        /// string, e.g. ?DeviceParameterId=42. A request that leaves it out binds the default 0 and
        /// still runs the service call.
        /// </summary>
        [HttpGet("DigitalMqttReceive")]
        public async Task<IActionResult> DigitalMqttReceive(long DeviceParameterId)
        {
            // The result of the service call is not inspected, so any outcome that does not throw
            // produces the same success reply.
            await ManualDataMongoDbService.DigitalMqttReceive(DeviceParameterId);
            // The message is a fixed literal shared by every action and carries no count or id, so
            // clients cannot tell from it how many entries were written.
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }



        /// <summary>
        /// Same shape as the digital receive endpoint but calls the analog routine, with the id
        /// again read from the DeviceParameterId query key.
        /// </summary>
        [HttpGet("AnalogMqttReceive")]
        public async Task<IActionResult> AnalogMqttReceive(long DeviceParameterId)
        {
            await ManualDataMongoDbService.AnalogMqttReceive(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        /// <summary>
        /// The route name and the service method name use different word orders
        /// (DigitalParameterCurrent versus DigitalCurrentParameter), which matters when tracing a
        /// route to its service code.
        /// </summary>
        [HttpGet("DigitalParameterCurrent")]
        public async Task<IActionResult> DigitalParameterCurrent(long DeviceParameterId)
        {
            await ManualDataMongoDbService.DigitalCurrentParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        /// <summary>
        /// The route is AnalogParameterCurrent, while the service method is AnalogCurrentParameter.
        /// </summary>
        [HttpGet("AnalogParameterCurrent")]
        public async Task<IActionResult> AnalogParameterCurrent(long DeviceParameterId)
        {
            await ManualDataMongoDbService.AnalogCurrentParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        /// <summary>
        /// The analog period endpoints (hourly, daily, monthly, yearly) differ only in which
        /// service method they call. The route puts the period last and the service method puts it
        /// first, e.g. AnalogParameterHourly calls HourlyAnalogParameter.
        /// </summary>
        [HttpGet("AnalogParameterHourly")]
        public async Task<IActionResult> AnalogParameterHourly(long DeviceParameterId)
        {
            await ManualDataMongoDbService.HourlyAnalogParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("AnalogParameterDaily")]
        public async Task<IActionResult> AnalogParameterDaily(long DeviceParameterId)
        {
            await ManualDataMongoDbService.DailyAnalogParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("AnalogParameterMonthly")]
        public async Task<IActionResult> AnalogParameterMonthly(long DeviceParameterId)
        {
            await ManualDataMongoDbService.MonthlyAnalogParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("AnalogParameterYearly")]
        public async Task<IActionResult> AnalogParameterYearly(long DeviceParameterId)
        {
            await ManualDataMongoDbService.YearlyAnalogParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }



        /// <summary>
        /// The digital period endpoints follow the same pattern as the analog ones, each mapping to
        /// the matching Hourly, Daily, Monthly or Yearly digital service method.
        /// </summary>
        [HttpGet("DigitalParameterHourly")]
        public async Task<IActionResult> DigitalParameterHourly(long DeviceParameterId)
        {
            await ManualDataMongoDbService.HourlyDigitalParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("DigitalParameterDaily")]
        public async Task<IActionResult> DigitalParameterDaily(long DeviceParameterId)
        {
            await ManualDataMongoDbService.DailyDigitalParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("DigitalParameterMonthly")]
        public async Task<IActionResult> DigitalParameterMonthly(long DeviceParameterId)
        {
            await ManualDataMongoDbService.MonthlyDigitalParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("DigitalParameterYearly")]
        public async Task<IActionResult> DigitalParameterYearly(long DeviceParameterId)
        {
            await ManualDataMongoDbService.YearlyDigitalParameter(DeviceParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }



        /// <summary>
        /// The custom-parameter endpoints bind a different query key, DeviceCustomParameterId, so a
        /// request must send ?DeviceCustomParameterId=7 rather than DeviceParameterId.
        /// </summary>
        [HttpGet("CustomParameterCurrentData")]
        public async Task<IActionResult> CustomParameterCurrentData(long DeviceCustomParameterId)
        {
            // The service method names here use an Add prefix plus a period, unlike the analog and
            // digital methods called above.
            await ManualDataMongoDbService.AddCurrentCustomParameterData(DeviceCustomParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("CustomParameterHourly")]
        public async Task<IActionResult> CustomParameterHourly(long DeviceCustomParameterId)
        {
            await ManualDataMongoDbService.AddHourlyCustomParameterData(DeviceCustomParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }


        [HttpGet("CustomParameterDaily")]
        public async Task<IActionResult> CustomParameterDaily(long DeviceCustomParameterId)
        {
            await ManualDataMongoDbService.AddDailyCustomParameterData(DeviceCustomParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("CustomParameterMonthly")]
        public async Task<IActionResult> CustomParameterMonthly(long DeviceCustomParameterId)
        {
            await ManualDataMongoDbService.AddMonthlyCustomParameterData(DeviceCustomParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }

        [HttpGet("CustomParameterYearly")]
        public async Task<IActionResult> CustomParameterYearly(long DeviceCustomParameterId)
        {
            await ManualDataMongoDbService.AddYearlyCustomParameterData(DeviceCustomParameterId);
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }


        /// <summary>
        /// The only endpoint that takes no parameter, so the request needs no query string at all.
        /// </summary>
        [HttpGet("PredictionParameterHourly")]
        public async Task<IActionResult> PredictionParameterHourly()
        {
            // Whatever scope the service applies is decided inside the service, since no id is
            // passed from the request.
            await ManualDataMongoDbService.AddPredictionHourlyParameterData();
            var response = new ResponseModel<string>("Entries successfully generated and saved to MongoDB.");
            return Ok(response);
        }
    }
}
