/*
 * Entity row for a forecasting model: its name, model, feature and data duration types and
 * configuration as strings, plus its last training time.
 */
namespace PharmaCommon.Models.Setting
{
    public class ForecastingModel
    {
        public long Id { get; set; }
        public DateTime? LastTrainedTime { get; set; }
        public string? Name { get; set; }
        public string? ModelType { get; set; }
        public string? FeatureType { get; set; }
        public string? DataDurationType { get; set; }
        public string? Configuration { get; set; }
    }
}
