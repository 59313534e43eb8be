/*
 * Integration tests for the analytical report endpoints, run through the shared ApiFixture. Each
 * test builds its own TestData and a report with CreateReport, so tests don't depend on each
 * other's rows. Tests that read values first call Generate to fill the statistics stores, then ask
 * for the same periods through Window. The checks mostly compare one endpoint's numbers against
 * another's (graph against table, grams against kilograms, device statistics against custom
 * parameter statistics) using the Close tolerance.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using Newtonsoft.Json.Linq;

namespace PharmaApi.Tests;

/// <summary>
/// Every class in the "api" collection shares one ApiFixture instance, and xUnit does not run them
/// in parallel with each other.
/// </summary>
[Collection("api")]
public class AnalyticalReportTests
{
    private readonly ApiFixture api;

    public AnalyticalReportTests(ApiFixture api) => this.api = api;


    /// <summary>
    /// Ids gathered while CreateReport builds a report, so each test can address the report, its
    /// device link and its two parameter links.
    /// </summary>
    private class Report
    {
        public string Name;
        /// <summary>
        /// ReportParameterId and ReportCustomParameterId are the link rows' ids. DeviceParameterId
        /// and DeviceCustomParameterId are the ids those links point to.
        /// </summary>
        public long Id, ReportDeviceId, ReportParameterId, ReportCustomParameterId, DeviceParameterId, DeviceCustomParameterId;
    }

    /// <summary>A report with one device carrying an analog parameter (shown in g) and a custom parameter (in kg).</summary>
    private async Task<Report> CreateReport(TestData data)
    {
        // A spare parameter and custom parameter first, so that link ids and the ids they link differ.
        await data.AddDeviceParameter();
        // The report's name is made unique with ApiFixture.Unique, so name searches in a test
        // match only its own report.
        var r = new Report { Name = ApiFixture.Unique("Analytical"), DeviceParameterId = await data.AddDeviceParameter() };
        // The custom parameter is twice the device parameter, with its unit set to kilograms.
        var custom = await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Double"), Expression = "{" + r.DeviceParameterId + "}*2", UomId = data.KgId });
        // Two device custom parameters are made on the same device from the same custom parameter.
        // Only the second one's id is kept and linked to the report, so the first is an unlinked
        // extra.
        foreach (var i in new[] { 1, 2 })
            r.DeviceCustomParameterId = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { data.DeviceId, Name = ApiFixture.Unique("Twice"), CustomParameterId = (long)custom["CustomParameterId"] }))["Id"];
        // The endpoints return the new row's id under different keys: "Id" for the report and
        // device link, "appId" for the parameter links.
        r.Id = (long)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { ApplicationUserId = api.AdminId, r.Name, GraphType = "Line" }))["Id"];
        r.ReportDeviceId = (long)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCreateUpdate", new { AnalyticalReportId = r.Id, data.DeviceId }))["Id"];
        // The analog parameter is linked with grams as its display unit. The custom parameter link
        // below takes no unit.
        r.ReportParameterId = (long)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceParameterId, UomId = data.GramId }))["appId"];
        r.ReportCustomParameterId = (long)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCustomParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceCustomParameterId }))["appId"];
        return r;
    }

    [Fact]
    public async Task Definitions_CreateUpdateListViewAndDelete()
    {
        var data = await TestData.Create(api);
        var r = await CreateReport(data);
        // Escaped before the rename, so the searches by this name below use the original name.
        // They expect the renamed report to still match, because the original name is a prefix of
        // the new one.
        var name = Uri.EscapeDataString(r.Name);

        r.Name += " Renamed";
        // Sending the report's Id updates it, and switches its graph type to Bar for the filter
        // below.
        Assert.Equal("Analytical Report Updated", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { r.Id, ApplicationUserId = api.AdminId, r.Name, GraphType = "Bar" }))["message"]);
        // Posting a link that already exists, without an Id, is answered with "Already Added"
        // rather than a second row.
        Assert.Equal("Already Added", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCreateUpdate", new { AnalyticalReportId = r.Id, data.DeviceId }))["message"]);
        Assert.Equal("Already Added", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceParameterId, UomId = data.GramId }))["message"]);
        Assert.Equal("Already Added", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCustomParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceCustomParameterId }))["message"]);
        // The same link posted with its own Id counts as an update, not a duplicate.
        Assert.Equal("Analytical Report Device Parameter Updated", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { Id = r.ReportParameterId, AnalyticalReportDeviceId = r.ReportDeviceId, r.DeviceParameterId, UomId = data.GramId }))["message"]);

        Assert.Equal(data.DeviceId, (long)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceList?AnalyticalReportId={r.Id}"))["list"].Single()["deviceId"]);
        var parameter = (await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterList?AnalyticalReportDeviceId={r.ReportDeviceId}"))["list"].Single();
        Assert.Equal(r.DeviceParameterId, (long)parameter["deviceParameterId"]);
        Assert.StartsWith("Scale", (string)parameter["parameterName"]);
        // Single proves that only the linked second "Twice" device custom parameter is listed, not
        // the extra one.
        Assert.StartsWith("Twice", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceCustomParameterList?AnalyticalReportDeviceId={r.ReportDeviceId}"))["list"].Single()["customParameterName"]);
        // The graphType=Bar filter finds the report only because of the update above.
        var own = (await api.Get($"AnalyticalReport/UserAnalyticalReportList/{api.AdminId}?graphType=Bar"))["list"].Single(x => (long)x["id"] == r.Id);
        Assert.Equal(new[] { r.DeviceParameterId }, own["deviceParameters"].Select(x => (long)x));
        var all = (await api.Get($"AnalyticalReport/AllAnalyticalReportList?name={r.Id}&applicationUserName=Super"))["list"].Single(x => (long)x["id"] == r.Id);
        // The report's owner, the fixture's admin, is expected to carry the SuperAdmin role, which
        // the partial user name "Super" matches.
        Assert.Equal("SuperAdmin", (string)all["applicationUser"]["role"]);
        Assert.Equal(new[] { r.DeviceCustomParameterId }, all["deviceCustomParameters"].Select(x => (long)x));
        // The parameter link was made in grams, so its symbol is g.
        Assert.Equal("g", (string)(await api.Get($"AnalyticalReport/GetAnalyticalReportList?AnalyticalReportDeviceId={r.ReportDeviceId}"))["models"].Single()["DeviceParameterUomSymbol"]);
        Assert.Equal(r.Id, (long)(await api.Get($"AnalyticalReport/AnalyticalReportLiveData?name={name}"))["Data"].Single()["Id"]);
        Assert.Equal(r.Id, (long)(await api.Get($"AnalyticalReport/GetListData?ApplicationUserId={api.AdminId}&name={name}"))["analyticalReportList"].Single()["Id"]);
        // Without an ApplicationUserId the list is refused with "Invalid Credential" rather than
        // returning everything.
        Assert.Equal("Invalid Credential", (string)(await api.Get("AnalyticalReport/GetListData"))["message"]);
        Assert.Equal(data.DeviceId, (long)(await api.Get($"AnalyticalReport/GetForOptions?AnalyticalReportId={r.Id}"))["Response"].Single()["DeviceId"]);
        // A self-made, unsigned token naming the SuperAdmin is refused.
        var forged = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("sub", api.AdminId) }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Get, $"AnalyticalReport/GetForOptions?AnalyticalReportId={r.Id}", null, forged)).Status);
        // The custom parameter link was made without a unit, so it is shown in the custom
        // parameter's own unit, kg.
        Assert.Equal("kg", (string)(await api.Get($"AnalyticalReport/getallanalyticalreportdevicecustomparameterpagination?AnalyticalReportDeviceId={r.ReportDeviceId}"))["analyticalReportDeviceCustomParametersPagginated"].Single()["DeviceCustomParameterUomSymbol"]);

        var view = (await api.Get($"AnalyticalReport/AnalyticalReportView/{r.Id}"))["AnalyticalReport"];
        Assert.Equal(r.Name, (string)view["Name"]);
        // "DeviceParamterUomId" is the key the response uses, spelled as it is.
        Assert.Equal(data.GramId, (long)view["Devices"].Single()["DeviceParameters"].Single()["DeviceParamterUomId"]);
        // The count is 1 because only one of the two device custom parameters is linked.
        Assert.Equal(1, (int)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceView/{r.ReportDeviceId}"))["data"].Single()["DeviceCustomParametersCount"]);

        Assert.Equal("Analytical Report Device Parameter Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterDelete/{r.ReportParameterId}"))["message"]);
        Assert.Equal("Analytical Report Device Custom Parameter Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceCustomParameterDelete/{r.ReportCustomParameterId}"))["message"]);
        // The device delete reports its message under "data", while the link deletes use
        // "message".
        Assert.Equal("Analytical Report Device Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceDelete/{r.ReportDeviceId}"))["data"]);
        Assert.Empty((await api.Get($"AnalyticalReport/AnalyticalReportDeviceList?AnalyticalReportId={r.Id}"))["list"]);
        // Deleting a report takes its devices and their parameter links with it.
        var other = await CreateReport(data);
        // The report is deleted while its device and parameter links still exist.
        Assert.Equal("Analytical Report Deleted", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDelete/{other.Id}"))["data"]);
        // The parameter links of the deleted report's device are gone too.
        Assert.Empty((await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterList?AnalyticalReportDeviceId={other.ReportDeviceId}"))["list"]);
        // A deleted report reads as unknown, with "Invalid Credential" under "Message".
        Assert.Equal("Invalid Credential", (string)(await api.Get($"AnalyticalReport/AnalyticalReportView/{other.Id}"))["Message"]);
    }

    [Fact]
    public async Task Definitions_CheckInputRolesAndActionIds()
    {
        // The name is checked before anything else is stored.
        Assert.Equal("Report Name Is Required", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { ApplicationUserId = api.AdminId, GraphType = "Line" }))["message"]);
        // An Id with no row behind it is refused rather than treated as a create.
        Assert.Equal("Invalid Credential", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { Id = long.MaxValue, ApplicationUserId = api.AdminId, Name = "x", GraphType = "Line" }))["message"]);
        var data = await TestData.Create(api);
        // A digital parameter needs no unit; an analog one does.
        var digital = await data.AddDeviceParameter(digital: true);
        var r = await CreateReport(data);
        // A fresh analog parameter linked without UomId is refused with "Uom Is Required".
        Assert.Equal("Uom Is Required", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, DeviceParameterId = await data.AddDeviceParameter() }))["message"]);
        Assert.Equal("Analytical Report Device Parameter Created", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceParameterCreateUpdate", new { AnalyticalReportDeviceId = r.ReportDeviceId, DeviceParameterId = digital }))["message"]);
        // Lists page and sort: newest link first, so the second page of one holds the report's own.
        Assert.Equal(r.ReportParameterId, (long)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceParameterList?AnalyticalReportDeviceId={r.ReportDeviceId}&skip=1&take=1"))["list"].Single()["id"]);

        // The same create body is sent by each user below, so only their role and action ids
        // differ.
        var body = new { ApplicationUserId = api.AdminId, Name = ApiFixture.Unique("Analytical"), GraphType = "Line" };
        var (_, monitoring) = await api.CreateUser("Monitoring System", 71);
        // A Monitoring System user is refused with the access message. The Digital Monitoring And
        // Analytics users below get a different refusal, "You Don't Have Permission", when their
        // action ids fall short.
        Assert.Equal("You Don't Have The Right To Access", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", body, monitoring))["message"]);
        var (_, viewer) = await api.CreateUser("Digital Monitoring And Analytics", 74);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", body, viewer))["message"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"AnalyticalReport/AnalyticalReportDeviceView/{r.ReportDeviceId}", viewer))["error"]);
        // The same user who may not view the report device may still read the report view itself.
        Assert.Equal(r.Id, (long)(await api.Get($"AnalyticalReport/AnalyticalReportView/{r.Id}", viewer))["AnalyticalReport"]["Id"]);
        var (_, author) = await api.CreateUser("Digital Monitoring And Analytics", 71, 75);
        // This user is given 71 and 75 and may create a report.
        Assert.Equal("Analytical Report Created", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", body, author))["message"]);
        // take=1 limits the owner's list to a single report.
        Assert.Single((await api.Get($"AnalyticalReport/UserAnalyticalReportList/{api.AdminId}?take=1"))["list"]);
        // The author may add a device, from a fresh TestData, to the admin's report.
        Assert.Equal("Analytical Report Device Created", (string)(await api.Post("AnalyticalReport/AnalyticalReportDeviceCreateUpdate", new { AnalyticalReportId = r.Id, DeviceId = (await TestData.Create(api)).DeviceId }, author))["message"]);
        // The author may still not update an existing report, even though creating one was
        // allowed.
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("AnalyticalReport/AnalyticalReportCreateUpdate", new { r.Id, body.ApplicationUserId, body.Name, body.GraphType }, author))["message"]);
    }

    /// <summary>
    /// Runs the manual MongoDB generators in this order: the device parameter's raw readings, then
    /// its hourly, daily, monthly and yearly statistics, then the custom parameter's statistics,
    /// then the hourly predictions. Tests below expect raw readings one minute apart.
    /// </summary>
    private async Task Generate(Report r)
    {
        foreach (var route in new[] { "AnalogMqttReceive", "AnalogParameterHourly", "AnalogParameterDaily", "AnalogParameterMonthly", "AnalogParameterYearly" })
            await api.Get($"ManualDataMongoDb/{route}?DeviceParameterId={r.DeviceParameterId}");
        foreach (var route in new[] { "CustomParameterHourly", "CustomParameterDaily", "CustomParameterMonthly", "CustomParameterYearly" })
            await api.Get($"ManualDataMongoDb/{route}?DeviceCustomParameterId={r.DeviceCustomParameterId}");
        await api.Get("ManualDataMongoDb/PredictionParameterHourly");
    }

    /// <summary>
    /// The start of the current UTC hour, computed once when the class is first used, so every
    /// window in a test shares the same end.
    /// </summary>
    private static readonly DateTimeOffset Hour = new(DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour), TimeSpan.Zero);

    private static long Ms(DateTimeOffset t) => t.ToUnixTimeMilliseconds();

    /// <summary>The last three periods up to the current hour.</summary>
    private static string Window(string groupBy, int take = 10)
    {
        // A month or year counts whole, though the window ends earlier in it than it starts in the first.
        var start = groupBy switch { "Hourly" => Hour.AddHours(-2), "Daily" => Hour.AddDays(-2), "Monthly" => Hour.AddMonths(-2).AddMinutes(30), _ => Hour.AddYears(-2).AddMinutes(30) };
        // Example: with Hour at 14:00, Hourly gives 12:00 to 14:00, covering hours 12, 13 and 14.
        // Monthly starts at 14:30 on the same day two months earlier, so that month is counted
        // whole.
        return $"StartDateTime={Ms(start)}&EndDateTime={Ms(Hour)}&GroupBy={groupBy}&take={take}";
    }

    /// <summary>
    /// The body of a live request for the report's device parameter shown in uomId. A null uomId
    /// leaves the unit unchosen.
    /// </summary>
    private static object Live(TestData data, Report r, long? uomId) => new { AnalyticalReportLiveDevicesForParameter = new[] { new { data.DeviceId, AnalyticalReportLiveDeviceParameters = new[] { new { r.DeviceParameterId, DeviceParameterUomId = uomId } } } } };

    /// <summary>
    /// The body of a live request for the report's device custom parameter. It has no unit field.
    /// </summary>
    private static object LiveCustom(TestData data, Report r) => new { AnalyticalReportLiveDevicesForCustomParameter = new[] { new { data.DeviceId, AnalyticalReportLiveDeviceCustomParameters = new[] { new { r.DeviceCustomParameterId } } } } };

    /// <summary>
    /// Selects the device parameter alone, without its device, in the unit given.
    /// </summary>
    private static object Selected(Report r, long? uomId) => new { AnalyticalReportLiveDeviceParameters = new[] { new { r.DeviceParameterId, DeviceParameterUomId = uomId } } };

    /// <summary>
    /// Reads the y value of every point of a graph series, in order.
    /// </summary>
    private static double[] Ys(JToken series) => series.Select(p => (double)p["y"]).ToArray();

    [Fact]
    public async Task HistoricalGraphsAndData_InTheReportUnits()
    {
        var data = await TestData.Create(api);
        var r = await CreateReport(data);
        await Generate(r);
        foreach (var groupBy in new[] { "Hourly", "Daily", "Monthly", "Yearly" })
        {
            // The graph for each grouping must have exactly three points, one per period of the
            // window.
            var graph = (await api.Get($"AnalyticalReport/GetAnalyticalReportParameterGraph/{r.Id}?{Window(groupBy)}"))["AnalyticalReportGraphForDeviceParameters"].Single()["AnalyticalReportGraphDataForDeviceParameters"].Single();
            Assert.Equal("g", (string)graph["DeviceParameterUomSymbol"]);
            var points = graph["AnalyticalReportGraphDataValueForDeviceParameters"];
            Assert.Equal(3, points.Count());
            // For months and years, the expected last point is the window end plus the 30 minutes
            // added to the window start.
            Assert.Equal(Ms(groupBy is "Monthly" or "Yearly" ? Hour.AddMinutes(30) : Hour), (long)points.Last()["x"]);
            // Stored averages are in kg; the report shows grams.
            var kg = (await api.Get($"AnalyticalReport/ReadStatistics?AnalyticalReportId={r.Id}&{Window(groupBy)}"))["StatisticsForParameters"].Select(x => (double)x["Average"] * 1000);
            Assert.Equal(kg, Ys(points), new Close());
            var table = (await api.Get($"AnalyticalReport/GetAnalyticalReportParameterData/{r.Id}?{Window(groupBy)}"))["Data"];
            // The table's values for each period must equal the graph's, in the same unit and
            // order.
            Assert.Equal(Ys(points), table.Select(x => (double)x.SelectToken("AnalyticalReportDevicesForParameter[0].AnalyticalReportDeviceParameters[0].AnalyticalReportDeviceParameterUom.Value")), new Close());

            var custom = (await api.Get($"AnalyticalReport/GetAnalyticalReportCustomParameterGraph/{r.Id}?{Window(groupBy)}"))["message"].Single()["AnalyticalReportGraphDataForDeviceCustomParameters"].Single();
            Assert.Equal("kg", (string)custom["DeviceCustomParameterUomSymbol"]);
            // The custom parameter's graph and table are checked against the averages that
            // StatisticsForDevice gives for the same window.
            var averages = (await api.Post($"AnalyticalReport/StatisticsForDevice?{Window(groupBy)}", new { AnalyticalReportLiveDeviceCustomParameters = new[] { new { r.DeviceCustomParameterId } } }))["Results"].Select(x => (double)x["Average"]);
            Assert.Equal(averages, Ys(custom["AnalyticalReportGraphDataValueForDeviceCustomParameters"]), new Close());
            var customTable = (await api.Get($"AnalyticalReport/GetAnalyticalReportCustomParameterData/{r.Id}?{Window(groupBy)}"))["Data"];
            Assert.Equal(averages, customTable.Select(x => (double)x.SelectToken("AnalyticalReportDevicesForCustomParameter[0].AnalyticalReportDeviceCustomParameters[0].AnalyticalReportDeviceCustomParameterUom.Value")), new Close());
        }

        // The report's raw readings come in grams, paged, against the same readings unconverted.
        var window = $"StartDateTime={Ms(DateTimeOffset.UtcNow.AddMinutes(-30))}&EndDateTime={Ms(DateTimeOffset.UtcNow)}&skip=5&take=4";
        var raw = await api.Get($"AnalyticalReport/GetAnalyticalReportData?AnalyticalReportId={r.Id}&{window}");
        var plain = await api.Post($"AnalyticalReport/GetRawData?{window}", Selected(r, null));
        // 29 or 30 readings, depending on where the current minute falls.
        Assert.InRange((int)raw["count"], 29, 30);
        Assert.Equal(4, raw["data"].Count());
        // GetRawData with no unit returns the stored kilograms. Multiplied by 1000, they must
        // match the report's gram values on the same page.
        Assert.Equal(plain["records"].Select(x => double.Parse((string)x["Value"]) * 1000), raw["data"].Select(x => double.Parse((string)x["Value"])), new Close());
        // The raw report is refused without a start time.
        Assert.Equal("Start Date Time Is Required", (string)(await api.Get($"AnalyticalReport/GetAnalyticalReportData?AnalyticalReportId={r.Id}"))["message"]);
        // Asking for the graph of a report that does not exist is refused with "Invalid
        // Credential".
        Assert.Equal("Invalid Credential", (string)(await api.Get($"AnalyticalReport/GetAnalyticalReportParameterGraph/{long.MaxValue}?{Window("Daily")}"))["Message"]);
    }

    [Fact]
    public async Task LiveGraphsAndData_WithHourlyPredictions()
    {
        var data = await TestData.Create(api);
        var r = await CreateReport(data);
        await Generate(r);
        // The live graph for the same parameter and unit must match the historical report graph.
        var live = await api.Post($"AnalyticalReport/GetLiveAnalyticalReportParameterGraph?{Window("Hourly")}", Live(data, r, data.GramId));
        var series = live.SelectToken("AnalyticalReportGraphForDeviceParameters[0].AnalyticalReportGraphDataForDeviceParameters[0]");
        var historical = await api.Get($"AnalyticalReport/GetAnalyticalReportParameterGraph/{r.Id}?{Window("Hourly")}");
        Assert.Equal(Ys(historical.SelectToken("AnalyticalReportGraphForDeviceParameters[0].AnalyticalReportGraphDataForDeviceParameters[0].AnalyticalReportGraphDataValueForDeviceParameters")), Ys(series["AnalyticalReportGraphDataValueForDeviceParameters"]), new Close());
        // Today's and tomorrow's predicted hours, in the chosen unit.
        var predicted = live.SelectToken("PredictionAnalyticalReportGraphForDeviceParameter[0].PredictionAnalyticalReportGraphDataForDeviceParameters[0]");
        Assert.Equal("g", (string)predicted["DeviceParameterUomSymbol"]);
        var hours = predicted["PredictionAnalyticalReportGraphDataValueForDeviceParameters"];
        // 48 predicted hours, starting at UTC midnight of today.
        Assert.Equal(48, hours.Count());
        Assert.Equal(Ms(new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero)), (long)hours.First()["x"]);
        // The predicted values are in grams and are expected between 10000 and 100000.
        Assert.All(Ys(hours), y => Assert.InRange(y, 10000, 100000));
        // With daily grouping the live graph carries no prediction.
        Assert.Null((await api.Post($"AnalyticalReport/GetLiveAnalyticalReportParameterGraph?{Window("Daily")}", Live(data, r, data.GramId)))["PredictionAnalyticalReportGraphForDeviceParameter"]);

        // The table is asked for in kg and the graph in g, so the table's values are scaled by
        // 1000 to compare.
        var table = (await api.Post($"AnalyticalReport/GetLiveAnalyticalReportParameterData?{Window("Monthly")}", Live(data, r, data.KgId)))["Data"];
        var graph = await api.Post($"AnalyticalReport/GetLiveAnalyticalReportParameterGraph?{Window("Monthly")}", Live(data, r, data.GramId));
        Assert.Equal(table.Select(x => (double)x.SelectToken("AnalyticalReportDevicesForParameter[0].AnalyticalReportDeviceParameters[0].AnalyticalReportDeviceParameterUom.Value") * 1000),
            Ys(graph.SelectToken("AnalyticalReportGraphForDeviceParameters[0].AnalyticalReportGraphDataForDeviceParameters[0].AnalyticalReportGraphDataValueForDeviceParameters")), new Close());
        var customGraph = await api.Post($"AnalyticalReport/GetLiveAnalyticalReportCustomParameterGraph?{Window("Yearly")}", LiveCustom(data, r));
        var customTable = await api.Post($"AnalyticalReport/GetLiveAnalyticalReportCustomParameterData?{Window("Yearly")}", LiveCustom(data, r));
        // Three yearly periods in the window.
        Assert.Equal(3, (int)customGraph["Count"]);
        Assert.Equal(Ys(customGraph.SelectToken("Data[0].AnalyticalReportGraphDataForDeviceCustomParameters[0].AnalyticalReportGraphDataValueForDeviceCustomParameters")),
            customTable["ReportData"].Select(x => (double)x.SelectToken("AnalyticalReportDevicesForCustomParameter[0].AnalyticalReportDeviceCustomParameters[0].AnalyticalReportDeviceCustomParameterUom.Value")), new Close());

        // The parameter graph puts its error under "Message" and the custom parameter graph under
        // "Description".
        Assert.Equal("Group By Is Required", (string)(await api.Post($"AnalyticalReport/GetLiveAnalyticalReportParameterGraph?StartDateTime=1&EndDateTime=2", Live(data, r, null)))["Message"]);
        Assert.Equal("Group By Is Required", (string)(await api.Post($"AnalyticalReport/GetLiveAnalyticalReportCustomParameterGraph?StartDateTime=1&EndDateTime=2", LiveCustom(data, r)))["Description"]);
        // Live data (action 11) is open to the Monitoring System role; the historical report (12) is not.
        var (_, monitoring) = await api.CreateUser("Monitoring System", 11, 12);
        // A resultCode of "1" means the live custom data was returned to this user.
        Assert.Equal("1", (string)(await api.Post($"AnalyticalReport/GetLiveAnalyticalReportCustomParameterData?{Window("Daily")}", LiveCustom(data, r), monitoring))["resultCode"]);
        // Action 12 alone does not let the Monitoring System role read the historical graph.
        Assert.Equal("You Don't Have The Right To Access", (string)(await api.Get($"AnalyticalReport/GetAnalyticalReportParameterGraph/{r.Id}?{Window("Daily")}", monitoring))["Message"]);
        var (_, historian) = await api.CreateUser("Digital Monitoring And Analytics", 12);
        // With only action 12, the live graph is refused.
        Assert.Equal("You Don't Have Permission", (string)(await api.Post($"AnalyticalReport/GetLiveAnalyticalReportCustomParameterGraph?{Window("Daily")}", LiveCustom(data, r), historian))["Description"]);
    }

    [Fact]
    public async Task Statistics_ForEachPeriod()
    {
        var data = await TestData.Create(api);
        var r = await CreateReport(data);
        await Generate(r);
        foreach (var groupBy in new[] { "Hourly", "Daily", "Monthly", "Yearly" })
        {
            // One row per period: the yearly rows come from the yearly statistics, not from months.
            var report = (await api.Get($"AnalyticalReport/ReadStatistics?AnalyticalReportId={r.Id}&{Window(groupBy)}"))["StatisticsForParameters"];
            // Three distinct times and three rows in all, so no period is repeated.
            Assert.Equal(3, report.Select(x => (long)x["DateTime"]).Distinct().Count());
            Assert.Equal(3, report.Count());
            var selected = await api.Post($"AnalyticalReport/GetStatisticsForParameters?{Window(groupBy)}", Selected(r, data.GramId));
            Assert.Equal(3, (int)selected["Count"]);
            // The same statistics asked for in grams: the maxima scale by 1000 while the counts
            // stay as they are.
            Assert.Equal(report.Select(x => (double)x["Max"] * 1000), selected["Records"].Select(x => (double)x["Max"]), new Close());
            Assert.Equal(report.Select(x => (long)x["Count"]), selected["Records"].Select(x => (long)x["Count"]));

            // The report's device statistics must average the same as the custom parameter's
            // statistics for each period.
            var devices = (await api.Post($"AnalyticalReport/GetAnalyticalReportDevicesStatistics?AnalyticalReportId={r.Id}&{Window(groupBy)}", new { }))["ResultList"];
            var custom = (await api.Post($"AnalyticalReport/StatisticsForDevice?{Window(groupBy)}", new { AnalyticalReportLiveDeviceCustomParameters = new[] { new { r.DeviceCustomParameterId } } }))["Results"];
            Assert.Equal(3, custom.Count());
            Assert.Equal(devices.Select(x => (double)x["Average"]), custom.Select(x => (double)x["Average"]), new Close());
            // Each custom average lies between that period's minimum and maximum.
            Assert.All(custom, x => Assert.InRange((double)x["Average"], (double)x["Min"], (double)x["Max"]));
        }
        // A later page holds the later periods' rows.
        var page = $"{Window("Daily", 2)}&skip=1";
        Assert.Equal(2, (await api.Post($"AnalyticalReport/GetStatisticsForParameters?{page}", Selected(r, data.GramId)))["Records"].Count());
        Assert.Equal(2, (await api.Post($"AnalyticalReport/GetAnalyticalReportDevicesStatistics?AnalyticalReportId={r.Id}&{page}", new { }))["ResultList"].Count());
        Assert.Equal(2, (await api.Post($"AnalyticalReport/StatisticsForDevice?{page}", new { AnalyticalReportLiveDeviceCustomParameters = new[] { new { r.DeviceCustomParameterId } } }))["Results"].Count());
        var full = (await api.Get($"AnalyticalReport/ReadStatistics?AnalyticalReportId={r.Id}&{Window("Yearly")}"))["StatisticsForParameters"].Last();
        // Example: a 31-day month holds 31 × 1440 = 44640 one-minute readings. A larger count
        // shows the yearly row covers more than a single month.
        Assert.True((long)full["Count"] > 31 * 1440);

        // The statistics endpoint reports a missing GroupBy as "Duration Parameter Is Required",
        // under "ResponseMSG".
        Assert.Equal("Duration Parameter Is Required", (string)(await api.Post("AnalyticalReport/GetStatisticsForParameters?StartDateTime=1&EndDateTime=2", Selected(r, null)))["ResponseMSG"]);
        Assert.Equal("Invalid Credential", (string)(await api.Post($"AnalyticalReport/GetAnalyticalReportDevicesStatistics?AnalyticalReportId={long.MaxValue}&{Window("Daily")}", new { }))["Message"]);
        var (_, viewer) = await api.CreateUser("Digital Monitoring And Analytics", 11);
        // Action 11 alone does not allow reading a report's statistics.
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"AnalyticalReport/ReadStatistics?AnalyticalReportId={r.Id}&{Window("Daily")}", viewer))["Message"]);
    }

    [Fact]
    public async Task RawData_ConvertedAndPaged()
    {
        var data = await TestData.Create(api);
        var r = await CreateReport(data);
        await Generate(r);
        // A 20-minute window of one-minute readings.
        var window = $"StartDateTime={Ms(DateTimeOffset.UtcNow.AddMinutes(-20))}&EndDateTime={Ms(DateTimeOffset.UtcNow)}";
        var grams = await api.Post($"AnalyticalReport/GetRawData?{window}&take=5", Selected(r, data.GramId));
        // 19 or 20 readings, depending on where the current minute falls.
        Assert.InRange((int)grams["TotalCount"], 19, 20);
        var records = grams["records"];
        Assert.Equal(5, records.Count());
        Assert.All(records, x => Assert.Equal("g", (string)x["DeviceParameterUomSymbol"]));
        var kg = await api.Post($"AnalyticalReport/GetRawData?{window}&take=5", Selected(r, data.KgId));
        // The same page in kilograms, multiplied by 1000, must match the gram values.
        Assert.Equal(kg["records"].Select(x => double.Parse((string)x["Value"]) * 1000), records.Select(x => double.Parse((string)x["Value"])), new Close());
        var next = await api.Post($"AnalyticalReport/GetRawData?{window}&skip=5&take=5", Selected(r, data.GramId));
        // Readings come oldest first, one minute apart, so the next page starts 60000 ms after
        // this page ends.
        Assert.Equal((long)records.Last()["DateTime"] + 60000, (long)next["records"].First()["DateTime"]);
        // A fresh parameter that Generate never ran for has no readings.
        Assert.Empty((await api.Post($"AnalyticalReport/GetRawData?{window}", Selected(new Report { DeviceParameterId = await data.AddDeviceParameter() }, null)))["records"]);
        // The raw data request is refused without an end time.
        Assert.Equal("End Date Time Is Required", (string)(await api.Post("AnalyticalReport/GetRawData?StartDateTime=1", Selected(r, null)))["message"]);
    }

    /// <summary>
    /// Compares doubles within a tolerance relative to a. Below an absolute value of 1, the
    /// tolerance is a fixed 1e-6.
    /// </summary>
    private class Close : IEqualityComparer<double>
    {
        /// <summary>
        /// Example: for a = 1000 the tolerance is 0.001, so 1000.0005 counts as equal and 1000.002
        /// does not.
        /// </summary>
        public bool Equals(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Abs(a));
        /// <summary>
        /// Every value hashes alike, so Equals alone decides whether two numbers match. A hash
        /// could not agree with a tolerance anyway.
        /// </summary>
        public int GetHashCode(double x) => 0;
    }
}
