/*
 * Entity row linking an ApplicationUser, by its string id, to a ProcessDashboard, holding both ids
 * and both references.
 */
namespace PharmaCommon.Models.User
{
    public class ApplicationUserProcessDashboard
    {
        public long Id { get; set; }
        public string ApplicationUserId { get; set; }
        public long? ProcessDashboardId { get; set; }
        public PharmaCommon.Models.Dashboard.ProcessDashboard.ProcessDashboard ProcessDashboards { get; set; }
        public ApplicationUser ApplicationUsers { get; set; }
    }
}
