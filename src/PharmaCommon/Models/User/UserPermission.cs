namespace PharmaCommon.Models.User
{
    /// <summary>
    /// A named permission held by one user.
    /// </summary>
    public class UserPermission
    {
        public long Id { get; set; }
        public string ApplicationUserId { get; set; }
        public long? PermissionId { get; set; }
        public Permission Permissions { get; set; }
    }
}
