using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.AnalyticalReporting
{
    /// <summary>
    /// Both foreign keys are nullable, so the links are optional. New rows start with IsActive
    /// true.
    /// </summary>
    public class AnalyticalReportDeviceCustomParameter
    {
        public long Id { get; set; }
        public long? AnalyticalReportDeviceId { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public bool IsActive { get; set; } = true;
        public DeviceCustomParameter DeviceCustomParameters { get; set; }
        public AnalyticalReportDevice AnalyticalReportDevice { get; set; }
    }
}
