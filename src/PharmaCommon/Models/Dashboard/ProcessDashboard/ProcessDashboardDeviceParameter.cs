using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.Dashboard.ProcessDashboard
{
    public class ProcessDashboardDeviceParameter
    {
        public long Id { get; set; }
        public long? ProcessDashboardId { get; set; }
        public long? DeviceParameterId { get; set; }
        public long? UomId { get; set; }
        public DeviceParameter DeviceParameters { get; set; }
        public Uom Uoms { get; set; }
    }
}
