/*
 * Entity row pairing a Parameter with a Uom through ParameterId and ToUomId.
 */
namespace PharmaCommon.Models.Setting
{
    public class ParameterUom
    {
        public long Id { get; set; }
        public long? ParameterId { get; set; }
        public long? ToUomId { get; set; }
        public Parameter Parameters { get; set; }
        public Uom Uoms { get; set; }
    }
}
