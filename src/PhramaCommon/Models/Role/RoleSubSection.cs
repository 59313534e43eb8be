namespace PhramaCommon.Models.Role
{
    public class RoleSubSection
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long RoleMainSectionId { get; set; }
        public ICollection<RoleSubSectionAction> RoleSubSectionActions { get; set; }
    }
}
