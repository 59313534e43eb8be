namespace PhramaCommon.Models.Role
{
    public class RoleAction
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
