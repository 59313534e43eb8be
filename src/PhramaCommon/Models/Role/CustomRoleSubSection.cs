namespace PhramaCommon.Models.Role
{
    public class CustomRoleSubSection
    {
        public long Id { get; set; }
        public long? CustomRoleId { get; set; }
        public long RoleSubSectionId { get; set; }
    }
}
