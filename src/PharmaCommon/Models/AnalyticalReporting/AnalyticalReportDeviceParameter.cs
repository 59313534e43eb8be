using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.AnalyticalReporting
{
    public class AnalyticalReportDeviceParameter
    {
        public long Id { get; set; }
        public long? AnalyticalReportDeviceId { get; set; }
        public long? DeviceParameterId { get; set; }
        public long? UomId { get; set; }
        public bool IsActive { get; set; } = true;
        public DeviceParameter DeviceParameters { get; set; }
        public Uom Uoms { get; set; }
        public AnalyticalReportDevice AnalyticalReportDevice { get; set; }
    }
}
