using Newtonsoft.Json.Linq;

namespace PharmaApi.Tests;

[Collection("api")]
public class AnalyticalReportTests
{
    private readonly ApiFixture api;

    public AnalyticalReportTests(ApiFixture api) => this.api = api;

    private string AdminId => new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(api.AdminToken).Claims.First(c => c.Type == "sub").Value;

    private class Report
    {
        public string Name;
        public long Id, ReportDeviceId, ReportParameterId, ReportCustomParameterId, DeviceParameterId, DeviceCustomParameterId;
    }

    /// <summary>A report with one device carrying an analog parameter (shown in g) and a custom parameter (in kg).</summary>
    private async Task<Report> CreateReport(TestData data)
    {
        var r = new Report { Name = ApiFixture.Unique("Analytical"), DeviceParameterId = await data.AddDeviceParameter() };
        var custom = await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Double"), Expression = "{" + r.DeviceParameterId + "}*2", UomId = data.KgId });
        r.DeviceCustomParameterId = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { data.DeviceId, Name = ApiFixture.Unique("Twice"), CustomParameterId = (long)custom["CustomParameterId"] }))["Id"];
        r.Id = (long)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { ApplicationUserId = AdminId, r.Name, GraphType = "Line" }))["Id"];
        r.ReportDeviceId = (long)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCreateUpdate", new { AnalyticalReportId = r.Id, data.DeviceId }))["Id"];
        r.ReportParameterId = (long)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceParameterId, UomId = data.GramId }))["appId"];
        r.ReportCustomParameterId = (long)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCustomParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceCustomParameterId }))["appId"];
        return r;
    }

    [Fact]
    public async Task Definitions_CreateUpdateListViewAndDelete()
    {
        var data = await TestData.Create(api);
        var r = await CreateReport(data);
        var name = Uri.EscapeDataString(r.Name);

        r.Name += " Renamed";
        Assert.Equal("Analytical Report Updated", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { r.Id, ApplicationUserId = AdminId, r.Name, GraphType = "Bar" }))["message"]);
        Assert.Equal("Already Added", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCreateUpdate", new { AnalyticalReportId = r.Id, data.DeviceId }))["message"]);
        Assert.Equal("Already Added", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceParameterId, UomId = data.GramId }))["message"]);
        Assert.Equal("Already Added", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCustomParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceCustomParameterId }))["message"]);
        Assert.Equal("Analytical Report Device Parameter Updated", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { Id = r.ReportParameterId, AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceParameterId, UomId = data.GramId }))["message"]);

        Assert.Equal(data.DeviceId, (long)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceList?AnalyticalReportId={r.Id}"))["list"].Single()["deviceId"]);
        var parameter = (await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterList?AnalyticalReportDeviceId={r.ReportDeviceId}"))["list"].Single();
        Assert.Equal(r.DeviceParameterId, (long)parameter["deviceParameterId"]);
        Assert.StartsWith("Scale", (string)parameter["parameterName"]);
        Assert.StartsWith("Twice", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceCustomParameterList?AnalyticalReportDeviceId={r.ReportDeviceId}"))["list"].Single()["customParameterName"]);
        var own = (await api.Get($"AnalyticalReport/UserAnalyticalReportList/{AdminId}?graphType=Bar"))["list"].Single(x => (long)x["id"] == r.Id);
        Assert.Equal(new[] { r.DeviceParameterId }, own["deviceParameters"].Select(x => (long)x));
        var all = (await api.Get($"AnalyticalReport/AllAnalyticalReportList?name={r.Id}&applicationUserName=Super"))["list"].Single(x => (long)x["id"] == r.Id);
        Assert.Equal("SuperAdmin", (string)all["applicationUser"]["role"]);
        Assert.Equal(new[] { r.DeviceCustomParameterId }, all["deviceCustomParameters"].Select(x => (long)x));
        Assert.Equal("g", (string)(await api.Get($"AnalyticalReport/GetAnalyticalReportList?AnalyticalReportDeviceId={r.ReportDeviceId}"))["models"].Single()["DeviceParameterUomSymbol"]);
        Assert.Equal(r.Id, (long)(await api.Get($"AnalyticalReport/AnalyticalReportLiveData?name={name}"))["Data"].Single()["Id"]);
        Assert.Equal(r.Id, (long)(await api.Get($"AnalyticalReport/GetListData?ApplicationUserId={AdminId}&name={name}"))["analyticalReportList"].Single()["Id"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get("AnalyticalReport/GetListData"))["message"]);
        Assert.Equal(data.DeviceId, (long)(await api.Get($"AnalyticalReport/GetForOptions?AnalyticalReportId={r.Id}"))["Response"].Single()["DeviceId"]);
        Assert.Equal("kg", (string)(await api.Get($"AnalyticalReport/getallanalyticalreportdevicecustomparameterpagination?AnalyticalReportDeviceId={r.ReportDeviceId}"))["analyticalReportDeviceCustomParametersPagginated"].Single()["DeviceCustomParameterUomSymbol"]);

        var view = (await api.Get($"AnalyticalReport/AnalyticalReportView/{r.Id}"))["AnalyticalReport"];
        Assert.Equal(r.Name, (string)view["Name"]);
        Assert.Equal(data.GramId, (long)view["Devices"].Single()["DeviceParameters"].Single()["DeviceParamterUomId"]);
        Assert.Equal(1, (int)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceView/{r.ReportDeviceId}"))["data"].Single()["DeviceCustomParametersCount"]);

        Assert.Equal("Analytical Report Device Parameter Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterDelete/{r.ReportParameterId}"))["message"]);
        Assert.Equal("Analytical Report Device Custom Parameter Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceCustomParameterDelete/{r.ReportCustomParameterId}"))["message"]);
        Assert.Equal("Analytical Report Device Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceDelete/{r.ReportDeviceId}"))["data"]);
        Assert.Empty((await api.Get($"AnalyticalReport/AnalyticalReportDeviceList?AnalyticalReportId={r.Id}"))["list"]);
        // Deleting a report takes its devices and their parameter links with it.
        var other = await CreateReport(data);
        Assert.Equal("Analytical Report Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDelete/{other.Id}"))["data"]);
        Assert.Empty((await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterList?AnalyticalReportDeviceId={other.ReportDeviceId}"))["list"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"AnalyticalReport/AnalyticalReportView/{other.Id}"))["Message"]);
    }

    [Fact]
    public async Task Definitions_CheckInputRolesAndActionIds()
    {
        Assert.Equal("Report Name Is Required", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { ApplicationUserId = AdminId, GraphType = "Line" }))["message"]);
        Assert.Equal("Invalid Credential", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { Id = long.MaxValue, ApplicationUserId = AdminId, Name = "x", GraphType = "Line" }))["message"]);
        var data = await TestData.Create(api);
        // A digital parameter needs no unit; an analog one does.
        var digital = await data.AddDeviceParameter(digital: true);
        var r = await CreateReport(data);
        Assert.Equal("Uom Is Required", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, DeviceParameterId = await data.AddDeviceParameter() }))["message"]);
        Assert.Equal("Analytical Report Device Parameter Created", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, DeviceParameterId = digital }))["message"]);

        var body = new { ApplicationUserId = AdminId, Name = ApiFixture.Unique("Analytical"), GraphType = "Line" };
        var (_, monitoring) = await api.CreateUser("Monitoring System", 71);
        Assert.Equal("You Don't Have The Right To Access", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", body, monitoring))["message"]);
        var (_, viewer) = await api.CreateUser("Digital Monitoring And Analytics", 74);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", body, viewer))["message"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceView/{r.ReportDeviceId}", viewer))["error"]);
        Assert.Equal(r.Id, (long)(await api.Get($"AnalyticalReport/AnalyticalReportView/{r.Id}", viewer))["AnalyticalReport"]["Id"]);
        var (_, author) = await api.CreateUser("Digital Monitoring And Analytics", 71, 75);
        Assert.Equal("Analytical Report Created", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", body, author))["message"]);
        Assert.Equal("Analytical Report Device Created", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCreateUpdate", new { AnalyticalReportId = r.Id, DeviceId = (await TestData.Create(api)).DeviceId }, author))["message"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { r.Id, body.ApplicationUserId, body.Name, body.GraphType }, author))["message"]);
    }
}
