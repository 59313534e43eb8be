using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.Reporting
{
    public class ReportDevice
    {
        public long Id { get; set; }
        public long? ReportId { get; set; }
        public long? DeviceId { get; set; }
        public Device Devices { get; set; }
        public Report Reports { get; set; }
        public List<ReportDeviceParameter> ReportDeviceParameters { get; set; }
        public ICollection<ReportDeviceCustomParameter> ReportDeviceCustomParameters { get; set; }
    }
}
