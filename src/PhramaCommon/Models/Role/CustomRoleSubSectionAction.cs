namespace PhramaCommon.Models.Role
{
    public class CustomRoleSubSectionAction
    {
        public long Id { get; set; }
        public long? CustomRoleId { get; set; }
        public long RoleSubSectionActionId { get; set; }
    }
}
