namespace PharmaCommon.Models.Setting
{
    public class DeviceCustomParameter
    {
        public long Id { get; set; }
        public long? DeviceId { get; set; }
        public string Name { get; set; }
        public long? CustomParameterId { get; set; }
        public long? UomId { get; set; }
        public Device Devices { get; set; }
        public CustomParameter CustomParameters { get; set; }
        public Uom Uoms { get; set; }
    }
}
