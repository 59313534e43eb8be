/*
 * Entity row linking a from Uom and a to Uom with optional base and conversion rates, an additive
 * inverse flag and an expression string; it also holds a ParentUomId and a reference to another
 * UomConversion.
 */
namespace PharmaCommon.Models.Setting
{
    public class UomConversion
    {
        public long Id { get; set; }
        public long? ParentUomId { get; set; }
        public long? FromUomId { get; set; }
        public long? ToUomId { get; set; }
        public double? BaseRate { get; set; }
        public double? ConversionRate { get; set; }
        public bool? IsAdditiveInverse { get; set; }
        public string? Expression { get; set; }
        public Uom FromUoms { get; set; }
        public Uom ToUoms { get; set; }
        public UomConversion ParentUomConversions { get; set; }
    }
}
