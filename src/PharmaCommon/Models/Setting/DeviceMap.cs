namespace PharmaCommon.Models.Setting
{
    public class DeviceMap
    {
        public long Id { get; set; }
        public long? DeviceId { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Degree { get; set; }
        public DateTime? LastUpdatedDateTime { get; set; }
        public Device Devices { get; set; }
    }
}
