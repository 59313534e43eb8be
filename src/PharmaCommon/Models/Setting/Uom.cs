/*
 * Named Uom with a symbol, referred to by parameters and conversions.
 */
namespace PharmaCommon.Models.Setting
{
    public class Uom
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
    }
}
