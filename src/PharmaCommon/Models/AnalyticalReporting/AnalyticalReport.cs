using PharmaCommon.Models.User;

namespace PharmaCommon.Models.AnalyticalReporting
{
    /// <summary>
    /// IsActive starts true, so a new analytical report is active unless set otherwise.
    /// </summary>
    public class AnalyticalReport
    {
        public long Id { get; set; }
        public string? ApplicationUserId { get; set; }
        public string? Name { get; set; }
        public string? GraphType { get; set; }
        public bool IsActive { get; set; } = true;
        public ApplicationUser ApplicationUsers { get; set; }
        public ICollection<AnalyticalReportDevice> AnalyticalReportDevices { get; set; }
    }
}
