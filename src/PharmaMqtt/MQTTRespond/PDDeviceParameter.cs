/*
 * Holds a device parameter's numeric value with the id, name and symbol of its unit of measure.
 */
namespace PharmaMqtt.MQTTRespond
{
    public class PDDeviceParameter
    {
        public long? DeviceParameterId { get; set; }
        public long? UomId { get; set; }
        public string? UomName { get; set; }
        public string? UomSymbol { get; set; }
        public double? Value { get; set; }
    }
}
