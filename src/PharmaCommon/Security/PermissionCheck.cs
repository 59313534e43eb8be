namespace PharmaCommon.Security
{
    /// <summary>
    /// Names of the Permission rows that the permission checks look up.
    /// </summary>
    public static class PermissionCheck
    {
        public const string ProcessDashboardCreate = "ProcessDashboardCreate";
        public const string ProcessDashboardUpdate = "ProcessDashboardUpdate";
    }
}
