/*
 * Runs create, list, update, view and delete round trips for device maps, forecasting models and
 * prediction models through the HTTP API. Names pass through ApiFixture.Unique so that searches
 * find only the rows a test made. Each test ends by viewing or listing what it deleted and expects
 * "Invalid Credential" or "No Data Found".
 */
namespace PharmaApi.Tests;

[Collection("api")]
public class MapAndModelTests
{
    private readonly ApiFixture api;

    public MapAndModelTests(ApiFixture api) => this.api = api;

    [Fact]
    public async Task DeviceMaps_DevicesForMapCreateListViewUpdateDelete()
    {
        var data = await TestData.Create(api);
        var name = ApiFixture.Unique("Mapped");
        // The device is created with IsMap set and is expected among the devices offered for a
        // map.
        var device = (long)(await api.Post("Device/DeviceCreateUpdate", new { Name = name, BrokerId = data.BrokerId, IsMap = true }))["Id"];
        Assert.Equal(device, (long)(await api.Get($"DeviceMap/GetDevicesForMap?name={name}"))["data"].Single()["id"]);

        Assert.Equal("Degree Is Required", (string)(await api.Post("DeviceMap/DeviceMapCreateUpdate", new { DeviceId = device, Latitude = 23.02, Longitude = 72.57 }))["message"]);
        // This controller returns the new id under a lower-case "id" key.
        var id = (long)(await api.Post("DeviceMap/DeviceMapCreateUpdate", new { DeviceId = device, Latitude = 23.02, Longitude = 72.57, Degree = 90.0 }))["id"];
        // A device has at most one map.
        Assert.Equal("Already Exists", (string)(await api.Post("DeviceMap/DeviceMapCreateUpdate", new { DeviceId = device, Latitude = 1.0, Longitude = 1.0, Degree = 1.0 }))["message"]);
        // The map list is searched by device name and must hold exactly the map created above.
        Assert.Equal(id, (long)(await api.Get($"DeviceMap/DeviceMapList?deviceName={name}"))["data"].Single()["id"]);

        Assert.Equal("Device Map Updated", (string)(await api.Post("DeviceMap/DeviceMapCreateUpdate", new { Id = id, DeviceId = device, Latitude = 19.07, Longitude = 72.87, Degree = 45.0 }))["message"]);
        var view = (await api.Get($"DeviceMap/DeviceMapView/{id}"))["data"];
        // The view shows the updated latitude, not the one given at creation.
        Assert.Equal(19.07, (double)view["latitude"]);
        Assert.Equal(name, (string)view["devicename"]);
        Assert.Equal("Device Map Deleted", (string)(await api.Get($"DeviceMap/DeviceMapDelete/{id}"))["message"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"DeviceMap/DeviceMapView/{id}"))["message"]);
    }

    [Fact]
    public async Task ForecastingModels_CreateListViewUpdateDelete()
    {
        // This controller's messages use a capital "Message" key. A missing Configuration is
        // refused.
        Assert.Equal("Configuration Is Required", (string)(await api.Post("ForecastingModel/ForecastingModelCreateUpdate", new { LastTrainedTime = 1, Name = "x", ModelType = "x", FeatureType = "x", DataDurationType = "x" }))["Message"]);
        var name = ApiFixture.Unique("Weekly load");
        // LastTrainedTime counts milliseconds: 60000 below is a minute, 3600000 an hour and
        // 86400000 a day.
        var trained = 1765700000000L;
        var model = new { LastTrainedTime = trained, Name = name, ModelType = "ARIMA", FeatureType = "Univariate", DataDurationType = "Hourly", Configuration = "{\"p\":2}" };
        var id = (long)(await api.Post("ForecastingModel/ForecastingModelCreateUpdate", model))["DataId"];
        var row = (await api.Get($"ForecastingModel/ForecastingModelList?name={name}"))["data"].Single();
        Assert.Equal(trained, (long)row["LastTrainedTime"]);
        // The training-time filter matches the whole (UTC) day.
        Assert.Equal(id, (long)(await api.Get($"ForecastingModel/ForecastingModelList?name={name}&lastTrainedTime={trained + 60000}"))["data"].Single()["Id"]);
        // A day after the training time falls outside the matched day, so nothing is found.
        Assert.Equal("No Data Found", (string)(await api.Get($"ForecastingModel/ForecastingModelList?name={name}&lastTrainedTime={trained + 86400000}"))["Message"]);

        Assert.Equal("ForecastingModel Updated", (string)(await api.Post("ForecastingModel/ForecastingModelCreateUpdate", new { Id = id, LastTrainedTime = trained + 3600000, Name = name, ModelType = "LSTM", FeatureType = "Univariate", DataDurationType = "Hourly", Configuration = "{}" }))["Message"]);
        var view = (await api.Get($"ForecastingModel/ForecastingModelView/{id}"))["data"];
        Assert.Equal("LSTM", (string)view["ModelType"]);
        // The view returns the updated training time, one hour after the first.
        Assert.Equal(trained + 3600000, (long)view["LastTrainedTime"]);
        Assert.Equal("ForecastingModel Deleted", (string)(await api.Get($"ForecastingModel/ForecastingModelDelete/{id}"))["Message"]);
        Assert.Equal("Invalid Credential", (string)(await api.Get($"ForecastingModel/ForecastingModelView/{id}"))["Message"]);
    }

    [Fact]
    public async Task PredictionModels_CreateOnDeviceParameterListViewReplaceDelete()
    {
        var data = await TestData.Create(api);
        var deviceParameter = await data.AddDeviceParameter();
        // The new device has only this one parameter, so Single must find it.
        var parameterName = (string)(await api.Get($"Device/DeviceParameterList/{data.DeviceId}"))["rows"].Single()["Name"];
        // A model with an empty name is refused for the whole list.
        Assert.Equal("Model Name Is Required", (string)(await api.Post("PredictionModel/PredictionModelCreateUpdate", new { DeviceParameterId = deviceParameter, PredictionModelListDtos = new[] { new { Name = "" } } }))["message"]);
        Assert.Equal("Prediction Models Updated", (string)(await api.Post("PredictionModel/PredictionModelCreateUpdate", new { DeviceParameterId = deviceParameter, PredictionModelListDtos = new[] { new { Name = "ARIMA" }, new { Name = "LSTM" } } }))["message"]);
        // sortBy=name returns the models in alphabetical order, ARIMA before LSTM.
        var list = (await api.Get($"PredictionModel/PredictionModelList?deviceParameterName={parameterName}&sortBy=name"))["data"];
        Assert.Equal(new[] { "ARIMA", "LSTM" }, list.Select(x => (string)x["Name"]));

        // Posting again replaces the parameter's whole set of models.
        await api.Post("PredictionModel/PredictionModelCreateUpdate", new { DeviceParameterId = deviceParameter, PredictionModelListDtos = new[] { new { Name = "Prophet" } } });
        // After the replacement only Prophet remains, so Single must find it.
        var id = (long)(await api.Get($"PredictionModel/PredictionModelList?deviceParameterName={parameterName}"))["data"].Single()["Id"];
        var view = (await api.Get($"PredictionModel/PredictionModelView/{id}"))["data"];
        Assert.Equal("Prophet", (string)view["Name"]);
        Assert.Equal(deviceParameter, (long)view["DeviceParameterId"]);
        Assert.Equal("Prediction Model Deleted", (string)(await api.Get($"PredictionModel/PredictionModelDelete/{id}"))["message"]);
        Assert.Equal("No Data Found", (string)(await api.Get($"PredictionModel/PredictionModelList?deviceParameterName={parameterName}"))["message"]);
    }
}
