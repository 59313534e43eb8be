using PharmaCommon.Models.User;

namespace PharmaCommon.Models.Dashboard.ProcessDashboard
{
    public class ProcessDashboard
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Layout { get; set; }
        public string? Description { get; set; }
        public string? Data { get; set; }
        public ICollection<ProcessDashboardDeviceParameter> ProcessDashboardDeviceParameters { get; set; }
        public ICollection<ProcessDashboardDeviceCustomParameter> ProcessDashboardDeviceCustomParameters { get; set; }
        public ICollection<ApplicationUserProcessDashboard> ApplicationUserProcessDashboards { get; set; }
    }
}
