/*
 * Entity row for a named parameter with a ParameterType, a FromUomId and a list of ParameterUom
 * rows; ManualDataMongoDbService treats ParameterTypeId 1 as digital.
 */
namespace PharmaCommon.Models.Setting
{
    public class Parameter
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? ParameterTypeId { get; set; }
        public long? FromUomId { get; set; }
        public string? Sn { get; set; }
        public ParameterType ParameterTypes { get; set; }
        public Uom Uoms { get; set; }
        public ICollection<ParameterUom> ParameterUoms { get; set; }
    }
}
