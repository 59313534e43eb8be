namespace PharmaCommon.Models.Setting
{
    public class CustomParameter
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public long? UomId { get; set; }
        public DateTime? CreatedDatetime { get; set; }
        public Uom Uoms { get; set; }
    }
}
