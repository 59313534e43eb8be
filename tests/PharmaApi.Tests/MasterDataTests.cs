/*
 * Runs round trips for master data (units, unit conversions, parameters with allowed units, icons,
 * brokers, groups and devices), plus permission gates for users with limited action ids. Every
 * name goes through ApiFixture.Unique, so that globalSearch finds only the row a test made in the
 * database the "api" collection shares. The controllers differ in their response keys and casing
 * ("message", "Message", "msg", "ReturnMessage"; "status", "Code", "response"), and each test
 * reads the keys as its controller writes them.
 */
using Newtonsoft.Json.Linq;

namespace PharmaApi.Tests;

[Collection("api")]
public class MasterDataTests
{
    private readonly ApiFixture api;

    public MasterDataTests(ApiFixture api) => this.api = api;

    /// <summary>
    /// Creates a unit with a unique name and the given symbol, and returns its id.
    /// </summary>
    private async Task<long> NewUom(string name, string symbol) => (long)(await api.Post("Uom/UomCreateUpdate", new { Name = ApiFixture.Unique(name), Symbol = symbol }))["Id"];

    [Fact]
    public async Task Units_CreateSearchViewUpdateDelete()
    {
        var name = ApiFixture.Unique("Litre");
        var id = (long)(await api.Post("Uom/UomCreateUpdate", new { Name = name, Symbol = "l" }))["Id"];
        // Search ignores case, as on the SQL Server the code was written for.
        var list = await api.Get($"Uom/UomList?globalSearch={name.ToUpperInvariant()}");
        Assert.Equal(id, (long)list["UomList"].Single()["Id"]);
        Assert.Equal("Uom Updated", (string)(await api.Post("Uom/UomCreateUpdate", new { Id = id, Name = name, Symbol = "L" }))["message"]);
        Assert.Equal("L", (string)(await api.Get($"Uom/UomView/{id}"))["uom"]["Symbol"]);
        // A delete answers status "1"; a view of the deleted id then answers "0".
        Assert.Equal("1", (string)(await api.Get($"Uom/UomDelete/{id}"))["status"]);
        Assert.Equal("0", (string)(await api.Get($"Uom/UomView/{id}"))["status"]);
    }

    [Fact]
    public async Task UnitConversions_StoredAsPairs_ListViewUpdateDelete()
    {
        var kg = await NewUom("Kilogram", "kg");
        var g = await NewUom("Gram", "g");
        // A conversion is stored as a parent and a child. The child reverses the direction, so 1
        // kg = 1000 g gives a child rate of 1 / 1000 = 0.001 toward kg.
        var created = await api.Post("UomConversion/UomConversionCreateUpdate", new { FromUomId = kg, ToUomId = g, BaseRate = 1.0, ConversionRate = 1000.0 });
        var id = (long)created["id"];
        Assert.Equal(0.001, (double)created["childUomConversion"]["conversionRate"]);
        Assert.Equal(kg, (long)created["childUomConversion"]["toUomId"]);

        // Changing the rate to 100 recomputes the child as 1 / 100 = 0.01.
        var updated = await api.Post("UomConversion/UomConversionCreateUpdate", new { Id = id, FromUomId = kg, ToUomId = g, BaseRate = 1.0, ConversionRate = 100.0 });
        Assert.Equal(0.01, (double)updated["childUomConversion"]["conversionRate"]);
        var view = await api.Get($"UomConversion/UomConversionView/{id}");
        Assert.Equal(100.0, (double)view["data"]["ParentUomConversion"]["ConversionRate"]);
        // The list is searched by the name of the parent's target unit and must return only this
        // conversion.
        var list = await api.Get($"UomConversion/UomConversionList?globalSearch={(string)view["data"]["ParentUomConversion"]["ToUomName"]}");
        Assert.Equal(id, (long)list["data"].Single()["id"]);

        // The expression form stores no reverse rate: its child is an empty placeholder.
        var c = await NewUom("Celsius", "C");
        var f = await NewUom("Fahrenheit", "F");
        var inverse = await api.Post("UomConversion/UomConversionCreateUpdate", new { FromUomId = c, ToUomId = f, IsAdditiveInverse = true, Expression = "@Value * 9 / 5 + 32" });
        Assert.Equal("@Value * 9 / 5 + 32", (string)inverse["ParentUomConversion"]["expression"]);
        Assert.Equal(JTokenType.Null, inverse["childUomConversion"].Type);

        // A conversion from a unit to itself is refused; this controller uses the "msg" key.
        Assert.Equal("Base UOM And Parent Uom Must Be Different", (string)(await api.Post("UomConversion/UomConversionCreateUpdate", new { FromUomId = kg, ToUomId = kg, BaseRate = 1.0, ConversionRate = 1.0 }))["msg"]);

        Assert.Equal("Uom Conversion Deleted", (string)(await api.Get($"UomConversion/UomConversionDelete/{id}"))["msg"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"UomConversion/UomConversionView/{id}"))["msg"]);
    }

    [Fact]
    public async Task Parameters_CreateWithUnitsCompletesConversions_ListViewUpdateDelete()
    {
        // Exactly three parameter types exist, with ids 1, 2 and 3 in that order.
        Assert.Equal(new[] { 1L, 2L, 3L }, (await api.Get("Parameter/GetParameterTypes"))["ParameterTypes"].Select(x => (long)x["Id"]));
        var kg = await NewUom("Kilogram", "kg");
        var g = await NewUom("Gram", "g");
        var mg = await NewUom("Milligram", "mg");
        var t = await NewUom("Tonne", "t");
        // Only kg→g and kg→mg conversions exist, so there is none between kg and t.
        await api.Post("UomConversion/UomConversionCreateUpdate", new { FromUomId = kg, ToUomId = g, BaseRate = 1.0, ConversionRate = 1000.0 });
        await api.Post("UomConversion/UomConversionCreateUpdate", new { FromUomId = kg, ToUomId = mg, BaseRate = 1.0, ConversionRate = 1000000.0 });

        var missing = await api.Post("Parameter/ParameterCreateUpdate", new { Name = ApiFixture.Unique("Mass"), ParameterTypeId = 2, FromUomId = kg, ParameterUomDtos = new[] { new { ToUomId = t } } });
        // Without a kg→t conversion the create fails, and the message starts with the name of the
        // base unit.
        Assert.StartsWith("Uom Conversion Not Found Between Kilogram", (string)missing["ReturnMessage"]);

        var name = ApiFixture.Unique("Mass");
        var id = (long)(await api.Post("Parameter/ParameterCreateUpdate", new { Name = name, ParameterTypeId = 2, FromUomId = kg, ParameterUomDtos = new[] { new { ToUomId = g }, new { ToUomId = mg } } }))["ParameterId"];
        // Between the allowed units the conversions are completed through the base unit: 1 g = 1000 mg.
        var conversions = await api.Get($"UomConversion/UomConversionList?toUom={(await api.Get($"Uom/UomView/{g}"))["uom"]["Name"]}");
        var gToMg = conversions["data"].Single(x => (long)x["ParentUomConversion"]["toUomId"] == mg)["ParentUomConversion"];
        // The g→mg rate follows from the two stored rates: 1000000 / 1000 = 1000, compared to six
        // decimal places.
        Assert.Equal(1000.0, (double)gToMg["conversionRate"], 6);
        // The parameter's units list the base unit first, then the allowed units in the order
        // given.
        Assert.Equal(new[] { kg, g, mg }, (await api.Get($"Parameter/GetParameterUom/{id}"))["ParameterUoms"].Select(x => (long)x["Id"]));

        Assert.Equal(id, (long)(await api.Get($"Parameter/ParameterList?globalSearch={name}"))["Parameters"].Single()["Id"]);
        // Updating an id that does not exist is refused with "Invalid Credential".
        Assert.Equal("Invalid Credential", (string)(await api.Post("Parameter/ParameterCreateUpdate", new { Id = int.MaxValue, Name = name, ParameterTypeId = 2, FromUomId = kg, ParameterUomDtos = new[] { new { ToUomId = g } } }))["ReturnMessage"]);
        Assert.Equal("Parameter Updated", (string)(await api.Post("Parameter/ParameterCreateUpdate", new { Id = id, Name = name, ParameterTypeId = 2, FromUomId = kg, ParameterUomDtos = new[] { new { ToUomId = g } } }))["ReturnMessage"]);
        // Updating with only g replaces the allowed units, so mg is dropped.
        Assert.Equal(new[] { g }, (await api.Get($"Parameter/ParameterView/{id}"))["Parameters"]["ParameterUomDtos"].Select(x => (long)x["ToUomId"]));
        Assert.Equal("Parameter Deleted", (string)(await api.Get($"Parameter/ParameterDelete/{id}"))["ReturnMessage"]);
    }

    [Fact]
    public async Task Icons_CreateListViewUpdateDelete()
    {
        var name = ApiFixture.Unique("Pump");
        var id = (long)(await api.Post("Icon/IconCreateUpdate", new { Name = name, Color = "#ff0000", Image = "data:image/png;base64,AAAA" }))["Id"];
        Assert.Equal(id, (long)(await api.Get($"Icon/IconList?globalSearch={name}"))["data"].Single()["Id"]);
        Assert.Equal("Icon Updated", (string)(await api.Post("Icon/IconCreateUpdate", new { Id = id, Name = name, Color = "#00ff00", Image = "x" }))["message"]);
        Assert.Equal("#00ff00", (string)(await api.Get($"Icon/IconView/{id}"))["data"]["Color"]);
        Assert.Equal("Icon Deleted", (string)(await api.Get($"Icon/IconDelete/{id}"))["message"]);
        // A view of a deleted icon answers "response" "0".
        Assert.Equal("0", (string)(await api.Get($"Icon/IconView/{id}"))["response"]);
    }

    [Fact]
    public async Task Brokers_CreateWithCertificateListViewUpdateDelete()
    {
        var userId = api.AdminId;
        var name = ApiFixture.Unique("Broker");
        // The byte array travels as base64 in JSON, and the view's Document is decoded back to the
        // same three bytes.
        var id = (long)(await api.Post("Broker/BrokerCreateUpdate", new { Name = name, Address = "127.0.0.1", Port = "1883", ApplicationUserId = userId, CAFileName = "ca.crt", CAFile = new byte[] { 1, 2, 3 } }))["Id"];
        Assert.Equal(id, (long)(await api.Get($"Broker/BrokerList?globalSearch={name}"))["BrokerList"].Single()["Id"]);
        var view = await api.Get($"Broker/BrokerView/{id}");
        Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String((string)view["Broker"]["CA"]["Document"]));
        // The update sends no CA file and changes the port.
        Assert.Equal("Broker Updated", (string)(await api.Post("Broker/BrokerCreateUpdate", new { Id = id, Name = name, Address = "127.0.0.1", Port = "1884", ApplicationUserId = userId }))["Message"]);
        Assert.Equal("1884", (string)(await api.Get($"Broker/BrokerView/{id}"))["Broker"]["Port"]);
        Assert.Equal("Broker Deleted", (string)(await api.Get($"Broker/BrokerDelete/{id}"))["Message"]);
        // A view of a deleted broker answers "Code" "0".
        Assert.Equal("0", (string)(await api.Get($"Broker/BrokerView/{id}"))["Code"]);

        // The owner is optional.
        var ownerless = (long)(await api.Post("Broker/BrokerCreateUpdate", new { Name = name, Address = "127.0.0.1", Port = "1883" }))["Id"];
        Assert.Equal(ownerless, (long)(await api.Get($"Broker/BrokerList?globalSearch={name}"))["BrokerList"].Single()["Id"]);
        Assert.Null((string)(await api.Get($"Broker/BrokerView/{ownerless}"))["Broker"]["ApplicationUserId"]);
    }

    [Fact]
    public async Task Groups_CreateWithParentAndDevices_ListViewUpdateDelete()
    {
        var data = await TestData.Create(api);
        // A top-level group with an empty device list, used below as the parent.
        var parent = (long)(await api.Post("Group/GroupCreateUpdate", new { Name = ApiFixture.Unique("Plant"), GroupDeviceDtos = new object[0] }))["Id"];
        // A device with no group is offered for a new group.
        Assert.Contains(data.DeviceId, (await api.Get("Group/GetDevices?take=1000"))["Device"].Select(x => (long)x["Id"]));
        var name = ApiFixture.Unique("Line");
        var id = (long)(await api.Post("Group/GroupCreateUpdate", new { Name = name, GroupId = parent, GroupDeviceDtos = new[] { new { DeviceId = data.DeviceId } } }))["Id"];
        // When no device is free, the response may lack "Device"; indexing the JObject then gives
        // null, and ?? turns that into an empty list.
        Assert.DoesNotContain(data.DeviceId, (await api.Get("Group/GetDevices?take=1000"))["Device"]?.Select(x => (long)x["Id"]) ?? new long[0]);

        var group = (await api.Get($"Group/GroupList?globalSearch={name}"))["Group"].Single();
        Assert.Equal(parent, (long)group["ParentGroupId"]);
        Assert.Equal(data.DeviceId, (long)group["Device"].Single()["Id"]);

        // An unknown id changes nothing: the device stays in its group.
        Assert.Equal("Invalid Credential", (string)(await api.Post("Group/GroupCreateUpdate", new { Id = int.MaxValue, Name = name, GroupDeviceDtos = new[] { new { DeviceId = data.DeviceId } } }))["Message"]);
        Assert.Equal(data.DeviceId, (long)(await api.Get($"Group/GroupView/{id}"))["Group"]["Device"].Single()["Id"]);
        // Updating without GroupId and with no devices clears the parent and removes the device,
        // as the view below checks.
        Assert.Equal("Group Updated", (string)(await api.Post("Group/GroupCreateUpdate", new { Id = id, Name = name, GroupDeviceDtos = new object[0] }))["Message"]);
        var view = await api.Get($"Group/GroupView/{id}");
        Assert.Equal(JTokenType.Null, view["Group"]["ParentGroupId"].Type);
        Assert.Empty(view["Group"]["Device"]);
        Assert.Equal("Group Deleted", (string)(await api.Get($"Group/GroupDelete/{id}"))["Message"]);
    }

    [Fact]
    public async Task Devices_TopicTypesParametersListsViewsAndDeletes()
    {
        // Exactly three topic types are available.
        Assert.Equal(3, (int)(await api.Get("Device/GetTopicTypes"))["totalItems"]);
        var data = await TestData.Create(api);
        // Type 1 keeps only the publish topic, type 2 only the subscribe topic, type 3 both.
        var ids = new[] { await data.AddDeviceParameter(topicTypeId: 1), await data.AddDeviceParameter(topicTypeId: 2), await data.AddDeviceParameter(digital: true, topicTypeId: 3) };
        var rows = (await api.Get($"Device/DeviceParameterList/{data.DeviceId}"))["rows"];
        // The list returns the parameters in the order they were created.
        Assert.Equal(ids, rows.Select(x => (long)x["Id"]));
        Assert.Equal(new[] { true, false, true }, rows.Select(x => x["PublishTopicName"].Type != JTokenType.Null));
        Assert.Equal(new[] { false, true, true }, rows.Select(x => x["SubscribeTopicName"].Type != JTokenType.Null));

        var device = (await api.Get($"Device/DeviceView/{data.DeviceId}"))["data"];
        Assert.Equal(data.DeviceId, (long)(await api.Get($"Device/DeviceList?globalSearch={(string)device["Name"]}"))["rows"].Single()["Id"]);
        // Only the first word of UomName is compared, taken by splitting on a space.
        Assert.Equal("Kilogram", ((string)(await api.Get($"Device/DeviceParameterView/{ids[0]}"))["data"]["UomName"]).Split(' ')[0]);
        // A digital parameter has no unit, and its views say so instead of failing.
        Assert.Equal(JTokenType.Null, (await api.Get($"Device/DeviceParameterView/{ids[2]}"))["data"]["UomId"].Type);
        // The complete view lists all three parameters in creation order.
        Assert.Equal(ids, (await api.Get($"Device/DeviceCompleteView/{data.DeviceId}"))["data"]["DeviceParameters"].Select(x => (long)x["Id"]));

        // After the parameter is deleted, its view answers status "0".
        Assert.Equal("1", (string)(await api.Get($"Device/DeviceParameterDelete/{ids[0]}"))["status"]);
        Assert.Equal("0", (string)(await api.Get($"Device/DeviceParameterView/{ids[0]}"))["status"]);
        Assert.Equal("Device Deleted", (string)(await api.Get($"Device/DeviceDelete/{data.DeviceId}"))["message"]);
        Assert.Equal("0", (string)(await api.Get($"Device/DeviceView/{data.DeviceId}"))["status"]);
    }

    [Fact]
    public async Task Gates_ActionIdsAndRolesPerController()
    {
        // Listing units needs id 13 and creating them id 14.
        await api.Post("Uom/UomCreateUpdate", new { Name = ApiFixture.Unique("Unit"), Symbol = "u" });
        // The user's token carries action ids 13 and 59 and is used on the requests that follow.
        var (_, token) = await api.CreateUser("Monitoring System", 13, 59);
        Assert.Equal("1", (string)(await api.Get("Uom/UomList", token))["status"]);
        // Creating units needs id 14, which the token lacks, so the request gets the permission
        // message.
        Assert.Equal("You Don't Have Permission", (string)(await api.Post("Uom/UomCreateUpdate", new { Name = ApiFixture.Unique("Unit"), Symbol = "u" }, token))["message"]);
        // Icons are open to SuperAdmin and "Digital Monitoring And Analytics" only, whatever the ids.
        Assert.Equal("You Don't Have The Right To Access", (string)(await api.Get("Icon/IconList", token))["message"]);
    }
}
