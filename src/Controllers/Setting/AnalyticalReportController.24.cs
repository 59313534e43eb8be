using Microsoft.AspNetCore.Mvc;

namespace PharmaApi.Controllers.Setting
{
    // API controller for Analytical Reports View 
    [Route("api/[controller]")]
    [ApiController]
    public partial class AnalyticalReportController : ControllerBase
    {
    }
}
