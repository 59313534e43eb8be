using System.Net;

namespace PharmaApi.Tests;

[Collection("api")]
public class AlertTests
{
    private readonly ApiFixture api;

    public AlertTests(ApiFixture api) => this.api = api;

    [Fact]
    public async Task Alerts_CreateListViewUpdateDelete()
    {
        Assert.Equal("Color Is Required", (string)(await api.Post("Alert/AlertCreateUpdate", new { Name = "High" }))["Message"]);
        var name = ApiFixture.Unique("High");
        var id = (long)(await api.Post("Alert/AlertCreateUpdate", new { Name = name, Color = "#ff0000" }))["Id"];
        Assert.Equal(id, (long)(await api.Get($"Alert/AlertList?globalSearch={name}"))["AlertList"].Single()["Id"]);
        Assert.Equal("Alert Updated", (string)(await api.Post("Alert/AlertCreateUpdate", new { Id = id, Name = name, Color = "#ffa500" }))["Message"]);
        Assert.Equal("#ffa500", (string)(await api.Get($"Alert/AlertView/{id}"))["Data"]["Color"]);
        Assert.Equal("Alert Deleted", (string)(await api.Get($"Alert/AlertDelete/{id}"))["Message"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"Alert/AlertView/{id}"))["Message"]);
    }

    [Fact]
    public async Task AlertActions_OnDeviceParameterAndDeviceCustomParameter_ListViewUpdateDelete()
    {
        var data = await TestData.Create(api);
        var deviceParameter = await data.AddDeviceParameter();
        var customParameter = (long)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Net"), Expression = $"{{{deviceParameter}}}-1", UomId = data.KgId }))["CustomParameterId"];
        var deviceCustomParameter = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { DeviceId = data.DeviceId, Name = ApiFixture.Unique("Net weight"), CustomParameterId = customParameter }))["Id"];
        var alert = (long)(await api.Post("Alert/AlertCreateUpdate", new { Name = ApiFixture.Unique("Alarm"), Color = "red" }))["Id"];

        Assert.Equal("Device Parameter Or Device Custom Parameter Is Required", (string)(await api.Post("AlertAction/AlertActionCreateUpdate", new { AlertId = alert, ComparisonSymbol = ">", Value = "75" }))["Message"]);
        var message = ApiFixture.Unique("Too heavy");
        var onParameter = (long)(await api.Post("AlertAction/AlertActionCreateUpdate", new { AlertId = alert, DeviceParameterId = deviceParameter, ComparisonSymbol = ">", Value = "75", Action = "Notify", Message = message }))["Id"];
        var onCustom = (long)(await api.Post("AlertAction/AlertActionCreateUpdate", new { AlertId = alert, DeviceCustomParameterId = deviceCustomParameter, ComparisonSymbol = "<", Value = "5", Action = "Notify", Message = message }))["Id"];

        var list = (await api.Get($"AlertAction/AlertActionList?message={message}&sortBy=value"))["Data"];
        Assert.Equal(new[] { onCustom, onParameter }, list.Select(x => (long)x["Id"]));
        Assert.Equal(deviceCustomParameter, (long)list[0]["DeviceCustomParameterId"]);
        Assert.Null((long?)list[0]["DeviceParameterId"]);

        // An update rewrites every field, so the rule can move from the parameter to the custom one.
        Assert.Equal("Alert Action Updated", (string)(await api.Post("AlertAction/AlertActionCreateUpdate", new { Id = onParameter, AlertId = alert, DeviceCustomParameterId = deviceCustomParameter, ComparisonSymbol = ">=", Value = "80", Action = "Notify", Message = message }))["Message"]);
        var view = (await api.Get($"AlertAction/AlertActionView/{onParameter}"))["Data"];
        Assert.Null((long?)view["DeviceParameterId"]);
        Assert.Equal(">=", (string)view["ComparisonSymbol"]);

        Assert.Equal("Alert Action Deleted", (string)(await api.Get($"AlertAction/AlertActionDelete/{onParameter}"))["Message"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"AlertAction/AlertActionView/{onParameter}"))["Message"]);
    }

    [Fact]
    public async Task Permissions_AlertsNeedTheirActionIdsAndRole()
    {
        // Alerts are for "Digital Monitoring And Analytics" with action 49 to list and 50 to create;
        // "Monitoring System" may not use them at all, but may list custom parameters (action 28).
        var (_, analyst) = await api.CreateUser("Digital Monitoring And Analytics", 49);
        Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Get, "Alert/AlertList", null, analyst)).Status);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("Alert/AlertCreateUpdate", new { Name = "x", Color = "y" }, analyst))["Message"]);
        var (_, monitor) = await api.CreateUser("Monitoring System", 28, 49);
        Assert.Equal("You Don't Have The Right To Access", (string)(await api.Get("Alert/AlertList", monitor))["Message"]);
        Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Get, "CustomParameter/CustomParameterList", null, monitor)).Status);
    }
}
