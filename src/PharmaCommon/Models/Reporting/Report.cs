using PharmaCommon.Models.User;

namespace PharmaCommon.Models.Reporting
{
    public class Report
    {
        public long Id { get; set; }
        public string? ApplicationUserId { get; set; }
        public string? Name { get; set; }
        public ApplicationUser ApplicationUsers { get; set; }
        public ICollection<ReportDevice> ReportDevices { get; set; }
    }
}
