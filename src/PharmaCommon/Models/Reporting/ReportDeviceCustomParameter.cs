using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.Reporting
{
    public class ReportDeviceCustomParameter
    {
        public long Id { get; set; }
        public long? ReportDeviceId { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public DeviceCustomParameter DeviceCustomParameters { get; set; }
    }
}
