/*
 * Entity row linking an ApplicationUser, by its string id, to a RealDashboard, holding both ids
 * and both references.
 */
using PharmaCommon.Models.Dashboard;

namespace PharmaCommon.Models.User
{
    public class ApplicationUserRealDashboard
    {
        public long Id { get; set; }
        public string ApplicationUserId { get; set; }
        public long? RealDashboardId { get; set; }
        public RealDashboard RealDashboards { get; set; }
        public ApplicationUser ApplicationUsers { get; set; }
    }
}
