/*
 * Tests custom parameters and device custom parameters through the HTTP API of the shared "api"
 * fixture. A custom parameter combines device parameters through an expression with `{id}`
 * placeholders, and a device custom parameter attaches one to a device. Each test builds its own
 * device with TestData and fills readings through the ManualDataMongoDb generator routes. It then
 * reads values back through the real dashboard's card routes and straight from the MongoDB
 * statistics collections. The first test depends on its order: device parameter readings must
 * exist before the device custom parameter's samples are generated, and the update must follow
 * those samples so that recomputed and kept values can be told apart.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;

namespace PharmaApi.Tests;

[Collection("api")]
public class CustomParameterTests
{
    private readonly ApiFixture api;

    public CustomParameterTests(ApiFixture api) => this.api = api;

    /// <summary>
    /// Maps each device parameter id of the device to its name, taken from the list's "rows".
    /// ToDictionary throws if an id appears twice.
    /// </summary>
    private async Task<Dictionary<long, string>> DeviceParameterNames(long deviceId) =>
        (await api.Get($"Device/DeviceParameterList/{deviceId}"))["rows"].ToDictionary(x => (long)x["Id"], x => (string)x["Name"]);

    // A value as the real dashboard's card shows it: current, or the average of the given period.
    private async Task<double> Card(string query) =>
        double.Parse((string)(await api.Get("RealDashboard/" + query))["Data"], CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the first `parts` of year, month, day and hour. One part selects a year, and four
    /// parts select a single hour: with t at hour 14 and parts 4, the tail ends in "&amp;Hour=14".
    /// </summary>
    private static string Period(DateTime t, int parts) =>
        string.Concat(new[] { $"&Year={t.Year}", $"&Month={t.Month}", $"&Day={t.Day}", $"&Hour={t.Hour}" }.Take(parts));

    [Fact]
    public async Task CustomParameters_PickListsCreateListViewUpdateRecomputesValuesDelete()
    {
        var data = await TestData.Create(api);
        var a = await data.AddDeviceParameter();
        var b = await data.AddDeviceParameter();
        var digital = await data.AddDeviceParameter(digital: true);
        // Readings for a and b are generated at every level first, so that later averages and the
        // recomputation have data. The digital parameter gets none because it only serves the
        // pick-list check.
        foreach (var route in new[] { "Current", "Hourly", "Daily", "Monthly", "Yearly" })
        {
            foreach (var deviceParameter in new[] { a, b })
            {
                await api.Get($"ManualDataMongoDb/AnalogParameter{route}?DeviceParameterId={deviceParameter}");
            }
        }

        // The pick list of device parameters leaves out digital ones (parameter type 1).
        var names = await DeviceParameterNames(data.DeviceId);
        var aName = names[a];
        // Single fails unless the name search matches exactly one analog parameter, and that one
        // must be a.
        Assert.Equal(a, (long)(await api.Get($"CustomParameter/GetDeviceParameters?name={aName}"))["parameter"].Single()["Id"]);
        Assert.Equal("No Data Found", (string)(await api.Get($"CustomParameter/GetDeviceParameters?name={names[digital]}"))["message"]);

        Assert.Equal("Expression Is Required", (string)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = "x", Expression = "", UomId = data.KgId }))["message"]);
        var name = ApiFixture.Unique("Total");
        // The escaped braces in the interpolated string produce the placeholder form: with a = 7
        // and b = 8 the expression is "{7}+{8}".
        var id = (long)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = name, Expression = $"{{{a}}}+{{{b}}}", UomId = data.KgId }))["CustomParameterId"];
        var row = (await api.Get($"CustomParameter/CustomParameterList?globalSearch={name}"))["getdevicecustomparameters"].Single();
        // The list row names the device parameters of the expression in the order they occur in
        // it.
        Assert.Equal(new[] { aName, names[b] }, row["customparameter"].Select(x => (string)x["Name"]));

        var deviceCustomParameterName = ApiFixture.Unique("Line total");
        var dcp = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { DeviceId = data.DeviceId, Name = deviceCustomParameterName, CustomParameterId = id }))["Id"];
        // The request carries no unit for the device custom parameter, yet the unit read back is
        // the custom parameter's kilogram.
        Assert.Equal(data.KgId, (long)(await api.Get($"CustomParameter/GetDeviceCustomParameters?name={deviceCustomParameterName}"))["DeviceParameter"].Single()["UomId"]);

        // Sample values of the device custom parameter, then the update recomputes them from the
        // device parameters' readings: from the hour, day, month and year of its creation on.
        var now = DateTime.UtcNow;
        foreach (var route in new[] { "CurrentData", "Hourly", "Daily", "Monthly", "Yearly" })
        {
            await api.Get($"ManualDataMongoDb/CustomParameter{route}?DeviceCustomParameterId={dcp}");
        }
        // Four parts of now minus one hour select the previous whole hour. Its sample is read here
        // and compared again after the update, which must leave it as it was.
        var earlier = $"GetRealDashboardCardDataForDeviceCustomParameter/{dcp}?IsCurrent=false{Period(now.AddHours(-1), 4)}";
        var sampleEarlier = await Card(earlier);
        // The sample values follow the expression over the device parameters' sample values.
        Assert.Equal(await Card($"GetRealDashboardCardDataForDeviceParameter/{a}?IsCurrent=false{Period(now.AddHours(-1), 4)}&DeviceParameterUomId={data.KgId}")
            + await Card($"GetRealDashboardCardDataForDeviceParameter/{b}?IsCurrent=false{Period(now.AddHours(-1), 4)}&DeviceParameterUomId={data.KgId}"), sampleEarlier, 1e-6);
        // Kept to show that the update changed the current value. a+b and a−b give the same result
        // only when b's current value is zero.
        var sampleCurrent = await Card($"GetRealDashboardCardDataForDeviceCustomParameter/{dcp}?IsCurrent=true");

        Assert.Equal("Custom Parameter Updated", (string)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Id = id, Name = name, Expression = $"{{{a}}}-{{{b}}}", UomId = data.KgId }))["message"]);
        var current = await Card($"GetRealDashboardCardDataForDeviceCustomParameter/{dcp}?IsCurrent=true");
        Assert.NotEqual(sampleCurrent, current);
        Assert.Equal(await Card($"GetRealDashboardCardDataForDeviceParameter/{a}?DeviceParameterUomId={data.KgId}&IsCurrent=true") - await Card($"GetRealDashboardCardDataForDeviceParameter/{b}?DeviceParameterUomId={data.KgId}&IsCurrent=true"), current, 1e-6);
        // Runs from year (one part) to hour (four parts) of now. Each period's custom average must
        // equal avgA − avgB, because the mean of a−b over the same readings is the mean of a minus
        // the mean of b.
        for (var parts = 1; parts <= 4; parts++)
        {
            var period = "?IsCurrent=false" + Period(now, parts);
            var avgA = await Card($"GetRealDashboardCardDataForDeviceParameter/{a}{period}&DeviceParameterUomId={data.KgId}");
            var avgB = await Card($"GetRealDashboardCardDataForDeviceParameter/{b}{period}&DeviceParameterUomId={data.KgId}");
            Assert.Equal(avgA - avgB, await Card($"GetRealDashboardCardDataForDeviceCustomParameter/{dcp}{period}"), 1e-6);
        }
        Assert.Equal(sampleEarlier, await Card(earlier));
        // Minimum and maximum bound the average, though a device parameter is subtracted.
        var recomputed = api.Read<CustomParameterHourly>("CustomParameterHourly", x => x.DeviceCustomParameterId == dcp).Select(x => (x.Min, x.Avg, x.Max))
            .Concat(api.Read<CustomParameterDaily>("CustomParameterDaily", x => x.DeviceCustomParameterId == dcp).Select(x => (x.Min, x.Avg, x.Max)))
            .Concat(api.Read<CustomParameterMonthly>("CustomParameterMonthly", x => x.DeviceCustomParameterId == dcp).Select(x => (x.Min, x.Avg, x.Max)))
            .Concat(api.Read<CustomParameterYearly>("CustomParameterYearly", x => x.DeviceCustomParameterId == dcp).Select(x => (x.Min, x.Avg, x.Max)));
        Assert.All(recomputed, x => Assert.True(x.Min <= x.Avg && x.Avg <= x.Max, x.ToString()));

        var view = (await api.Get($"CustomParameter/CustomParameterView/{id}"))["customparameterlist"];
        Assert.Equal($"{{{a}}}-{{{b}}}", (string)view["Expression"]);
        // The expression names two device parameters, a and b, so two associated parameters are
        // listed.
        Assert.Equal(2, view["AssociateParameters"].Count());

        // A custom parameter still used by a device cannot go; once the device's is deleted it can.
        Assert.Equal("Something Went Wrong", (string)(await api.Get($"CustomParameter/CustomParameterDelete/{id}"))["message"]);
        // A status of "1" marks a successful delete of the device custom parameter, which frees
        // the custom parameter.
        Assert.Equal("1", (string)(await api.Get($"Device/DeviceCustomParameterDelete/{dcp}"))["status"]);
        Assert.Equal("Custom Parameter Deleted", (string)(await api.Get($"CustomParameter/CustomParameterDelete/{id}"))["message"]);
        // A view of a deleted id answers "Invalid Credential", as it does for an unknown id.
        Assert.Equal("Invalid Credential", (string)(await api.Get($"CustomParameter/CustomParameterView/{id}"))["message"]);
    }

    [Fact]
    public async Task DeviceCustomParameters_CreateListViewDelete()
    {
        var data = await TestData.Create(api);
        var a = await data.AddDeviceParameter();
        var customParameter = (long)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Double"), Expression = $"{{{a}}}*2", UomId = data.GramId }))["CustomParameterId"];
        // Without CustomParameterId the create is refused before any row is stored.
        Assert.Equal("Custom Parameter Is Required", (string)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { DeviceId = data.DeviceId, Name = "x" }))["message"]);
        var id = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { DeviceId = data.DeviceId, Name = ApiFixture.Unique("Doubled"), CustomParameterId = customParameter }))["Id"];

        var rows = (await api.Get($"Device/DeviceCustomParameterList/{data.DeviceId}"))["rows"];
        // The new device has only this one device custom parameter, so Single must find it.
        Assert.Equal(id, (long)rows.Single()["Id"]);
        // The unit comes from the custom parameter.
        var view = (await api.Get($"Device/DeviceCustomParameterView/{id}"))["data"];
        Assert.Equal(data.GramId, (long)view["UomId"]);
        Assert.Equal($"{{{a}}}*2", (string)view["Expression"]);

        Assert.Equal("Device Custom Parameter Deleted", (string)(await api.Get($"Device/DeviceCustomParameterDelete/{id}"))["message"]);
        // Once the only device custom parameter is gone, the list answers "No Data Found" instead
        // of an empty "rows".
        Assert.Equal("No Data Found", (string)(await api.Get($"Device/DeviceCustomParameterList/{data.DeviceId}"))["message"]);
    }
}
