namespace PharmaApi.Tests;

/// <summary>
/// Master data that most jobs need, created through the API as a user would: two units with a
/// conversion between them (1 kg = 1000 g), a parameter, a broker on the local mosquitto, a device
/// and device parameters.
/// </summary>
public class TestData
{
    private readonly ApiFixture api;

    public TestData(ApiFixture api) => this.api = api;

    public long KgId { get; private set; }
    public long GramId { get; private set; }
    public long ParameterId { get; private set; }
    public long DigitalParameterId { get; private set; }
    public long BrokerId { get; private set; }
    public long DeviceId { get; private set; }

    public static async Task<TestData> Create(ApiFixture api)
    {
        var data = new TestData(api);
        data.KgId = await Id(api.Post("Uom/UomCreateUpdate", new { Name = ApiFixture.Unique("Kilogram"), Symbol = "kg" }), "Id");
        data.GramId = await Id(api.Post("Uom/UomCreateUpdate", new { Name = ApiFixture.Unique("Gram"), Symbol = "g" }), "Id");
        await Id(api.Post("UomConversion/UomConversionCreateUpdate", new { FromUomId = data.KgId, ToUomId = data.GramId, BaseRate = 1.0, ConversionRate = 1000.0 }), "id");
        data.ParameterId = await Id(api.Post("Parameter/ParameterCreateUpdate", new { Name = ApiFixture.Unique("Weight"), ParameterTypeId = 2, FromUomId = data.KgId, ParameterUomDtos = new[] { new { ToUomId = data.GramId } } }), "ParameterId");
        data.DigitalParameterId = await Id(api.Post("Parameter/ParameterCreateUpdate", new { Name = ApiFixture.Unique("Switch"), ParameterTypeId = 1 }), "ParameterId");
        data.BrokerId = await Id(api.Post("Broker/BrokerCreateUpdate", new { Name = ApiFixture.Unique("Broker"), Address = "127.0.0.1", Port = "1883", ApplicationUserId = api.AdminId }), "Id");
        data.DeviceId = await Id(api.Post("Device/DeviceCreateUpdate", new { Name = ApiFixture.Unique("Device"), BrokerId = data.BrokerId }), "Id");
        return data;
    }

    /// <summary>
    /// Adds a device parameter to the device: analog (in kg) unless digital, topic type 3 (publish
    /// and subscribe) unless given.
    /// </summary>
    public Task<long> AddDeviceParameter(bool digital = false, long topicTypeId = 3)
    {
        var topic = "pharma/test/" + Guid.NewGuid().ToString("N")[..8];
        return Id(api.Post("Device/DeviceParameterCreateUpdate", new
        {
            DeviceId, Name = ApiFixture.Unique(digital ? "Valve" : "Scale"), ParameterId = digital ? DigitalParameterId : ParameterId,
            UomId = digital ? (long?)null : KgId, TopicTypeId = topicTypeId, PublishTopicName = topic + "/out", SubscribeTopicName = topic + "/in"
        }), "Id");
    }

    private static async Task<long> Id(Task<Newtonsoft.Json.Linq.JObject> response, string name)
    {
        var body = await response;
        return (long?)body[name] ?? throw new InvalidOperationException(body.ToString());
    }
}
