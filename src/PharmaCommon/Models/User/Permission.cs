/*
 * Named permission; PermissionCheck holds the names that permission checks look up.
 */
namespace PharmaCommon.Models.User
{
    public class Permission
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
