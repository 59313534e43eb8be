namespace PhramaCommon.Models.Role
{
    public class CustomRoleMainSection
    {
        public long Id { get; set; }
        public long? CustomRoleId { get; set; }
        public long RoleMainSectionId { get; set; }
    }
}
