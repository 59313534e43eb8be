using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.Dashboard.ProcessDashboard
{
    public class ProcessDashboardDeviceCustomParameter
    {
        public long Id { get; set; }
        public long? ProcessDashboardId { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public DeviceCustomParameter DeviceCustomParameters { get; set; }
    }
}
