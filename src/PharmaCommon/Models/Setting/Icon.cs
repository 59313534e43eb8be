/*
 * Entity row for a named icon with a color and an image, both strings.
 */
namespace PharmaCommon.Models.Setting
{
    public class Icon
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public string Image { get; set; }
    }
}
