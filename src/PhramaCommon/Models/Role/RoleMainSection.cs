namespace PhramaCommon.Models.Role
{
    public class RoleMainSection
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public ICollection<RoleSubSection> RoleSubSections { get; set; }
    }
}
