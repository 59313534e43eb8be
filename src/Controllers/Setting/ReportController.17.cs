using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PharmaCommon.Data;
using PharmaCommon.Services;
using MongoDB.Driver;

namespace PharmaApi.Controllers.Setting
{
    public partial class ReportController : ControllerBase
    {
    }
}
