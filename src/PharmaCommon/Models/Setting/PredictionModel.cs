/*
 * Entity row naming a prediction model and the DeviceParameter it is attached to.
 */
namespace PharmaCommon.Models.Setting
{
    public class PredictionModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? DeviceParameterId { get; set; }
        public DeviceParameter DeviceParameters { get; set; }
    }
}
