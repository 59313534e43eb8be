/*
 * Entity row for a named group that refers to another Group through GroupId and ParentGroups and
 * holds a collection of Devices.
 */
namespace PharmaCommon.Models.Setting
{
    public class Group
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? GroupId { get; set; }
        public Group ParentGroups { get; set; }
        public ICollection<Device> Devices { get; set; }
    }
}
