using PharmaCommon.Data;
using PharmaCommon.Models.User;

namespace PharmaApi.Services
{
    /// <summary>
    /// What a signed-in user may do: the Identity role and the RoleSubSectionAction ids granted
    /// through the custom roles assigned to the user.
    /// </summary>
    public class UserCustomRoleIdsGetService
    {
        private readonly ApplicationDbContext context;

        public UserCustomRoleIdsGetService(ApplicationDbContext context)
        {
            this.context = context;
        }

        public string? GetRole(string? usersID)
        {
            return (from userRole in context.UserRoles
                    join role in context.Roles on userRole.RoleId equals role.Id
                    where userRole.UserId == usersID
                    select role.Name).FirstOrDefault();
        }

        public List<long> GetActionIds(string? usersID)
        {
            return (from userCustomRole in context.UserCustomRoles
                    join action in context.CustomRoleSubSectionActions on userCustomRole.CustomRoleId equals action.CustomRoleId
                    where userCustomRole.ApplicationUserId == usersID
                    select action.RoleSubSectionActionId).Distinct().ToList();
        }

        public ApplicationUser? GetApplicationUser(string? usersID)
        {
            return context.ApplicationUsers.FirstOrDefault(x => x.Id == usersID);
        }
    }
}
