using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.AnalyticalReporting
{
    /// <summary>
    /// Both foreign keys are nullable, so a row may lack its report or device. IsActive starts
    /// true.
    /// </summary>
    public class AnalyticalReportDevice
    {
        public long Id { get; set; }
        public long? AnalyticalReportId { get; set; }
        public long? DeviceId { get; set; }
        public bool IsActive { get; set; } = true;
        public Device Devices { get; set; }
        public AnalyticalReport AnalyticalReports { get; set; }
        public ICollection<AnalyticalReportDeviceParameter> AnalyticalReportDeviceParameters { get; set; }
        public ICollection<AnalyticalReportDeviceCustomParameter> AnalyticalReportDeviceCustomParameters { get; set; }
    }
}
