namespace PharmaCommon.Models.Setting
{
    public class AlertAction
    {
        public long Id { get; set; }
        public long? AlertId { get; set; }
        public long? DeviceParameterId { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public string? ComparisonSymbol { get; set; }
        public string? Value { get; set; }
        public string? Message { get; set; }
        public string? Action { get; set; }
        public Alert Alerts { get; set; }
        public DeviceParameter DeviceParameters { get; set; }
        public DeviceCustomParameter DeviceCustomParameters { get; set; }
    }
}
