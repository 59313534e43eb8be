namespace PharmaCommon.Models.Setting
{
    public class Device
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? BrokerId { get; set; }
        public bool? IsMap { get; set; }
        public long? GroupId { get; set; }
        public Broker Brokers { get; set; }
        public Group Groups { get; set; }
        public ICollection<DeviceParameter> DeviceParameters { get; set; }
        public ICollection<DeviceCustomParameter> DeviceCustomParameters { get; set; }
    }
}
