/*
 * Tests the ProcessDashboard API end to end through the ApiFixture HTTP helpers. It covers the
 * pick lists a dashboard editor draws from, the create, view, update, assign and delete flow of
 * dashboards, permission gates, current values with unit conversion, and sending signals over
 * MQTT. Most tests build their own Rig: a device whose random token appears in every
 * device-parameter name and topic. Because of that token, globalSearch filters return only that
 * test's rows, even though all tests in the "api" collection share one fixture. Ids and Sorted
 * turn JSON lists and expected ids into sorted arrays, so assertions do not depend on response
 * order.
 */
using System.Text;
using MQTTnet;
using Newtonsoft.Json.Linq;

namespace PharmaApi.Tests;

[Collection("api")]
public class ProcessDashboardTests
{
    private readonly ApiFixture api;

    public ProcessDashboardTests(ApiFixture api) => this.api = api;

    /// <summary>
    /// A device of its own whose name, and the names of its parameters, carry one token the lists
    /// can be searched by; parameters are added with AddParam.
    /// </summary>
    private class Rig
    {
        /// <summary>
        /// The TestData set whose broker, units and parameters the rig's rows are built from.
        /// </summary>
        public TestData Data;
        /// <summary>
        /// Ten hex characters cut from a GUID in "N" format, unique per rig; searching by it
        /// isolates this rig's device parameters from those of other tests.
        /// </summary>
        public string Token;
        /// <summary>
        /// Id of the device that AddParam and AddCustomParam attach their rows to.
        /// </summary>
        public long DeviceId;
    }

    private async Task<Rig> NewRig()
    {
        // Each rig gets its own TestData, so the parameters and units it uses come from that set
        // and not from another test's.
        var data = await TestData.Create(api);
        // "N" format has no dashes, so the first ten characters are all hex digits and can be
        // embedded in names and MQTT topics unchanged.
        var token = Guid.NewGuid().ToString("N")[..10];
        // The device is put on the TestData broker; the MQTT test relies on this device's
        // parameters publishing through that broker.
        var device = await api.Post("Device/DeviceCreateUpdate", new { Name = "Dev " + token, BrokerId = data.BrokerId });
        return new Rig { Data = data, Token = token, DeviceId = (long)device["Id"] };
    }

    // The publish topic is pharma/<token>/<name>/out.
    private async Task<long> AddParam(Rig rig, string name, long parameterId, long? uomId, long topicTypeId)
    {
        // Token first, then the given name, so with token "ab12" and name "S" the topics are
        // pharma/ab12/S/out and pharma/ab12/S/in, and the MQTT subscriber's filter pharma/ab12/#
        // catches them.
        var topic = $"pharma/{rig.Token}/{name}";
        // The row name starts with the token, which is what the globalSearch queries match; uomId
        // is null for digital parameters, which need no unit.
        var body = await api.Post("Device/DeviceParameterCreateUpdate", new { DeviceId = rig.DeviceId, Name = $"{rig.Token} {name}", ParameterId = parameterId, UomId = uomId, TopicTypeId = topicTypeId, PublishTopicName = topic + "/out", SubscribeTopicName = topic + "/in" });
        return (long)body["Id"];
    }

    private async Task<long> AddCustomParam(Rig rig)
    {
        // The custom parameter gets a unique name and uses kg, so the dashboard data test can read
        // it back with that unit.
        var custom = await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Yield"), Expression = "1+1", UomId = rig.Data.KgId });
        // The link is named "<token> C" so it is found by the same token search as the rig's
        // device parameters.
        var body = await api.Post("Device/DeviceCustomParameterCreateUpdate", new { DeviceId = rig.DeviceId, Name = $"{rig.Token} C", CustomParameterId = (long)custom["CustomParameterId"] });
        return (long)body["Id"];
    }

    /// <summary>
    /// With id null the API creates a dashboard; with an id it updates that one. Layout is always
    /// an empty card list, which the view test reads back verbatim.
    /// </summary>
    private object Dashboard(string name, object[] parameters, object[] customParameters, long? id = null) =>
        new { Id = id, Name = name, Layout = "{\"cards\":[]}", ProcessDashboardDeviceParameterDtos = parameters, ProcessDashboardDeviceCustomParameterDtos = customParameters };

    /// <summary>
    /// The id key is passed in because endpoints differ in casing ("id" against "Id") and in which
    /// column they expose, such as DeviceParameterId.
    /// </summary>
    private static long[] Ids(JToken list, string id) => list.Select(x => (long)x[id]).OrderBy(x => x).ToArray();

    /// <summary>
    /// Puts the expected ids in ascending order to match Ids.
    /// </summary>
    private static long[] Sorted(params long[] ids) => ids.OrderBy(x => x).ToArray();

    [Fact]
    public async Task PickLists_FilterByTopicAndParameterType()
    {
        // The rig holds seven device parameters: analog A1 to A3 and digital D1 to D3 on topic
        // types 1, 2 and 3, plus V2 on a type-3 parameter. It also holds one custom parameter, so
        // each list's filter can be read off which rows come back.
        var rig = await NewRig();
        var d = rig.Data;
        // A parameter created with type id 3 and a kg -> g conversion; the assertions below expect
        // it only in parameterList and digitalInputList.
        var variableParameterId = (long)(await api.Post("Parameter/ParameterCreateUpdate", new { Name = ApiFixture.Unique("Level"), ParameterTypeId = 3, FromUomId = d.KgId, ParameterUomDtos = new[] { new { ToUomId = d.GramId } } }))["ParameterId"];
        var a1 = await AddParam(rig, "A1", d.ParameterId, d.KgId, 1);
        var a2 = await AddParam(rig, "A2", d.ParameterId, d.KgId, 2);
        var a3 = await AddParam(rig, "A3", d.ParameterId, d.KgId, 3);
        var d1 = await AddParam(rig, "D1", d.DigitalParameterId, null, 1);
        var d2 = await AddParam(rig, "D2", d.DigitalParameterId, null, 2);
        var d3 = await AddParam(rig, "D3", d.DigitalParameterId, null, 3);
        var v2 = await AddParam(rig, "V2", variableParameterId, d.KgId, 2);
        var c = await AddCustomParam(rig);
        var t = rig.Token;

        // Each pick list below must return exactly the listed rows of this rig, e.g.
        // GetAllDeviceParameters takes the analog rows on topic types 2 and 3 but not 1, and no
        // digital row.
        Assert.Equal(Sorted(a2, a3), Ids((await api.Get($"ProcessDashboard/GetAllDeviceParameters?globalSearch={t}"))["records"], "id"));
        Assert.Equal(Sorted(a1, a3), Ids((await api.Get($"ProcessDashboard/GetAllBatchParameters?globalSearch={t}"))["records"], "id"));
        Assert.Equal(new[] { a3 }, Ids((await api.Get($"ProcessDashboard/GetAllResultParameters?globalSearch={t}"))["records"], "id"));
        Assert.Equal(Sorted(a2, a3, v2), Ids((await api.Get($"ProcessDashboard/parameterList/{t}"))["Data"], "Id"));
        Assert.Equal(new[] { v2 }, Ids((await api.Get($"ProcessDashboard/digitalInputList/{t}"))["Data"], "Id"));
        Assert.Equal(Sorted(d2, d3), Ids((await api.Get($"ProcessDashboard/GetDeviceParameterDashBoard?globalSearch={t}"))["Result"], "Id"));
        Assert.Equal(Sorted(d1, d3), Ids((await api.Get($"ProcessDashboard/GetDeviceParameterForDropDown?globalSearch={t}"))["Result"], "Id"));
        // Of the two matching rows, skip=1 leaves one; totalRecords still counts both, so it is
        // the count before paging.
        var page = await api.Get($"ProcessDashboard/GetAllDeviceParameters?globalSearch={t}&skip=1&take=2");
        Assert.Equal(2, (int)page["totalRecords"]);
        Assert.Single(page["records"]);
        // digitalInputList holds only V2, so skipping one row leaves nothing and the list answers
        // with a message instead of data.
        Assert.Equal("No Data Found", (string)(await api.Get($"ProcessDashboard/digitalInputList/{t}?skip=1"))["Message"]);

        // These lists search the device-parameter name and are not filtered by type; the device
        // parameter lists answer with the parameter's id.
        foreach (var list in new[] { "Digital", "Analog", "AnalogAverage", "AnalogMinMax" })
        {
            var all = await api.Get($"ProcessDashboard/Get{list}DeviceParameters?globalSearch={t}&take=20");
            // Seven is every device parameter of the rig; in each "roles" row "Id" is the
            // parameter id, so three distinct values remain after Distinct.
            Assert.Equal(7, (int)all["totalCount"]);
            Assert.Equal(Sorted(d.ParameterId, variableParameterId, d.DigitalParameterId), all["roles"].Select(x => (long)x["Id"]).Distinct().OrderBy(x => x).ToArray());
            // Despite the "Publish" name, these lists answer with the rig's custom parameter link.
            Assert.Equal(new[] { c }, Ids((await api.Get($"ProcessDashboard/Get{list}PublishDeviceParameters?globalSearch={t}"))["roles"], "Id"));
        }
        var customs = await api.Get($"ProcessDashboard/GetDeviceCustomParameters?globalSearch={t}");
        Assert.Equal(new[] { c }, Ids(customs["roles"], "Id"));
        // The custom list carries the custom parameter's unit, kg as set in AddCustomParam.
        Assert.Equal(d.KgId, (long)customs["roles"][0]["uomId"]);
    }

    [Fact]
    public async Task Dashboards_CreateListViewLayoutUpdateAssignDelete()
    {
        var rig = await NewRig();
        var d = rig.Data;
        var analog = await AddParam(rig, "A", d.ParameterId, d.KgId, 3);
        var digital = await AddParam(rig, "D", d.DigitalParameterId, null, 3);
        var custom = await AddCustomParam(rig);
        var name = ApiFixture.Unique("Line");

        // An analog parameter needs a unit; a digital one does not.
        Assert.Equal("UOM Is Required", (string)(await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard(name, new object[] { new { DeviceParameterId = analog } }, new object[0])))["Message"]);
        // The analog row now names grams, so it passes the unit check; the digital and custom rows
        // need nothing more than their ids.
        var created = await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard(name,
            new object[] { new { DeviceParameterId = analog, UomId = d.GramId }, new { DeviceParameterId = digital } }, new object[] { new { DeviceCustomParameterId = custom } }));
        Assert.Equal("Process Dashboard Created", (string)created["Message"]);
        var id = (long)created["ProcessDashboardId"];

        // Both the normal list and the sign-up list must find the new dashboard by its unique
        // name.
        foreach (var list in new[] { "ProcessDashboardList", "SignupProcessDashboardList" })
        {
            Assert.Equal(id, (long)(await api.Get($"ProcessDashboard/{list}?globalSearch={Uri.EscapeDataString(name)}"))["roles"].Single()["Id"]);
        }
        Assert.Equal(id, (long)(await api.Get($"ProcessDashboard/Get?name={Uri.EscapeDataString(name)}"))["Data"].Single()["Id"]);
        // The layout comes back exactly as stored in Dashboard.
        Assert.Equal("{\"cards\":[]}", (string)(await api.Get($"ProcessDashboard/GetProcessDashboardLayout/{id}"))["responseData"]["Layout"]);

        var view = (await api.Get($"ProcessDashboard/ProcessDashboardView/{id}"))["responseData"];
        Assert.Equal(Sorted(analog, digital), Ids(view["ProcessDashboardDeviceParameter"], "DeviceParameterId"));
        var analogRow = view["ProcessDashboardDeviceParameter"].Single(x => (long)x["DeviceParameterId"] == analog);
        // The view resolves the chosen unit to its symbol, so the analog row shows "g" alongside
        // the gram id.
        Assert.Equal((d.GramId, "g"), ((long)analogRow["UomId"], (string)analogRow["UomSymbol"]));
        Assert.Equal(new[] { custom }, Ids(view["ProcessDashboardDeviceCustomParameter"], "DeviceCustomParameterId"));

        // Updating an id that does not exist (int.MaxValue) is refused with "Invalid Credential"
        // and creates nothing.
        Assert.Equal("Invalid Credential", (string)(await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard(name, new object[] { new { DeviceParameterId = digital } }, new object[0], int.MaxValue)))["Message"]);
        // An update replaces the links.
        var updated = await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard(name + " 2", new object[] { new { DeviceParameterId = digital } }, new object[0], id));
        Assert.Equal("Process Dashboard Updated", (string)updated["Message"]);
        view = (await api.Get($"ProcessDashboard/ProcessDashboardView/{id}"))["responseData"];
        Assert.Equal(name + " 2", (string)view["Name"]);
        Assert.Equal(new[] { digital }, Ids(view["ProcessDashboardDeviceParameter"], "DeviceParameterId"));
        // The custom link from the create call is gone after an update that sends none.
        Assert.Empty(view["ProcessDashboardDeviceCustomParameter"]);

        // CreateUser returns the user id and a token; only the id is needed here, since the admin
        // token does the assigning.
        var (userId, _) = await api.CreateUser("Monitoring System");
        // This endpoint answers success as the string "1" under "value".
        Assert.Equal("1", (string)(await api.Post("ApplicationUser/ApplicationUserProcessDahboardCreateUpdate", new { ApplicationUserId = userId, ApplicationUserTab2ProcessDashboardDtos = new[] { new { ProcessDashboardId = id } } }))["value"]);
        Assert.Equal(id, (long)(await api.Get($"ApplicationUser/Tab2View/{userId}"))["data"].Single()["Id"]);
        // The dashboard view lists its assigned users, linking both sides of the assignment.
        Assert.Equal(userId, (string)(await api.Get($"ProcessDashboard/ProcessDashboardView/{id}"))["responseData"]["ApplicationUserProcessDashboard"].Single()["ApplicationUsersId"]);

        Assert.Equal("Process Dashboard Deleted", (string)(await api.Get($"ProcessDashboard/ProcessDashboardDelete/{id}"))["Message"]);
        // The view's error sits under lowercase "message", while Delete uses "Message"; a second
        // delete of the same id is refused like an unknown id.
        Assert.Equal("Invalid Credential", (string)(await api.Get($"ProcessDashboard/ProcessDashboardView/{id}"))["message"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"ProcessDashboard/ProcessDashboardDelete/{id}"))["Message"]);
    }

    [Fact]
    public async Task Dashboards_PermissionChecksFollowGrants()
    {
        // Calls without a token argument pass every check here, which the restricted users below
        // are compared against.
        Assert.Equal("You Have Required Permission.", (string)(await api.Get("ProcessDashboard/ProcessDashboardCreatePermissionCheck"))["responseMessage"]);
        Assert.Equal("You Have Required Permission.", (string)(await api.Get("ProcessDashboard/ProcessDashboardUpdatePermissionCheck"))["responseMessage"]);
        Assert.Equal("You Have Permission", (string)(await api.Get("ProcessDashboard/GetProcessDetail"))["Info"]);

        // A creator (77) may create, but not update (78), read the detail check or send signals (6).
        var (_, creator) = await api.CreateUser("Monitoring System", 77);
        // The create-permission check denies this user, yet the create call on the next line
        // succeeds with the same token; the test records both answers.
        Assert.Equal("Access is Denied.", (string)(await api.Get("ProcessDashboard/ProcessDashboardCreatePermissionCheck", creator))["responseMessage"]);
        var created = await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard(ApiFixture.Unique("Perm"), new object[0], new object[0]), creator);
        Assert.Equal("Process Dashboard Created", (string)created["Message"]);
        var id = (long)created["ProcessDashboardId"];
        // Sending an id makes the call an update, which action 77 alone does not allow.
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard("x", new object[0], new object[0], id), creator))["Message"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get("ProcessDashboard/GetProcessDetail", creator))["Info"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"ProcessDashboard/GetProcessDashboardLayout/{id}", creator))["message"]);
        // The grid endpoint reports the denial under "Result" rather than "Message".
        Assert.Equal("You Don't Have Permission", (string)(await api.Get("ProcessDashboard/GetProcessDashboardDataGrid", creator))["Result"]);

        // A user in another role with actions 78, 76 and 5: updates, the detail check, the layout
        // and the grid are allowed, but creating and deleting are not.
        var (_, editor) = await api.CreateUser("Digital Monitoring And Analytics", 78, 76, 5);
        Assert.Equal("Process Dashboard Updated", (string)(await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard("Edited", new object[0], new object[0], id), editor))["Message"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard("New", new object[0], new object[0]), editor))["Message"]);
        Assert.Equal("You Have Permission", (string)(await api.Get("ProcessDashboard/GetProcessDetail", editor))["Info"]);
        // The layout shows the name set by this editor's update.
        Assert.Equal("Edited", (string)(await api.Get($"ProcessDashboard/GetProcessDashboardLayout/{id}", editor))["responseData"]["Name"]);
        Assert.Equal("1", (string)(await api.Get("ProcessDashboard/GetProcessDashboardDataGrid", editor))["Status"]);
        Assert.Equal("You Don't Have Permission", (string)(await api.Get($"ProcessDashboard/ProcessDashboardDelete/{id}", editor))["Message"]);
    }

    [Fact]
    public async Task DashboardData_CurrentValuesInTheChosenUnit()
    {
        var rig = await NewRig();
        var d = rig.Data;
        var analog = await AddParam(rig, "A", d.ParameterId, d.KgId, 3);
        var digital = await AddParam(rig, "D", d.DigitalParameterId, null, 3);
        var custom = await AddCustomParam(rig);
        var name = ApiFixture.Unique("Data");
        var id = (long)(await api.Post("ProcessDashboard/ProcessDashboardCreateUpdate", Dashboard(name,
            new object[] { new { DeviceParameterId = analog, UomId = d.GramId }, new { DeviceParameterId = digital } }, new object[] { new { DeviceCustomParameterId = custom } })))["ProcessDashboardId"];
        // These calls produce the current readings the dashboard reads; the digital parameter gets
        // none.
        await api.Get($"ManualDataMongoDb/AnalogParameterCurrent?DeviceParameterId={analog}");
        await api.Get($"ManualDataMongoDb/CustomParameterCurrentData?DeviceCustomParameterId={custom}");

        // Raw values as stored; a parameter without a reading shows "null".
        var raw = (await api.Get($"ProcessDashboard/GetProcessDashboardData/{id}"))["Response"];
        // Values arrive as strings, so they are parsed with the invariant culture to keep "." as
        // the decimal separator whatever the machine's locale.
        var kg = double.Parse((string)raw["DeviceParameterValueList"][analog.ToString()], System.Globalization.CultureInfo.InvariantCulture);
        // A parameter with no reading comes back as the string "null", not as a JSON null.
        Assert.Equal("null", (string)raw["DeviceParameterValueList"][digital.ToString()]);
        var customValue = double.Parse((string)raw["DeviceCustomParameterValueList"][custom.ToString()], System.Globalization.CultureInfo.InvariantCulture);

        // The analog reading is recorded in kg and shown in g.
        var converted = (await api.Get($"ProcessDashboard/GetProcessDashboardDataWithUoms/{id}"))["Response"];
        var a = converted["DeviceParameterValueList"].Single(x => (long)x["DeviceParameterId"] == analog);
        // Conversion is x1000 for kg -> g, e.g. 1.25 kg is expected as 1250, compared to six
        // decimal places to absorb floating-point error.
        Assert.Equal(kg * 1000, (double)a["Value"], 6);
        Assert.Equal(d.GramId, (long)a["UomId"]);
        // In this list a missing reading is a real JSON null, unlike the raw list above.
        Assert.Null((double?)converted["DeviceParameterValueList"].Single(x => (long)x["DeviceParameterId"] == digital)["Value"]);
        // The custom value has no unit override, so it is expected unchanged.
        Assert.Equal(customValue, (double)converted["DeviceCustomParameterValueList"].Single()["Value"], 6);
        // Id 0 matches no dashboard.
        Assert.Equal("Invalid Credential", (string)(await api.Get("ProcessDashboard/GetProcessDashboardDataWithUoms/0"))["Message"]);

        // The grid searches by name; the unique name makes Single find exactly this dashboard.
        var grid = await api.Get($"ProcessDashboard/GetProcessDashboardDataGrid?name={Uri.EscapeDataString(name)}");
        Assert.Equal(id, (long)grid["Result"].Single()["Id"]);
    }

    [Fact]
    public async Task MqttSignalReceive_PublishesOnTheDeviceBroker()
    {
        var rig = await NewRig();
        // Topic type 3 can publish, while "R" on type 2 is expected to have no publish topic (see
        // below).
        var analog = await AddParam(rig, "S", rig.Data.ParameterId, rig.Data.KgId, 3);
        var subscribeOnly = await AddParam(rig, "R", rig.Data.ParameterId, rig.Data.KgId, 2);

        using var subscriber = new MqttClientFactory().CreateMqttClient();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // MQTT client's receive callback.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first message; any later message on the filter is ignored
        // rather than throwing.
        subscriber.ApplicationMessageReceivedAsync += e =>
        {
            // Topic and payload are joined by a space; topics here hold no spaces, so the first
            // split part is the topic and the rest is the JSON payload.
            received.TrySetResult(e.ApplicationMessage.Topic + " " + Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
            return Task.CompletedTask;
        };
        await subscriber.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build());
        // Subscribing before the POST matters; a message published before the subscription exists
        // would never arrive and the wait would time out.
        await subscriber.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter($"pharma/{rig.Token}/#").Build());

        // The API must publish this request to the parameter's publish topic.
        var sent = await api.Post("ProcessDashboard/MqttSignalReceive", new { DeviceParameterId = analog, Value = "1", DateTime = 1700000000000 });
        Assert.Equal("Send Successfully", (string)sent["message"]);
        // WaitAsync throws TimeoutException after ten seconds if nothing arrives, failing the test
        // instead of hanging it.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal($"pharma/{rig.Token}/S/out", message.Split(' ')[0]);
        // Split with a count of 2 keeps any spaces inside the JSON payload intact.
        var payload = JObject.Parse(message.Split(' ', 2)[1]);
        Assert.Equal(analog, (long)payload["DeviceParameterId"]);
        Assert.Equal("1", (string)payload["Value"]);
        // The payload echoes DeviceParameterId, Value and DateTime exactly as posted.
        Assert.Equal(1700000000000, (long)payload["DateTime"]);

        Assert.Equal("Value Is Required", (string)(await api.Post("ProcessDashboard/MqttSignalReceive", new { DeviceParameterId = analog, DateTime = 1700000000000 }))["message"]);
        // A subscribe-only parameter has no publish topic.
        Assert.Equal("Something Went Wrong", (string)(await api.Post("ProcessDashboard/MqttSignalReceive", new { DeviceParameterId = subscribeOnly, Value = "1", DateTime = 1700000000000 }))["message"]);
        // A user granted only action 5 may not send signals.
        var (_, viewer) = await api.CreateUser("Monitoring System", 5);
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("ProcessDashboard/MqttSignalReceive", new { DeviceParameterId = analog, Value = "1", DateTime = 1700000000000 }, viewer))["message"]);
    }
}
