/*
 * Integration tests drive the report endpoints over HTTP through the shared ApiFixture, each test
 * building its own rows with unique names. CreateReport builds a report for a new user and returns
 * every id in a Setup. The definition tests then check views, lists, unit lookups, paging, name
 * filters, duplicate and permission responses, and deletion. The data tests first call the
 * ManualDataMongoDb generator endpoints, then request four buckets chosen by Window, with times
 * sent as Unix milliseconds by Ms. They compare each value with the average that Avg reads
 * directly from the MongoDB collection for the same bucket.
 */
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;

namespace PharmaApi.Tests;

/// <summary>
/// xUnit runs classes in the same named collection one after another and hands them the same
/// collection fixture instance through the constructor.
/// </summary>
[Collection("api")]
public class ReportTests
{
    /// <summary>
    /// Used for HTTP calls, for creating users whose second tuple element is passed back as the
    /// caller, and for opening a DI scope to reach MongoDB.
    /// </summary>
    private readonly ApiFixture api;

    public ReportTests(ApiFixture api) => this.api = api;

    /// <summary>
    /// Ids of every row CreateReport makes, so each test can address the rows it needs to update,
    /// list or delete.
    /// </summary>
    private record Setup(TestData Data, string UserId, long ReportId, long ReportDeviceId, long Dp1, long Dp2, long Rdp1, long Rdp2, long Dcp, long Rdcp);

    /// <summary>
    /// A missing or null key casts to a null long?, so the throw carries the whole response body
    /// and a failed create shows what the server returned instead of a bare cast error.
    /// </summary>
    private static long Id(JObject body, string key) => (long?)body[key] ?? throw new InvalidOperationException(body.ToString());

    private async Task<long> AddDeviceCustomParameter(TestData data, long deviceParameterId, string name)
    {
        // The expression is the device parameter id in braces times two, for example id 57 gives
        // "{57}*2", with kg as its unit; the create response returns its key as
        // "CustomParameterId", not "Id".
        var cp = Id(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Double"), Expression = "{" + deviceParameterId + "}*2", UomId = data.KgId }), "CustomParameterId");
        // Binds the custom parameter to the test device under the caller's name and returns the
        // device custom parameter id.
        return Id(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { DeviceId = data.DeviceId, Name = name, CustomParameterId = cp }), "Id");
    }

    /// <summary>A report owned by a new user, with the test device, two device parameters (the first shown in g) and one custom parameter.</summary>
    private async Task<Setup> CreateReport()
    {
        var data = await TestData.Create(api);
        var dp1 = await data.AddDeviceParameter();
        var dp2 = await data.AddDeviceParameter();
        // The custom parameter is built on dp1, so its values follow dp1's readings.
        var dcp = await AddDeviceCustomParameter(data, dp1, ApiFixture.Unique("Doubled"));
        // The report owner gets the "Digital Monitoring And Analytics" role; the second tuple
        // element is not needed here.
        var (userId, _) = await api.CreateUser("Digital Monitoring And Analytics");
        // Report and report device creates return their key as "Identity", while parameter rows
        // use "Id".
        var reportId = Id(await api.Post("Report/ReportCreateUpdate", new { ApplicationUserId = userId, Name = ApiFixture.Unique("Report") }), "Identity");
        // Must follow the report create, because the report device row needs reportId; the
        // parameter rows below need rd in turn.
        var rd = Id(await api.Post("Report/ReportDeviceCreateUpdate", new { ReportId = reportId, DeviceId = data.DeviceId }), "Identity");
        var rdp1 = Id(await api.Post("Report/ReportDeviceParameterCreateUpdate", new { ReportDeviceId = rd, DeviceParameterId = dp1 }), "Id");
        var rdp2 = Id(await api.Post("Report/ReportDeviceParameterCreateUpdate", new { ReportDeviceId = rd, DeviceParameterId = dp2 }), "Id");
        var rdcp = Id(await api.Post("Report/ReportDeviceCustomParameterCreateUpdate", new { ReportDeviceId = rd, DeviceCustomParameterId = dcp }), "Id");
        // Only rdp1 gets a report unit (gram), so rdp2 has none; the historical data test relies
        // on this difference.
        Id(await api.Post("Report/ReportDeviceParameterUomCreateUpdate", new { ReportDeviceParameterId = rdp1, DeviceParameterUomId = data.GramId }), "Id");
        return new Setup(data, userId, reportId, rd, dp1, dp2, rdp1, rdp2, dcp, rdcp);
    }

    [Fact]
    public async Task ReportDefinitions_CreateUpdateViewAndDelete()
    {
        var s = await CreateReport();
        var renamed = ApiFixture.Unique("Renamed");
        // Passing Id turns the create into an update, and the response text then reads "Report
        // Updated".
        Assert.Equal("Report Updated", (string)(await api.Post("Report/ReportCreateUpdate", new { Id = s.ReportId, ApplicationUserId = s.UserId, Name = renamed }))["response"]);

        var view = (await api.Get($"Report/ReportView/{s.ReportId}"))["Status"];
        Assert.Equal(renamed, (string)view["Name"]);
        var device = view["Devices"].Single();
        Assert.Equal(s.Data.DeviceId, (long)device["DeviceId"]);
        // Ids are sorted before comparing so the assertion does not depend on the order the server
        // returns rows in.
        Assert.Equal(new[] { s.Dp1, s.Dp2 }, device["DeviceParameters"].Select(x => (long)x["DeviceParamterId"]).OrderBy(x => x));
        // rdp1's single unit row is the gram unit added by CreateReport, shown by its symbol.
        Assert.Equal("g", (string)device["DeviceParameters"].Single(x => (long)x["Id"] == s.Rdp1)["Uoms"].Single()["UomSymbol"]);
        Assert.Equal(s.Dcp, (long)device["DeviceCustomParameters"].Single()["DeviceCustomParamterId"]);
        // Two parameters are counted, dp1 and dp2, on the one report device.
        Assert.Equal(2, (int)(await api.Get($"Report/ReportDeviceView/{s.ReportDeviceId}"))["query"][0]["DeviceParametersCount"]);
        Assert.Equal(s.ReportId, (long)(await api.Get($"Report/ReportDeviceParameterView/{s.Rdp1}"))["Data"][0]["ReportId"]);

        // CreateReport discarded the unit row id, so it is looked up here by its report device
        // parameter.
        var uomRow = (long)(await api.Get($"Report/GetMethodForReportDeviceParameterUom?ReportDeviceParameterId={s.Rdp1}"))["Data"].Single()["Id"];
        // Delete endpoints report success as "1", but under different keys ("opr" here, "result"
        // below).
        Assert.Equal("1", (string)(await api.Get($"Report/ReportDeviceParameterUomDelete/{uomRow}"))["opr"]);
        Assert.Equal("1", (string)(await api.Get($"Report/ReportDeviceCustomParameterDelete/{s.Rdcp}"))["result"]);
        Assert.Equal("1", (string)(await api.Get($"Report/ReportDeviceParameterDelete/{s.Rdp2}"))["result"]);
        // After the deletions only rdp1 remains, and it has lost its only unit.
        device = (await api.Get($"Report/ReportView/{s.ReportId}"))["Status"]["Devices"].Single();
        Assert.Equal(0, (int)device["DeviceCustomParametersCount"]);
        Assert.Empty(device["DeviceParameters"].Single()["Uoms"]);

        Assert.Equal("1", (string)(await api.Get($"Report/ReportDelete/{s.ReportId}"))["result"]);
        // A deleted report's view returns "Invalid Credential" in place of the report object.
        Assert.Equal("Invalid Credential", (string)(await api.Get($"Report/ReportView/{s.ReportId}"))["Status"]);
        // The report's parameter rows are gone too, so deleting a report also removes what hangs
        // under it.
        Assert.Empty((await api.Get($"Report/ReportDeviceParameterView/{s.Rdp1}"))["Data"]);
    }

    [Fact]
    public async Task ReportDefinitions_ListsAndUnitLookups()
    {
        var s = await CreateReport();
        // The name is read back because CreateReport made it unique and did not return it.
        var name = (string)(await api.Get($"Report/ReportView/{s.ReportId}"))["Status"]["Name"];

        var devices = await api.Get($"Report/ReportDeviceList?ReportId={s.ReportId}");
        Assert.Equal(s.Data.DeviceId, (long)devices["response"]["records"].Single()["deviceId"]);
        var parameters = (await api.Get($"Report/ReportDeviceParameterList?ReportDeviceId={s.ReportDeviceId}"))["response"]["Records"];
        Assert.Equal(new[] { s.Rdp1, s.Rdp2 }, parameters.Select(x => (long)x["Id"]).OrderBy(x => x));
        // In this list "UomId" is an array of unit ids, so Single checks that rdp1 has exactly the
        // gram unit.
        Assert.Equal(s.Data.GramId, (long)parameters.Single(x => (long)x["Id"] == s.Rdp1)["UomId"].Single());
        var custom = (await api.Get($"Report/ReportDeviceCustomParameterList?ReportDeviceId={s.ReportDeviceId}"))["response"]["records"].Single();
        Assert.Equal(s.Rdcp, (long)custom["id"]);
        // The custom parameter's unit is kg, as set in AddDeviceCustomParameter.
        Assert.Equal(s.Data.KgId, (long)custom["uomId"]);
        Assert.Equal(s.Data.GramId, (long)(await api.Get($"Report/ReportDeviceParameterUomList?ReportDeviceParameterId={s.Rdp1}"))["response"]["UomData"].Single()["Id"]);

        Assert.Equal(s.ReportId, (long)(await api.Get($"Report/UserReportList/{s.UserId}"))["response"]["records"].Single()["id"]);
        // The name is sent upper-cased, so a match shows that the name search ignores case.
        Assert.Equal(s.ReportId, (long)(await api.Get($"Report/AllReportList?name={Uri.EscapeDataString(name.ToUpper())}"))["response"]["records"].Single()["id"]);
        Assert.Equal(s.ReportId, (long)(await api.Get($"Report/GetReports?name={Uri.EscapeDataString(name)}"))["Reports"].Single()["Id"]);
        Assert.Equal(s.ReportId, (long)(await api.Get($"Report/GetMethodForReportAsigning?ApplicationUserId={s.UserId}"))["Data"].Single()["Id"]);
        Assert.Equal(s.Data.DeviceId, (long)(await api.Get($"Report/GetReportDevices?ReportId={s.ReportId}"))["List"].Single()["DeviceId"]);
        Assert.Equal(s.Dcp, (long)(await api.Get($"Report/ReportStructureQuery?ReportDeviceId={s.ReportDeviceId}"))["Item3"].Single()["DeviceCustomParametersId"]);
        Assert.Equal(2, (int)(await api.Get($"Report/Get?ReportDeviceId={s.ReportDeviceId}"))["Total"]);
        Assert.Equal(s.Data.DeviceId, (long)(await api.Get($"Report/GetDevice?ReportDeviceParameterId={s.ReportDeviceId}"))["Data"][0]["DeviceId"]);
        var reportDevice = await api.Get($"Report/GetReportDevice?DeviceParamterId={s.Rdp1}");
        Assert.Equal(s.ReportDeviceId, (long)reportDevice["Reports"]["ReportDeviceId"]);
        Assert.Equal(s.Data.GramId, (long)reportDevice["ReportDeviceParameters"][0]["DeviceParameterUomsDto"].Single()["UomId"]);

        // Units: a device parameter offers its own unit and its parameter's units; a custom parameter its own.
        var uoms = await api.Get($"Report/uoms/{s.Dp1}");
        // Assert.Equal compares sequences in order, so this also checks that kg comes before gram
        // in the response.
        Assert.Equal(new[] { s.Data.KgId, s.Data.GramId }, uoms["qry"].Select(x => (long)x["UomId"]));
        // Given the device custom parameter id, this lookup returns kg, the custom parameter's own
        // unit.
        Assert.Equal(s.Data.KgId, (long)(await api.Get($"Report/GetUomsByDeviceParameter/{s.Dcp}"))["response"].Single()["id"]);
    }

    [Fact]
    public async Task ReportDefinitions_PagesFiltersDuplicatesAndGates()
    {
        // Each list below is given exactly two rows: device2 adds a second report device and
        // second gives the user a second report.
        var s = await CreateReport();
        // After rows are saved again, lists paged one row at a time return every row once.
        var device2 = Id(await api.Post("Device/DeviceCreateUpdate", new { Name = ApiFixture.Unique("Device"), BrokerId = s.Data.BrokerId }), "Id");
        var rd2 = Id(await api.Post("Report/ReportDeviceCreateUpdate", new { ReportId = s.ReportId, DeviceId = device2 }), "Identity");
        var second = Id(await api.Post("Report/ReportCreateUpdate", new { ApplicationUserId = s.UserId, Name = ApiFixture.Unique("Report") }), "Identity");
        // Re-saves the existing report device, its rdp1 row and the report itself with their own
        // ids, so the paged lists can show that updates do not add rows.
        Id(await api.Post("Report/ReportDeviceCreateUpdate", new { Id = s.ReportDeviceId, ReportId = s.ReportId, DeviceId = s.Data.DeviceId }), "Identity");
        Id(await api.Post("Report/ReportDeviceParameterCreateUpdate", new { Id = s.Rdp1, ReportDeviceId = s.ReportDeviceId, DeviceParameterId = s.Dp1 }), "Id");
        Assert.Equal("Report Updated", (string)(await api.Post("Report/ReportCreateUpdate", new { Id = s.ReportId, ApplicationUserId = s.UserId, Name = ApiFixture.Unique("Report") }))["response"]);
        // The list argument ends in "?" or "&" so the paging parameters can be appended; for
        // example "Report/UserReportList/{id}?" becomes "...?skip=0&take=1".
        async Task<IEnumerable<long>> Paged(string list, Func<JObject, JToken> records, string id)
        {
            var ids = new List<long>();
            // Two pages of one row each; Single throws if a page returns zero or several rows, and
            // the sorted ids must equal both expected rows, so no row repeats or goes missing.
            for (var skip = 0; skip < 2; skip++)
            {
                ids.Add((long)records(await api.Get($"{list}skip={skip}&take=1")).Single()[id]);
            }
            return ids.OrderBy(x => x);
        }
        Assert.Equal(new[] { s.ReportDeviceId, rd2 }, await Paged($"Report/ReportDeviceList?ReportId={s.ReportId}&", x => x["response"]["records"], "id"));
        Assert.Equal(new[] { s.Rdp1, s.Rdp2 }, await Paged($"Report/ReportDeviceParameterList?ReportDeviceId={s.ReportDeviceId}&", x => x["response"]["Records"], "Id"));
        Assert.Equal(new[] { s.ReportId, second }, await Paged($"Report/UserReportList/{s.UserId}?", x => x["response"]["records"], "id"));

        // Custom parameters are this report device's rows, filtered by name; units of a report parameter filtered by name.
        var tripled = ApiFixture.Unique("Tripled");
        // dcp2 is built on dp2 and named with the unique "Tripled" text used by the name filter
        // below.
        var dcp2 = await AddDeviceCustomParameter(s.Data, s.Dp2, tripled);
        var rdcp2 = Id(await api.Post("Report/ReportDeviceCustomParameterCreateUpdate", new { ReportDeviceId = s.ReportDeviceId, DeviceCustomParameterId = dcp2 }), "Id");
        // The same dcp2 is also attached to a report device of the second report, which this
        // report device's list must not include.
        var otherDevice = Id(await api.Post("Report/ReportDeviceCreateUpdate", new { ReportId = second, DeviceId = s.Data.DeviceId }), "Identity");
        Id(await api.Post("Report/ReportDeviceCustomParameterCreateUpdate", new { ReportDeviceId = otherDevice, DeviceCustomParameterId = dcp2 }), "Id");
        var custom = (await api.Get($"Report/ReportDeviceCustomParameterList?ReportDeviceId={s.ReportDeviceId}"))["response"]["records"];
        Assert.Equal(new[] { s.Rdcp, rdcp2 }, custom.Select(x => (long)x["id"]).OrderBy(x => x));
        // The filter is sent lower-cased and matches only rdp2's row, so it ignores case and
        // leaves out the "Doubled" row.
        custom = (await api.Get($"Report/ReportDeviceCustomParameterList?ReportDeviceId={s.ReportDeviceId}&name={Uri.EscapeDataString(tripled.ToLower())}"))["response"]["records"];
        Assert.Equal(rdcp2, (long)custom.Single()["id"]);
        // This filtered call answers under "responses", not "response"; "gram" matches a unit
        // whose name starts with "Gram".
        var gram = (string)(await api.Get($"Report/ReportDeviceParameterUomList?ReportDeviceParameterId={s.Rdp1}&name=gram"))["responses"].Single()["Name"];
        Assert.StartsWith("Gram", gram);

        // Adding the same device to the same report again is refused, and the message comes under
        // "response".
        Assert.Equal("Already Added", (string)(await api.Post("Report/ReportDeviceCreateUpdate", new { ReportId = s.ReportId, DeviceId = s.Data.DeviceId }))["response"]);
        // A repeated device parameter on the same report device is refused too, but the message
        // comes under "msg".
        Assert.Equal("Already Added", (string)(await api.Post("Report/ReportDeviceParameterCreateUpdate", new { ReportDeviceId = s.ReportDeviceId, DeviceParameterId = s.Dp1 }))["msg"]);
        // With no Name and no Id, the create is rejected before anything is stored.
        Assert.Equal("Report Name Is Required", (string)(await api.Post("Report/ReportCreateUpdate", new { ApplicationUserId = s.UserId }))["response"]);

        // Only SuperAdmin and "Digital Monitoring And Analytics" pass, the latter with the action id.
        var (_, monitor) = await api.CreateUser("Monitoring System", 33);
        // Created without the numeric argument passed to the other two users.
        var (_, analyst) = await api.CreateUser("Digital Monitoring And Analytics");
        var (_, lister) = await api.CreateUser("Digital Monitoring And Analytics", 33);
        var list = $"Report/ReportDeviceList?ReportId={s.ReportId}";
        // A user with the "Monitoring System" role is refused outright, whatever the numeric
        // argument.
        Assert.Equal("You Don't Have The Right To Access", (string)(await api.Get(list, monitor))["response"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get(list, analyst))["response"]);
        // The list answers with status "1" for this user, yet the create below is still refused,
        // so this access does not extend to writes.
        Assert.Equal("1", (string)(await api.Get(list, lister))["status"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("Report/ReportCreateUpdate", new { ApplicationUserId = s.UserId, Name = "x" }, lister))["response"]);
    }

    /// <summary>
    /// These strings are reused as generator endpoint suffixes, GroupBy values and MongoDB
    /// collection names.
    /// </summary>
    private static readonly string[] Periods = { "Hourly", "Daily", "Monthly", "Yearly" };

    /// <summary>The start of the bucket three periods before the current one, and the current one's start.</summary>
    private static (DateTime Start, DateTime End) Window(string period)
    {
        // Example with now 10 May 14:25: Hourly gives 11:00 to 14:00, Daily 7 May to 10 May,
        // Monthly 1 Feb to 1 May, Yearly 1 Jan three years back to 1 Jan this year; both ends
        // count, so the window covers four buckets.
        var now = DateTime.UtcNow;
        return period switch
        {
            "Hourly" => (now.Date.AddHours(now.Hour - 3), now.Date.AddHours(now.Hour)),
            "Daily" => (now.Date.AddDays(-3), now.Date),
            "Monthly" => (new DateTime(now.Year, now.Month, 1).AddMonths(-3), new DateTime(now.Year, now.Month, 1)),
            _ => (new DateTime(now.Year - 3, 1, 1), new DateTime(now.Year, 1, 1)),
        };
    }

    /// <summary>
    /// Treats t as UTC whatever its Kind, so 1970-01-01 00:00:01 gives 1000.
    /// </summary>
    private static long Ms(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>The average the generator stored for the id in the period's bucket that holds t.</summary>
    private double Avg(string collection, string idField, long id, string period, DateTime t)
    {
        // The filter narrows with the period: Yearly uses Year only, Monthly adds Month, Daily
        // adds Day, Hourly adds Hour.
        var filter = new BsonDocument { { idField, id }, { "Year", t.Year } };
        if (period != "Yearly") filter.Add("Month", t.Month);
        if (period is "Hourly" or "Daily") filter.Add("Day", t.Day);
        if (period == "Hourly") filter.Add("Hour", t.Hour);
        // A DI scope is opened to resolve IMongoDatabase; First throws if the generator stored no
        // document for that bucket.
        using var scope = api.Scope();
        var db = scope.ServiceProvider.GetRequiredService<IMongoDatabase>();
        return db.GetCollection<BsonDocument>(collection).Find(filter).First()["Avg"].ToDouble();
    }

    [Fact]
    public async Task HistoricalData_PeriodAveragesConvertedToEachUnitAndPaged()
    {
        var s = await CreateReport();
        // rdp1 now has both gram and kg, so each bucket should carry one value per unit.
        Id(await api.Post("Report/ReportDeviceParameterUomCreateUpdate", new { ReportDeviceParameterId = s.Rdp1, DeviceParameterUomId = s.Data.KgId }), "Id");
        foreach (var period in Periods)
        {
            // The generator is called for each period before the report asks for that period's
            // data.
            await api.Get($"ManualDataMongoDb/AnalogParameter{period}?DeviceParameterId={s.Dp1}");
            await api.Get($"ManualDataMongoDb/CustomParameter{period}?DeviceCustomParameterId={s.Dcp}");

            // Four buckets; the second page of two holds the last two.
            var (start, end) = Window(period);
            // Of the four buckets, skip=2 and take=2 return the third and fourth, while Count
            // still reports the total of four.
            var query = $"{s.ReportId}?StartDateTime={Ms(start)}&EndDateTime={Ms(end)}&GroupBy={period}&skip=2&take=2";
            var result = await api.Get($"Report/GetNewReportParameterData/{query}");
            Assert.Equal(4, (int)result["Count"]);
            var custom = await api.Get($"Report/GetNewReportCustomParameterData/{query}");
            Assert.Equal(4, (int)custom["Count"]);
            var times = result["Data"].Select(x => (long)x["DateTime"]).ToList();
            // Parameter and custom results must page over the same bucket times.
            Assert.Equal(times, custom["Result"].Select(x => (long)x["DateTime"]));
            Assert.Equal(2, times.Count);
            // The last returned bucket starts at the window's end, so buckets come in ascending
            // time order.
            Assert.Equal(Ms(end), times[1]);
            foreach (var bucket in result["Data"])
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds((long)bucket["DateTime"]).UtcDateTime;
                // Analog parameter averages are read from the collection named after the period
                // itself.
                var avg = Avg(period, "DeviceParameterId", s.Dp1, period, t);
                var parameters = bucket["NewReportDevicesForParameter"].Single()["NewReportDeviceParameter"];
                var values = parameters.Single(x => (long)x["DeviceParameterId"] == s.Dp1)["NewReportDeviceParameterUoms"]
                    .ToDictionary(x => (long)x["DeviceParameterUomId"], x => (double)x["Value"]);
                // The kg value is the stored average; the gram value is 1000 times it, for example
                // 1.5 kg gives 1500 g.
                Assert.Equal(avg, values[s.Data.KgId], 6);
                Assert.Equal(avg * 1000, values[s.Data.GramId], 3);
                // A parameter without report units gives one entry in its own unit; this one has no readings.
                Assert.Equal(JTokenType.Null, parameters.Single(x => (long)x["DeviceParameterId"] == s.Dp2)["NewReportDeviceParameterUoms"].Single()["Value"].Type);
            }
            foreach (var bucket in custom["Result"])
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds((long)bucket["DateTime"]).UtcDateTime;
                var value = bucket["NewReportDevicesForCustomParameter"].Single()["NewReportDeviceCustomParameter"].Single()["NewReportDeviceCustomParameterUom"];
                // Custom averages are in the "CustomParameter" collection for the period and are
                // compared without any unit conversion.
                Assert.Equal(Avg("CustomParameter" + period, "DeviceCustomParameterId", s.Dcp, period, t), (double)value["Value"], 6);
                Assert.Equal(s.Data.KgId, (long)value["DeviceCustomParameterUomId"]);
            }
        }

        // A request without GroupBy is rejected with a message under "Message".
        Assert.Equal("Group By Is Required", (string)(await api.Get($"Report/GetNewReportParameterData/{s.ReportId}?StartDateTime=0&EndDateTime=1"))["Message"]);
        // Adding 100000 gives a report id that this test did not create, which answers "Invalid
        // Credential" under "Result".
        Assert.Equal("Invalid Credential", (string)(await api.Get($"Report/GetNewReportCustomParameterData/{s.ReportId + 100000}?StartDateTime=0&EndDateTime=1&GroupBy=Daily"))["Result"]);
        var (_, live) = await api.CreateUser("Digital Monitoring And Analytics", 8);
        // This user has the right role but is still refused on report data.
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"Report/GetNewReportParameterData/{s.ReportId}?StartDateTime=0&EndDateTime=1&GroupBy=Daily", live))["Message"]);
    }

    [Fact]
    public async Task LiveData_ValuesForTheRequestedWindow()
    {
        // Live data needs no report: the request body names the device, parameter and units
        // directly.
        var data = await TestData.Create(api);
        var dp = await data.AddDeviceParameter();
        var dcp = await AddDeviceCustomParameter(data, dp, ApiFixture.Unique("Doubled"));
        await api.Get($"ManualDataMongoDb/AnalogParameterDaily?DeviceParameterId={dp}");
        await api.Get($"ManualDataMongoDb/CustomParameterDaily?DeviceCustomParameterId={dcp}");

        var (start, end) = Window("Daily");
        // skip=1 and take=2 return the second and third of the four daily buckets.
        var query = $"StartDateTime={Ms(start)}&EndDateTime={Ms(end)}&GroupBy=Daily&skip=1&take=2";
        // Only the gram unit is requested, so each bucket holds one entry whose value is 1000
        // times the stored kg average.
        var body = new { LiveDevicesForParameter = new[] { new { DeviceId = data.DeviceId, LiveDeviceParameters = new[] { new { DeviceParameterId = dp, LiveDeviceParameterUoms = new[] { new { DeviceParameterUomId = data.GramId } } } } } } };
        var result = await api.Post($"Report/GetLiveReportParameterData?{query}", body);
        Assert.Equal(4, (int)result["Count"]);
        // The returned bucket times are the days one and two after the window start.
        Assert.Equal(new[] { Ms(start.AddDays(1)), Ms(start.AddDays(2)) }, result["Result"].Select(x => (long)x["DateTime"]));
        foreach (var bucket in result["Result"])
        {
            var t = DateTimeOffset.FromUnixTimeMilliseconds((long)bucket["DateTime"]).UtcDateTime;
            var value = bucket["NewReportDevicesForParameter"].Single()["NewReportDeviceParameter"].Single()["NewReportDeviceParameterUoms"].Single();
            Assert.Equal(Avg("Daily", "DeviceParameterId", dp, "Daily", t) * 1000, (double)value["Value"], 3);
        }

        var customBody = new { LiveDevicesForCustomParameter = new[] { new { DeviceId = data.DeviceId, LiveDeviceCustomParameters = new[] { new { DeviceCustomParameterId = dcp } } } } };
        var custom = await api.Post($"Report/GetLiveReportCustomParameterData?{query}", customBody);
        Assert.Equal(4, (int)custom["Count"]);
        // Live custom results come under "DataList", not "Result".
        foreach (var bucket in custom["DataList"])
        {
            var t = DateTimeOffset.FromUnixTimeMilliseconds((long)bucket["DateTime"]).UtcDateTime;
            var value = bucket["NewReportDevicesForCustomParameter"].Single()["NewReportDeviceCustomParameter"].Single()["NewReportDeviceCustomParameterUom"];
            Assert.Equal(Avg("CustomParameterDaily", "DeviceCustomParameterId", dcp, "Daily", t), (double)value["Value"], 6);
        }
        // A window from noon to 06:00 still reports the day that holds its end.
        var unaligned = $"StartDateTime={Ms(start.AddHours(12))}&EndDateTime={Ms(end.AddHours(6))}&GroupBy=Daily";
        // The unaligned window still counts four days, the same as the aligned one.
        Assert.Equal(4, (int)(await api.Post($"Report/GetLiveReportCustomParameterData?{unaligned}", customBody))["Count"]);
        // Without StartDateTime the call is rejected, and the message comes under "msg".
        Assert.Equal("Start Date Time Is Required", (string)(await api.Post("Report/GetLiveReportCustomParameterData?GroupBy=Daily", customBody))["msg"]);
    }
}
