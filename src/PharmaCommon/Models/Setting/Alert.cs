namespace PharmaCommon.Models.Setting
{
    public class Alert
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
    }
}
