namespace PhramaCommon.Models.Role
{
    public class CustomRole
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public ICollection<CustomRoleMainSection> CustomRoleMainSections { get; set; }
        public ICollection<CustomRoleSubSection> CustomRoleSubSections { get; set; }
        public ICollection<CustomRoleSubSectionAction> CustomRoleSubSectionActions { get; set; }
    }
}
