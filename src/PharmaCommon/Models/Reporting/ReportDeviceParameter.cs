using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.Reporting
{
    public class ReportDeviceParameter
    {
        public long Id { get; set; }
        public long? ReportDeviceId { get; set; }
        public long? DeviceParameterId { get; set; }
        public DeviceParameter DeviceParameters { get; set; }
        public ReportDevice ReportDevices { get; set; }
        public ICollection<ReportDeviceParameterUom> ReportDeviceParameterUoms { get; set; }
    }
}
