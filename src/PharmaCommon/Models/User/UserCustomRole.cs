/*
 * Entity row assigning a CustomRole to an ApplicationUser, keeping the user's string id and the
 * role's id alongside both references.
 */
using PhramaCommon.Models.Role;

namespace PharmaCommon.Models.User
{
    public class UserCustomRole
    {
        public long Id { get; set; }
        public string ApplicationUserId { get; set; }
        public long? CustomRoleId { get; set; }
        public CustomRole CustomRoles { get; set; }
        public ApplicationUser ApplicationUsers { get; set; }
    }
}
