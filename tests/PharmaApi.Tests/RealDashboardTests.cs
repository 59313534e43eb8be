/*
 * Tests the RealDashboard API: dashboard CRUD, assignment to users, permission gates per action
 * id, value cards, graph series and alert-notification lists. The card, graph and alert tests
 * share one set of generated readings, built once through Readings. They compute their expected
 * values by reading the MongoDB collections directly with api.Read and comparing them with what
 * the endpoints return. Unit handling is checked through a device parameter stored in kg and asked
 * for in g, so expected numbers are raw averages times 1000. The alert test also writes
 * AlertNotification documents straight into the application's MongoDB database, to check paging
 * and field mapping against known rows.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.MongoDb.DeviceParamter;

namespace PharmaApi.Tests;

[Collection("api")]
public class RealDashboardTests
{
    private readonly ApiFixture api;

    public RealDashboardTests(ApiFixture api) => this.api = api;

    // One analog device parameter (in kg, with kg -> g = x1000) and one custom parameter (in kg)
    // with generated readings, shared by the card and graph tests.
    private static Task<(TestData Data, long Parameter, long Custom)>? readings;

    /// <summary>
    /// Most RealDashboard endpoints put their text under "Message"; the few that use "Msg",
    /// "Result" or "Info" are read directly instead.
    /// </summary>
    private static string Message(JObject body) => (string)body["Message"];


    /// <summary>
    /// The field is static because xUnit builds a new class instance for each test, so ??= lets
    /// every test await the same generation task. A failure in Generate is cached too, so every
    /// later test awaiting Readings sees the same exception.
    /// </summary>
    private Task<(TestData Data, long Parameter, long Custom)> Readings() => readings ??= Generate();

    private async Task<(TestData Data, long Parameter, long Custom)> Generate()
    {
        // A fresh TestData set, so the readings belong only to this class's parameters.
        var data = await TestData.Create(api);
        var parameter = await data.AddDeviceParameter();
        // The expression refers to the device parameter by its id in braces, e.g. id 42 gives
        // "{42}*2", and the result is in kg.
        var customParameter = (long)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Double"), Expression = "{" + parameter + "}*2", UomId = data.KgId }))["CustomParameterId"];
        var custom = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { data.DeviceId, Name = ApiFixture.Unique("Doubled"), CustomParameterId = customParameter }))["Id"];
        // Period readings are produced for both parameters so the Hourly, Daily, Monthly and
        // Yearly collections each hold documents for the card and graph tests to read.
        foreach (var period in new[] { "Hourly", "Daily", "Monthly", "Yearly" })
        {
            await api.Get($"ManualDataMongoDb/AnalogParameter{period}?DeviceParameterId={parameter}");
            await api.Get($"ManualDataMongoDb/CustomParameter{period}?DeviceCustomParameterId={custom}");
        }
        // The current values are produced last; the card tests expect exactly one current document
        // per parameter.
        await api.Get($"ManualDataMongoDb/AnalogParameterCurrent?DeviceParameterId={parameter}");
        await api.Get($"ManualDataMongoDb/CustomParameterCurrentData?DeviceCustomParameterId={custom}");
        return (data, parameter, custom);
    }

    /// <summary>
    /// A null token leaves the request on the fixture's default credentials; a user token runs the
    /// create as that user.
    /// </summary>
    private async Task<long> CreateDashboard(string name, string? token = null) =>
        (long)(await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Name = name, Layout = "[{\"i\":\"card-1\"}]" }, token))["RealDashboardId"];

    [Fact]
    public async Task Dashboards_CreateListViewLayoutUpdateAndDelete()
    {
        var name = ApiFixture.Unique("Line");
        var created = await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Name = name, Layout = "[{\"i\":\"card-1\"}]" });
        Assert.Equal("Dashboard Created", Message(created));
        var id = (long)created["RealDashboardId"];

        var list = await api.Get($"RealDashboard/RealDashboardList?name={Uri.EscapeDataString(name)}");
        // A unique name means the search matches exactly one row, under "Requesteds".
        Assert.Equal(1, (int)list["Count"]);
        Assert.Equal(id, (long)list["Requesteds"][0]["Id"]);
        // The sign-up page lists dashboards without a token.
        var signup = await api.Get($"RealDashboard/SignupRealDashboardList?globalSearch={Uri.EscapeDataString(name)}", "");
        Assert.Equal(name, (string)signup["Requesteds"].Single()["Name"]);

        // An Id in the body turns the call into an update of that dashboard.
        var updated = await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Id = id, Name = name + "2", Layout = "[]" });
        Assert.Equal("Dashboard Updated", Message(updated));
        var layout = await api.Get($"RealDashboard/GetRealDashboardLayout/{id}");
        Assert.Equal(name + "2", (string)layout["RealDashboard"]["Name"]);
        Assert.Equal("[]", (string)layout["RealDashboard"]["Layout"]);
        Assert.Equal(name + "2", (string)(await api.Get($"RealDashboard/RealDashboardView/{id}"))["RealDashboard"]["Name"]);

        // A name of only whitespace is rejected like an empty one.
        Assert.Equal("Name Is Required", Message(await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Name = " ", Layout = "[]" })));
        // Real dashboards report their deletion with the "Process Dashboard Deleted" text.
        Assert.Equal("Process Dashboard Deleted", Message(await api.Get($"RealDashboard/RealDashboardDelete/{id}")));
        // After deletion, view and layout both answer as for an unknown id.
        Assert.Equal("Invalid Credential", Message(await api.Get($"RealDashboard/RealDashboardView/{id}")));
        Assert.Equal("Invalid Credential", Message(await api.Get($"RealDashboard/GetRealDashboardLayout/{id}")));
        // The list reports "No Data Found" instead of an empty "Requesteds" when nothing matches.
        Assert.Equal("No Data Found", Message(await api.Get($"RealDashboard/RealDashboardList?name={Uri.EscapeDataString(name)}")));
    }

    [Fact]
    public async Task Dashboards_AssignToUser()
    {
        var name = ApiFixture.Unique("Assigned");
        var id = await CreateDashboard(name);
        // The assigned user's token is kept to show that being assigned a dashboard grants no
        // right to edit assignments.
        var (userId, token) = await api.CreateUser("Digital Monitoring And Analytics");

        var assigned = await api.Post("ApplicationUser/ApplicationUserRealDahboardCreateUpdate", new { ApplicationUserId = userId, ApplicationUserTab3RealDashboardDtos = new[] { new { RealDashboardId = id } } });
        // Success is the string "1" under "value".
        Assert.Equal("1", (string)assigned["value"]);
        var tab3 = await api.Get($"ApplicationUser/Tab3View/{userId}");
        Assert.Equal(new[] { id }, tab3["data"].Select(x => (long)x["Id"]));
        // The dashboard view lists its allotted users by user id.
        var users = (await api.Get($"RealDashboard/RealDashboardView/{id}"))["RealDashboard"]["RealDashboardAllotedUsers"];
        Assert.Equal(userId, (string)users.Single()["UserId"]);

        // Action 96 gates both; the user's role grants no action ids.
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"ApplicationUser/Tab3View/{userId}", token))["Msg"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("ApplicationUser/ApplicationUserRealDahboardCreateUpdate", new { ApplicationUserId = userId, ApplicationUserTab3RealDashboardDtos = new object[0] }, token))["Msg"]);
        // A row with a null dashboard id is rejected; this endpoint reports under "Msg".
        Assert.Equal("Dashboard Is Required", (string)(await api.Post("ApplicationUser/ApplicationUserRealDahboardCreateUpdate", new { ApplicationUserId = userId, ApplicationUserTab3RealDashboardDtos = new[] { new { RealDashboardId = (long?)null } } }))["Msg"]);
        // Saving again replaces the user's dashboards.
        await api.Post("ApplicationUser/ApplicationUserRealDahboardCreateUpdate", new { ApplicationUserId = userId, ApplicationUserTab3RealDashboardDtos = new object[0] });
        Assert.Empty((await api.Get($"ApplicationUser/Tab3View/{userId}"))["data"]);
        Assert.Empty((await api.Get($"RealDashboard/RealDashboardView/{id}"))["RealDashboard"]["RealDashboardAllotedUsers"]);

        // A dashboard still assigned to a user can be deleted; the assignment goes with it.
        await api.Post("ApplicationUser/ApplicationUserRealDahboardCreateUpdate", new { ApplicationUserId = userId, ApplicationUserTab3RealDashboardDtos = new[] { new { RealDashboardId = id } } });
        Assert.Equal("Process Dashboard Deleted", Message(await api.Get($"RealDashboard/RealDashboardDelete/{id}")));
        Assert.Empty((await api.Get($"ApplicationUser/Tab3View/{userId}"))["data"]);
    }

    [Fact]
    public async Task Dashboards_PermissionGates()
    {
        // Action 82 lets this user create and nothing else.
        var (_, creator) = await api.CreateUser("Digital Monitoring And Analytics", 82);
        Assert.Equal("You Have Permission", Message(await api.Get("RealDashboard/RealDashboardCreatePermissionCheck", creator)));
        // The update check denies the creator, and so does the actual update below.
        Assert.Equal("You Don't Have Permission", Message(await api.Get("RealDashboard/RealDashboardUpdatePermissionCheck", creator)));
        // The create succeeds with the creator's own token, giving a dashboard for the denial
        // checks that follow.
        var id = await CreateDashboard(ApiFixture.Unique("Own"), creator);
        Assert.Equal("You Don't Have Permission", Message(await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Id = id, Name = "x", Layout = "[]" }, creator)));
        Assert.Equal("You Don't Have Permission", Message(await api.Get("RealDashboard/RealDashboardList", creator)));
        Assert.Equal("You Don't Have Permission", Message(await api.Get($"RealDashboard/RealDashboardView/{id}", creator)));
        Assert.Equal("You Don't Have Permission", Message(await api.Get($"RealDashboard/RealDashboardDelete/{id}", creator)));

        // 81 also opens the list; 83 updates, 3 reads the layout, 84 deletes.
        var (_, editor) = await api.CreateUser("Digital Monitoring And Analytics", 81, 83, 3, 84);
        // This list reports success as "1" under "Result".
        Assert.Equal("1", (string)(await api.Get("RealDashboard/RealDashboardList", editor))["Result"]);
        Assert.Equal("You Have Permission", Message(await api.Get("RealDashboard/RealDashboardUpdatePermissionCheck", editor)));
        Assert.Equal("Dashboard Updated", Message(await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Id = id, Name = "x", Layout = "[]" }, editor)));
        Assert.Equal("x", (string)(await api.Get($"RealDashboard/GetRealDashboardLayout/{id}", editor))["RealDashboard"]["Name"]);
        // The editor's action 84 allows the delete, which also cleans up the dashboard.
        Assert.Equal("Process Dashboard Deleted", Message(await api.Get($"RealDashboard/RealDashboardDelete/{id}", editor)));

        // Real dashboards belong to the "Digital Monitoring And Analytics" role only.
        var (_, monitoring) = await api.CreateUser("Monitoring System", 1, 82);
        // The role check comes before the action ids, so 82 does not help a user outside that
        // role.
        Assert.Equal("You Don't Have The Right To Access", Message(await api.Post("RealDashboard/RealDashboardCreateUpdate", new { Name = "y", Layout = "[]" }, monitoring)));
        Assert.Equal("You Don't Have The Right To Access", Message(await api.Get("RealDashboard/RealDashboardList", monitoring)));
    }

    [Fact]
    public async Task Cards_ReturnCurrentAndPeriodValuesInTheRequestedUnit()
    {
        var (data, parameter, custom) = await Readings();
        // Single requires exactly one current document for the parameter; its Value is a string,
        // parsed with the invariant culture.
        var current = double.Parse(api.Read<CurrentValue>("CurrentValue", x => x.DeviceParameterId == parameter).Single().Value, CultureInfo.InvariantCulture);
        // [^2] picks the second-to-last document of each period collection as the one to query.
        var hour = api.Read<Hourly>("Hourly", x => x.DeviceParameterId == parameter)[^2];
        var day = api.Read<Daily>("Daily", x => x.DeviceParameterId == parameter)[^2];
        var month = api.Read<Monthly>("Monthly", x => x.DeviceParameterId == parameter)[^2];
        var year = api.Read<Yearly>("Yearly", x => x.DeviceParameterId == parameter)[^2];
        // Each query narrows the period to the chosen document's fields, from hour down to year,
        // and is paired with the stored kg value the card must report.
        var cases = new (string Query, double? Kg)[]
        {
            ("IsCurrent=true", current),
            ($"IsCurrent=false&Year={hour.Year}&Month={hour.Month}&Day={hour.Day}&Hour={hour.Hour}", hour.Avg),
            ($"IsCurrent=false&Year={day.Year}&Month={day.Month}&Day={day.Day}", day.Avg),
            ($"IsCurrent=false&Year={month.Year}&Month={month.Month}", month.Avg),
            ($"IsCurrent=false&Year={year.Year}", year.Avg),
        };
        foreach (var (query, kg) in cases)
        {
            var card = await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceParameter/{parameter}?DeviceParameterUomId={data.GramId}&{query}");
            Assert.Equal("g", (string)card["UomSymbol"]);
            // The card is asked for grams, so a stored average of 1.25 kg must come back as 1250,
            // to six decimal places.
            Assert.Equal(kg.Value * 1000, double.Parse((string)card["Data"]), 6);
        }
        // Asking for kg returns the stored value unchanged.
        var inKg = await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceParameter/{parameter}?DeviceParameterUomId={data.KgId}&IsCurrent=true");
        Assert.Equal(current, double.Parse((string)inKg["Data"]), 6);

        var customCurrent = double.Parse(api.Read<CustomParameterCurrent>("CustomParameterCurrent", x => x.DeviceCustomParameterId == custom).Single().Value, CultureInfo.InvariantCulture);
        var customHour = api.Read<CustomParameterHourly>("CustomParameterHourly", x => x.DeviceCustomParameterId == custom)[^2];
        var customDay = api.Read<CustomParameterDaily>("CustomParameterDaily", x => x.DeviceCustomParameterId == custom)[^2];
        var customMonth = api.Read<CustomParameterMonthly>("CustomParameterMonthly", x => x.DeviceCustomParameterId == custom)[^2];
        var customYear = api.Read<CustomParameterYearly>("CustomParameterYearly", x => x.DeviceCustomParameterId == custom)[^2];
        cases = new (string, double?)[]
        {
            ("IsCurrent=true", customCurrent),
            ($"IsCurrent=false&Year={customHour.Year}&Month={customHour.Month}&Day={customHour.Day}&Hour={customHour.Hour}", customHour.Avg),
            ($"IsCurrent=false&Year={customDay.Year}&Month={customDay.Month}&Day={customDay.Day}", customDay.Avg),
            ($"IsCurrent=false&Year={customMonth.Year}&Month={customMonth.Month}", customMonth.Avg),
            ($"IsCurrent=false&Year={customYear.Year}", customYear.Avg),
        };
        foreach (var (query, kg) in cases)
        {
            // Custom cards take no unit parameter and come back in kg, the custom parameter's own
            // unit.
            var card = await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceCustomParameter/{custom}?{query}");
            Assert.Equal("kg", (string)card["UomSymbol"]);
            Assert.Equal(kg.Value, double.Parse((string)card["Data"]), 6);
        }

        // IsCurrent is required, and a period card needs at least a year.
        Assert.Equal("Invalid Credential", Message(await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceParameter/{parameter}?DeviceParameterUomId={data.GramId}")));
        Assert.Equal("Invalid Credential", Message(await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceCustomParameter/{custom}?IsCurrent=false")));
        // An unknown device-parameter id is refused with "Invalid Credential" rather than "No Data
        // Found".
        Assert.Equal("Invalid Credential", Message(await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceParameter/{long.MaxValue}?DeviceParameterUomId={data.GramId}&IsCurrent=true")));
        // Action 1 alone does not open the custom-parameter card.
        var (_, token) = await api.CreateUser("Digital Monitoring And Analytics", 1);
        Assert.Equal("You Don't Have Permission", Message(await api.Get($"RealDashboard/GetRealDashboardCardDataForDeviceCustomParameter/{custom}?IsCurrent=true", token)));
    }

    [Fact]
    public async Task Graph_ReturnsSeriesForThePeriodAndUnits()
    {
        var (data, parameter, custom) = await Readings();
        // For each grouping, every stored document is turned into a period-start key and its
        // average: hours keep the hour, months use day 1 and years January 1. .Value throws if a
        // document lacks a date field.
        var periods = new (string GroupBy, List<(DateTime Key, double? Avg)> Parameter, List<(DateTime Key, double? Avg)> Custom)[]
        {
            ("Hourly", api.Read<Hourly>("Hourly", x => x.DeviceParameterId == parameter).Select(x => (new DateTime(x.Year.Value, x.Month.Value, x.Day.Value, x.Hour.Value, 0, 0), x.Avg)).ToList(),
                api.Read<CustomParameterHourly>("CustomParameterHourly", x => x.DeviceCustomParameterId == custom).Select(x => (new DateTime(x.Year.Value, x.Month.Value, x.Day.Value, x.Hour.Value, 0, 0), x.Avg)).ToList()),
            ("Daily", api.Read<Daily>("Daily", x => x.DeviceParameterId == parameter).Select(x => (new DateTime(x.Year.Value, x.Month.Value, x.Day.Value), x.Avg)).ToList(),
                api.Read<CustomParameterDaily>("CustomParameterDaily", x => x.DeviceCustomParameterId == custom).Select(x => (new DateTime(x.Year.Value, x.Month.Value, x.Day.Value), x.Avg)).ToList()),
            ("Monthly", api.Read<Monthly>("Monthly", x => x.DeviceParameterId == parameter).Select(x => (new DateTime(x.Year.Value, x.Month.Value, 1), x.Avg)).ToList(),
                api.Read<CustomParameterMonthly>("CustomParameterMonthly", x => x.DeviceCustomParameterId == custom).Select(x => (new DateTime(x.Year.Value, x.Month.Value, 1), x.Avg)).ToList()),
            ("Yearly", api.Read<Yearly>("Yearly", x => x.DeviceParameterId == parameter).Select(x => (new DateTime(x.Year.Value, 1, 1), x.Avg)).ToList(),
                api.Read<CustomParameterYearly>("CustomParameterYearly", x => x.DeviceCustomParameterId == custom).Select(x => (new DateTime(x.Year.Value, 1, 1), x.Avg)).ToList()),
        };
        // The device parameter is asked for in grams; the custom parameter names no unit and stays
        // in kg.
        var body = new
        {
            DeviceParameterIdsWithUomId = new[] { new { DeviceParameterId = parameter, DeviceParameterUomId = data.GramId } },
            DeviceCustomParameterIdsWithUomId = new[] { new { DeviceCustomParameterId = custom } },
        };
        // Treats the DateTime as UTC, so the Unix epoch gives 0 and each later hour adds 3,600,000
        // ms; the endpoint's x values are compared in this form.
        long Ms(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds();
        foreach (var (groupBy, parameterDocs, customDocs) in periods)
        {
            // Takes the fourth-, third- and second-to-last documents; with ten documents that is
            // indices 6, 7 and 8.
            var wanted = parameterDocs.Skip(parameterDocs.Count - 4).Take(3).ToList();
            // Start is the first wanted key and end the third, and a Count of 3 shows both bounds
            // are inclusive.
            var graph = await api.Post($"RealDashboard/GetRealDashboardGraphData?StartDateTime={Ms(wanted[0].Key)}&EndDateTime={Ms(wanted[2].Key)}&GroupBy={groupBy}", body);
            Assert.Equal(3, (int)graph["Count"]);
            var series = graph["GraphParameterList"];
            // Series come in request order: the device parameter in g, then the custom parameter
            // in kg.
            Assert.Equal(new[] { "g", "kg" }, series.Select(x => (string)x["UomSymbol"]));
            Assert.Equal(wanted.Select(x => Ms(x.Key)), series[0]["GraphParameterData"].Select(p => (long)p["x"]));
            // Both sides are rounded to six places, so x1000 conversion noise does not fail the
            // comparison.
            Assert.Equal(wanted.Select(x => Math.Round(x.Avg.Value * 1000, 6)), series[0]["GraphParameterData"].Select(p => Math.Round((double)p["y"], 6)));
            // Only custom documents whose period key is among the three wanted keys are expected
            // in the custom series.
            var customWanted = customDocs.Where(x => wanted.Any(w => w.Key == x.Key)).ToList();
            Assert.Equal(customWanted.Select(x => Math.Round(x.Avg.Value, 6)), series[1]["GraphParameterData"].Select(p => Math.Round((double)p["y"], 6)));
        }

        var hours = periods[0].Parameter;
        // Hours ^4 to ^2 span three hourly points; skip=1&take=1 leaves only the middle one,
        // hours[^3].
        var start = Ms(hours[^4].Key);
        var end = Ms(hours[^2].Key);
        var page = await api.Post($"RealDashboard/GetRealDashboardGraphData?StartDateTime={start}&EndDateTime={end}&GroupBy=Hourly&skip=1&take=1", body);
        // Count is the total before paging, still three.
        Assert.Equal(3, (int)page["Count"]);
        Assert.Equal(Ms(hours[^3].Key), (long)page["GraphParameterList"][0]["GraphParameterData"].Single()["x"]);
        // Each of StartDateTime, EndDateTime and GroupBy is required, checked one missing at a
        // time.
        Assert.Equal("Start Date Time Is Required", Message(await api.Post($"RealDashboard/GetRealDashboardGraphData?EndDateTime={end}&GroupBy=Hourly", body)));
        Assert.Equal("End Date Time Is Required", Message(await api.Post($"RealDashboard/GetRealDashboardGraphData?StartDateTime={start}&GroupBy=Hourly", body)));
        Assert.Equal("Group By Is Required", Message(await api.Post($"RealDashboard/GetRealDashboardGraphData?StartDateTime={start}&EndDateTime={end}", body)));
    }

    [Fact]
    public async Task Alerts_ListAlertActionsAndTheirNotifications()
    {
        var (_, parameter, custom) = await Readings();
        var alertName = ApiFixture.Unique("Alarm");
        var alert = (long)(await api.Post("Alert/AlertCreateUpdate", new { Name = alertName, Color = "#ff0000" }))["Id"];
        // Three actions under one alert: "high" and "other" on the device parameter, "low" on the
        // custom parameter.
        var high = (long)(await api.Post("AlertAction/AlertActionCreateUpdate", new { AlertId = alert, DeviceParameterId = parameter, ComparisonSymbol = ">", Value = "75", Message = "Too heavy", Action = "Stop" }))["Id"];
        var low = (long)(await api.Post("AlertAction/AlertActionCreateUpdate", new { AlertId = alert, DeviceCustomParameterId = custom, ComparisonSymbol = "<", Value = "5" }))["Id"];
        var other = (long)(await api.Post("AlertAction/AlertActionCreateUpdate", new { AlertId = alert, DeviceParameterId = parameter, ComparisonSymbol = "=", Value = "0" }))["Id"];

        // Count covers all three matching actions, while skip=1&take=2 returns two of them, each
        // carrying its alert's color.
        var alerts = await api.Get($"RealDashboard/GetAlerts?globalSearch={Uri.EscapeDataString(alertName)}&skip=1&take=2");
        Assert.Equal(3, (int)alerts["Count"]);
        Assert.Equal(2, alerts["AlertActionList"].Count());
        Assert.All(alerts["AlertActionList"], x => Assert.Equal("#ff0000", (string)x["Color"]));

        // Notifications as the alert engine writes them: three for "high", one each for "low" and "other".
        var start = DateTime.UtcNow.AddMinutes(-10);
        // Dropping sub-millisecond ticks lets the stored DateTime, which MongoDB keeps to the
        // millisecond, round-trip exactly for the comparison below.
        start = start.AddTicks(-(start.Ticks % TimeSpan.TicksPerMillisecond));
        // Index i sets both time and threshold: high gets 80, 81 and 82 at start+0, +1 and +2
        // minutes, low 83 at +3, other 84 at +4.
        var raised = new[] { high, high, high, low, other }.Select((id, i) => new AlertNotification { AlertActionId = id, GeneratedDateTime = start.AddMinutes(i), ThresholdValue = (80 + i).ToString() }).ToList();
        // The documents go straight into the application's AlertNotification collection, through
        // the IMongoDatabase registered in the app's services.
        await api.Factory.Services.GetRequiredService<IMongoDatabase>().GetCollection<AlertNotification>("AlertNotification").InsertManyAsync(raised);

        // Only high and low are asked for, giving four notifications; skip=1&take=2 returns high's
        // second and third, in time order.
        var page = await api.Post("RealDashboard/GetRealDashboardAlertActionList?skip=1&take=2", new[] { high, low });
        Assert.Equal(4, (int)page["Count"]);
        var messages = page["AlertMessages"];
        Assert.Equal(new[] { high, high }, messages.Select(x => (long)x["Id"]));
        Assert.Equal(new[] { "81", "82" }, messages.Select(x => (string)x["ThresholdValue"]));
        // start comes from DateTime.UtcNow, so the offset is zero and the expected value is start
        // plus one minute in Unix ms.
        Assert.Equal(new DateTimeOffset(start.AddMinutes(1)).ToUnixTimeMilliseconds(), (long)messages[0]["DateTime"]);
        // Each message carries its action's alert and rule fields alongside the notification.
        Assert.Equal((alert, alertName, parameter, ">", "75", "Too heavy", "Stop"), ((long)messages[0]["AlertId"], (string)messages[0]["AlertName"], (long)messages[0]["DeviceParameterId"], (string)messages[0]["ComparisonSymbol"], (string)messages[0]["Value"], (string)messages[0]["Message"], (string)messages[0]["Action"]));
        // Skipping three of the four leaves low's single notification.
        var last = (await api.Post("RealDashboard/GetRealDashboardAlertActionList?skip=3", new[] { high, low }))["AlertMessages"].Single();
        Assert.Equal((low, custom), ((long)last["Id"], (long)last["DeviceCustomParameterId"]));
        // Low is attached to a custom parameter, so its device-parameter id is null.
        Assert.Null((long?)last["DeviceParameterId"]);
        // GetAlerts labels each action with its alert and parameter.
        var labels = (await api.Get($"RealDashboard/GetAlerts?globalSearch={Uri.EscapeDataString(alertName)}"))["AlertActionList"].ToDictionary(x => (long)x["Id"], x => (string)x["Label"]);
        Assert.Equal($"{alertName}:{messages[0]["DeviceParameterName"]}", labels[high]);
        Assert.Equal($"{alertName}:{last["DeviceCustomParameterName"]}", labels[low]);

        // An empty id list and a list holding 0 are both refused as invalid input, while an
        // unknown id only yields "No Data Found".
        Assert.Equal("Invalid Credential", Message(await api.Post("RealDashboard/GetRealDashboardAlertActionList", new long[0])));
        Assert.Equal("Invalid Credential", Message(await api.Post("RealDashboard/GetRealDashboardAlertActionList", new[] { high, 0 })));
        Assert.Equal("No Data Found", Message(await api.Post("RealDashboard/GetRealDashboardAlertActionList", new[] { long.MaxValue })));
        Assert.Equal("No Data Found", Message(await api.Get($"RealDashboard/GetAlerts?globalSearch={Guid.NewGuid():N}")));
        // Actions 1 and 3 do not open the alert-notification list.
        var (_, token) = await api.CreateUser("Digital Monitoring And Analytics", 1, 3);
        Assert.Equal("You Don't Have Permission", Message(await api.Post("RealDashboard/GetRealDashboardAlertActionList", new[] { high }, token)));
    }
}
