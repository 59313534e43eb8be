using PharmaCommon.Models.Setting;

namespace PharmaCommon.Models.Reporting
{
    public class ReportDeviceParameterUom
    {
        public long Id { get; set; }
        public long? ReportDeviceParameterId { get; set; }
        public long? DeviceParameterUomId { get; set; }
        public Uom Uoms { get; set; }
    }
}
