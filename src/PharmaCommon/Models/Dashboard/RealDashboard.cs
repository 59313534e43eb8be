using PharmaCommon.Models.User;

namespace PharmaCommon.Models.Dashboard
{
    public class RealDashboard
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Layout { get; set; }
        public ICollection<ApplicationUserRealDashboard> ApplicationUserRealDashboards { get; set; }
    }
}
