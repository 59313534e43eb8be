namespace PharmaCommon.Models.Setting
{
    public class CustomParameter
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public long? UomId { get; set; }
        // Set when a row is created; the stored values are recomputed from this time on.
        public DateTime? CreatedDatetime { get; set; } = DateTime.Now;
        public Uom Uoms { get; set; }
    }
}
