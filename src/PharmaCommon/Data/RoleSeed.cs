using Microsoft.EntityFrameworkCore;
using PhramaCommon.Models.Role;

namespace PharmaCommon.Data
{
    /// <summary>
    /// The permission tree. Each RoleSubSectionAction id is the action id the controllers check
    /// (for example 13 = list units), so the ids are fixed here.
    /// </summary>
    public static class RoleSeed
    {
        /// <summary>
        /// RoleAction ids are position + 1: List is 1, Manage Report Devices is 12, Logout is 14.
        /// Reordering changes every id.
        /// </summary>
        private static readonly string[] Actions = { "List", "Create", "Update", "Delete", "View", "Read Data", "Alert Action List", "Send Signal", "Live Data", "Historical Data", "Manage Parameters", "Manage Report Devices", "Assign Dashboards And Roles", "Logout" };

        /// <summary>
        /// RoleMainSection ids are position + 1, which the MainSectionId values below depend on.
        /// </summary>
        private static readonly string[] MainSections = { "Dashboards", "Reports", "Configuration", "Report Setting", "Dashboard Setting", "User Management" };

        // Sub section id, main section id, name, then pairs of (action id checked by the code, RoleAction id).
        private static readonly (long Id, long MainSectionId, string Name, long[] Links)[] SubSections =
        {
            (1, 1, "Real Dashboard", new long[] { 1, 1, 2, 7, 3, 6 }),
            (2, 1, "Process Dashboard", new long[] { 4, 1, 5, 6, 6, 8 }),
            (3, 2, "Report", new long[] { 7, 1, 8, 9, 9, 10 }),
            (4, 2, "Analytical Report", new long[] { 10, 1, 11, 9, 12, 10 }),
            (5, 3, "Uom", Crud(13)),
            (6, 3, "Uom Conversion", Crud(18)),
            (7, 3, "Parameter", Crud(23)),
            (8, 3, "Custom Parameter", Crud(28)),
            (9, 3, "Broker", Crud(33)),
            (10, 3, "Device", Crud(38, 43, 11)),
            (11, 3, "Group", Crud(44)),
            (12, 3, "Alert", Crud(49)),
            (13, 3, "Alert Action", Crud(54)),
            (14, 3, "Icon", Crud(59)),
            (15, 3, "Device Map", Crud(98)),
            (16, 4, "Report", Crud(64, 69, 12)),
            (17, 4, "Analytical Report", Crud(70, 75, 12)),
            (18, 5, "Process Dashboard", Crud(76)),
            (19, 5, "Real Dashboard", Crud(81)),
            (20, 6, "Custom Role", Crud(86)),
            (21, 6, "Application User", Crud(91, 96, 13)),
            (22, 6, "Account", new long[] { 103, 14 }),
        };

        // List, Create, Update, Delete and View at five consecutive ids, then an optional extra action.
        private static long[] Crud(long first, params long[] extra)
        {
            // Example: Crud(13) gives 13,1, 14,2, 15,3, 16,4, 17,5. Crud(64, 69, 12) adds 69,12,
            // linking action 69 to Manage Report Devices.
            var links = new List<long>();
            for (long i = 0; i < 5; i++)
            {
                links.Add(first + i);
                links.Add(i + 1);
            }
            links.AddRange(extra);
            return links.ToArray();
        }

        public static void Apply(ModelBuilder builder)
        {
            builder.Entity<RoleAction>().HasData(Actions.Select((name, i) => new RoleAction { Id = i + 1, Name = name }));
            builder.Entity<RoleMainSection>().HasData(MainSections.Select((name, i) => new RoleMainSection { Id = i + 1, Name = name }));
            builder.Entity<RoleSubSection>().HasData(SubSections.Select(x => new RoleSubSection { Id = x.Id, RoleMainSectionId = x.MainSectionId, Name = x.Name }));
            // Each pair becomes one row keyed by its first value. An odd-length array makes
            // link[1] throw, and a repeated first value across sub sections breaks seeding.
            builder.Entity<RoleSubSectionAction>().HasData(SubSections.SelectMany(x => x.Links.Chunk(2).Select(link => new RoleSubSectionAction { Id = link[0], RoleSubSectionId = x.Id, RoleActionId = link[1] })));
        }
    }
}
