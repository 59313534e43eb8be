namespace PhramaCommon.Models.Role
{
    public class RoleSubSectionAction
    {
        public long Id { get; set; }
        public long RoleSubSectionId { get; set; }
        public long RoleActionId { get; set; }
        public RoleAction RoleActions { get; set; }
    }
}
