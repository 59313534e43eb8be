using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PharmaCommon.Models.AnalyticalReporting;
using PharmaCommon.Models.Dashboard;
using PharmaCommon.Models.Dashboard.ProcessDashboard;
using PharmaCommon.Models.Log;
using PharmaCommon.Models.Reporting;
using PharmaCommon.Models.Setting;
using PharmaCommon.Models.User;
using PharmaCommon.Security;
using PhramaCommon.Models.Role;

namespace PharmaCommon.Data
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Same table as the Users set inherited from IdentityDbContext.
        /// </summary>
        public DbSet<ApplicationUser> ApplicationUsers => Set<ApplicationUser>();
        public DbSet<UserCustomRole> UserCustomRoles { get; set; }
        public DbSet<CustomRole> CustomRoles { get; set; }
        public DbSet<CustomRoleMainSection> CustomRoleMainSections { get; set; }
        public DbSet<CustomRoleSubSection> CustomRoleSubSections { get; set; }
        public DbSet<CustomRoleSubSectionAction> CustomRoleSubSectionActions { get; set; }
        public DbSet<RoleMainSection> RoleMainSections { get; set; }
        public DbSet<RoleSubSection> RoleSubSections { get; set; }
        public DbSet<RoleAction> RoleActions { get; set; }
        public DbSet<RoleSubSectionAction> RoleSubSectionActions { get; set; }
        public DbSet<EntityOperationsLog> EntityOperationsLogs { get; set; }

        public DbSet<Uom> Uoms { get; set; }
        public DbSet<UomConversion> UomConversions { get; set; }
        public DbSet<Parameter> Parameters { get; set; }
        public DbSet<ParameterType> ParameterTypes { get; set; }
        public DbSet<ParameterUom> ParameterUoms { get; set; }
        public DbSet<Device> Devices { get; set; }
        public DbSet<DeviceParameter> DeviceParameters { get; set; }
        /// <summary>
        /// A second accessor for the same set as DeviceParameters. Both query one table.
        /// </summary>
        public DbSet<DeviceParameter> DevicesParameters => Set<DeviceParameter>();
        public DbSet<DeviceCustomParameter> DeviceCustomParameters { get; set; }
        public DbSet<CustomParameter> CustomParameters { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<Icon> Icons { get; set; }
        public DbSet<Broker> Brokers { get; set; }
        public DbSet<TopicType> TopicTypes { get; set; }
        public DbSet<DeviceMap> DeviceMaps { get; set; }
        public DbSet<Alert> Alerts { get; set; }
        public DbSet<AlertAction> AlertActions { get; set; }
        public DbSet<ForecastingModel> ForecastingModels { get; set; }
        public DbSet<PredictionModel> PredictionModels { get; set; }

        public DbSet<ProcessDashboard> ProcessDashboards { get; set; }
        public DbSet<ProcessDashboardDeviceParameter> ProcessDashboardDeviceParameters { get; set; }
        public DbSet<ProcessDashboardDeviceCustomParameter> ProcessDashboardDeviceCustomParameters { get; set; }
        public DbSet<RealDashboard> RealDashboards { get; set; }
        public DbSet<ApplicationUserProcessDashboard> ApplicationUserProcessDashboards { get; set; }
        public DbSet<ApplicationUserRealDashboard> ApplicationUserRealDashboards { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<UserPermission> UserPermissions { get; set; }

        public DbSet<Report> Reports { get; set; }
        public DbSet<ReportDevice> ReportDevices { get; set; }
        public DbSet<ReportDeviceParameter> ReportDeviceParameters { get; set; }
        public DbSet<ReportDeviceCustomParameter> ReportDeviceCustomParameters { get; set; }
        public DbSet<ReportDeviceParameterUom> ReportDeviceParameterUoms { get; set; }

        public DbSet<AnalyticalReport> AnalyticalReports { get; set; }
        public DbSet<AnalyticalReportDevice> AnalyticalReportDevices { get; set; }
        public DbSet<AnalyticalReportDeviceParameter> AnalyticalReportDeviceParameters { get; set; }
        public DbSet<AnalyticalReportDeviceCustomParameter> AnalyticalReportDeviceCustomParameters { get; set; }

        // Text compares and sorts without regard to case, as on the SQL Server the code was written for.
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Every string property becomes citext, so the database needs the extension declared
            // in OnModelCreating.
            configurationBuilder.Properties<string>().HaveColumnType("citext");
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Configures the Identity tables. It runs first so the mappings below apply on top of
            // it.
            base.OnModelCreating(builder);
            // Makes migrations create the citext extension before any citext column uses it.
            builder.HasPostgresExtension("citext");

            // Navigations whose name does not match their foreign key.
            builder.Entity<UomConversion>().HasOne(x => x.FromUoms).WithMany().HasForeignKey(x => x.FromUomId);
            builder.Entity<UomConversion>().HasOne(x => x.ToUoms).WithMany().HasForeignKey(x => x.ToUomId);
            builder.Entity<UomConversion>().HasOne(x => x.ParentUomConversions).WithMany().HasForeignKey(x => x.ParentUomId);
            // On Group, GroupId is the parent group's key. The group's own key is Id.
            builder.Entity<Group>().HasOne(x => x.ParentGroups).WithMany().HasForeignKey(x => x.GroupId);
            builder.Entity<Parameter>().HasOne(x => x.Uoms).WithMany().HasForeignKey(x => x.FromUomId);
            builder.Entity<ParameterUom>().HasOne(x => x.Uoms).WithMany().HasForeignKey(x => x.ToUomId);
            builder.Entity<ReportDeviceParameterUom>().HasOne(x => x.Uoms).WithMany().HasForeignKey(x => x.DeviceParameterUomId);
            // Deleting a custom role also deletes the user rows that point to it.
            builder.Entity<UserCustomRole>().HasOne(x => x.CustomRoles).WithMany().HasForeignKey(x => x.CustomRoleId).OnDelete(DeleteBehavior.Cascade);
            // The dashboard deletes remove the dashboards but not their assignments to users.
            builder.Entity<ApplicationUserProcessDashboard>().HasOne(x => x.ProcessDashboards).WithMany(x => x.ApplicationUserProcessDashboards).HasForeignKey(x => x.ProcessDashboardId).OnDelete(DeleteBehavior.Cascade);
            builder.Entity<ApplicationUserRealDashboard>().HasOne(x => x.RealDashboards).WithMany(x => x.ApplicationUserRealDashboards).HasForeignKey(x => x.RealDashboardId).OnDelete(DeleteBehavior.Cascade);

            // Lookup rows the code compares by id.
            builder.Entity<TopicType>().HasData(
                new TopicType { Id = 1, Name = "Publish" },
                new TopicType { Id = 2, Name = "Subscribe" },
                new TopicType { Id = 3, Name = "Publish And Subscribe" });
            // Seed rows need fixed keys. Changing an id or name here produces a migration that
            // updates the row.
            builder.Entity<ParameterType>().HasData(
                new ParameterType { Id = 1, Name = "Digital" },
                new ParameterType { Id = 2, Name = "Process" },
                new ParameterType { Id = 3, Name = "Variable" });
            // Seeds the role actions, sections and the links whose ids the controllers check, such
            // as 69.
            RoleSeed.Apply(builder);
            // Names come from PermissionCheck constants. Changing a constant changes the seeded
            // row in the next migration.
            builder.Entity<Permission>().HasData(
                new Permission { Id = 1, Name = PermissionCheck.ProcessDashboardCreate },
                new Permission { Id = 2, Name = PermissionCheck.ProcessDashboardUpdate });
        }
    }
}
