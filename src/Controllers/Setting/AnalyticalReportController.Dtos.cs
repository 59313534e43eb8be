/*
 * Defines the data shapes the analytical report controller works with, as nested classes that have
 * only auto-properties and no logic. They fall into three groups. The first is id-only selections
 * of device parameters and custom parameters. The second is per-device series of (x, y) points for
 * graphs and predictions. The third is per-date results, either as a nested tree or as flat rows
 * of raw values and aggregate statistics. Every property is nullable and none has an initializer,
 * so a new instance holds null lists rather than empty ones, and readers must check before
 * iterating.
 */
namespace PharmaApi.Controllers.Setting;

public partial class AnalyticalReportController
{
    #region Analytical Report For Statistics For Parameters LIVE
    /// <summary>
    /// Holds only a list of parameter id and unit id pairs, which is the same shape as LiveRawData,
    /// so the two differ only by type name.
    /// </summary>
    public class LiveStatisticsForDeviceParameters
    {
        public List<AnalyticalReportLiveDeviceParameters>? AnalyticalReportLiveDeviceParameters { get; set; }
    }
    #endregion

    #region Analytical Report For Statistics For Custom Parameters
    /// <summary>
    /// The list items carry only a custom parameter id with no unit id, unlike the pairs in
    /// LiveStatisticsForDeviceParameters.
    /// </summary>
    public class LiveStatisticsForDeviceCustomParameters
    {
        public List<AnalyticalReportLiveDeviceCustomParameters>? AnalyticalReportLiveDeviceCustomParameters { get; set; }
    }
    #endregion

    #region Analytical Report Live Raw Data
    /// <summary>
    /// Shares its item type with LiveStatisticsForDeviceParameters, so any change to
    /// AnalyticalReportLiveDeviceParameters reshapes both.
    /// </summary>
    public class LiveRawData
    {
        public List<AnalyticalReportLiveDeviceParameters>? AnalyticalReportLiveDeviceParameters { get; set; }
    }
    #endregion

    #region Analytical Report Graph For Device Parameters
    public class AnalyticalReportGraphForDeviceParameters
    {
        public List<AnalyticalReportGraphDataForDeviceParameters>? AnalyticalReportGraphDataForDeviceParameters { get; set; }
    }
    /// <summary>
    /// One series per device and parameter. The identity and unit fields sit flat on the series and
    /// the points hang below it, so several devices or parameters mean several entries in the
    /// parent list.
    /// </summary>
    public class AnalyticalReportGraphDataForDeviceParameters
    {
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public long? DeviceParameterId { get; set; }
        public string? DeviceParameterName { get; set; }
        public long? DeviceParameterUomId { get; set; }
        public string? DeviceParameterUomName { get; set; }
        public string? DeviceParameterUomSymbol { get; set; }
        public List<AnalyticalReportGraphDataValueForDeviceParameters>? AnalyticalReportGraphDataValueForDeviceParameters { get; set; }
    }
    /// <summary>
    /// A single point where x is a long and y a double. Either can be null, so a point may exist
    /// without a value.
    /// </summary>
    public class AnalyticalReportGraphDataValueForDeviceParameters
    {
        public long? x { get; set; }
        public double? y { get; set; }
    }
    #endregion

    #region Analytical Report Prediction For Statistics For Parameters
    /// <summary>
    /// The prediction types repeat the graph types field for field. Because they are separate
    /// classes, a change to one family does not carry over to the other.
    /// </summary>
    public class PredictionAnalyticalReportGraphForDeviceParameters
    {
        public List<PredictionAnalyticalReportGraphDataForDeviceParameters>? PredictionAnalyticalReportGraphDataForDeviceParameters { get; set; }
    }
    public class PredictionAnalyticalReportGraphDataForDeviceParameters
    {
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public long? DeviceParameterId { get; set; }
        public string? DeviceParameterName { get; set; }
        public long? DeviceParameterUomId { get; set; }
        public string? DeviceParameterUomName { get; set; }
        public string? DeviceParameterUomSymbol { get; set; }
        public List<PredictionAnalyticalReportGraphDataValueForDeviceParameters>? PredictionAnalyticalReportGraphDataValueForDeviceParameters { get; set; }
    }
    public class PredictionAnalyticalReportGraphDataValueForDeviceParameters
    {
        public long? x { get; set; }
        public double? y { get; set; }
    }
    #endregion

    #region Analytical Report Graph For Device Custom Parameters
    public class AnalyticalReportGraphForDeviceCustomParameters
    {
        public List<AnalyticalReportGraphDataForDeviceCustomParameters>? AnalyticalReportGraphDataForDeviceCustomParameters { get; set; }
    }
    /// <summary>
    /// Same layout as the standard graph series, with each parameter field renamed with the Custom
    /// prefix.
    /// </summary>
    public class AnalyticalReportGraphDataForDeviceCustomParameters
    {
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public string? DeviceCustomParameterName { get; set; }
        public long? DeviceCustomParameterUomId { get; set; }
        public string? DeviceCustomParameterUomName { get; set; }
        public string? DeviceCustomParameterUomSymbol { get; set; }
        public List<AnalyticalReportGraphDataValueForDeviceCustomParameters>? AnalyticalReportGraphDataValueForDeviceCustomParameters { get; set; }
    }
    public class AnalyticalReportGraphDataValueForDeviceCustomParameters
    {
        public long? x { get; set; }
        public double? y { get; set; }
    }

    #endregion

    #region Analytical Report For Statistics For Parameters
    /// <summary>
    /// Root of a tree with one entry per DateTime, where each entry lists devices, each device
    /// lists parameters, and each parameter has one unit object holding the value. For example, 2
    /// dates with 3 devices each and 2 parameters per device give 12 Value fields under 2 root
    /// objects. DateTime is a long here, not a System.DateTime.
    /// </summary>
    public class AnalyticalReportDateForParameter
    {
        public long? DateTime { get; set; }
        public List<AnalyticalReportDevicesForParameter>? AnalyticalReportDevicesForParameter { get; set; }
    }
    public class AnalyticalReportDevicesForParameter
    {
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public List<AnalyticalReportDeviceParameters>? AnalyticalReportDeviceParameters { get; set; }
    }
    public class AnalyticalReportDeviceParameters
    {
        public long? DeviceParameterId { get; set; }
        public string? DeviceParameterName { get; set; }
        /// <summary>
        /// Unit and value are held in one object rather than a list, so each parameter under a
        /// device at a given date carries at most one value.
        /// </summary>
        public AnalyticalReportDeviceParameterUom? AnalyticalReportDeviceParameterUom { get; set; }
    }
    public class AnalyticalReportDeviceParameterUom
    {
        public long? DeviceParameterUomId { get; set; }
        public string? DeviceParameterUomName { get; set; }
        public string? DeviceParameterUomSymbol { get; set; }
        public double? Value { get; set; }
    }
    #endregion

    #region Analytical Report For Statistics For Custom Parameters
    /// <summary>
    /// Mirrors AnalyticalReportDateForParameter for custom parameters, with the same date, device,
    /// parameter and unit nesting.
    /// </summary>
    public class AnalyticalReportDateForCustomParameter
    {
        public long? DateTime { get; set; }
        public List<AnalyticalReportDevicesForCustomParameter>? AnalyticalReportDevicesForCustomParameter { get; set; }
    }
    public class AnalyticalReportDevicesForCustomParameter
    {
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public List<AnalyticalReportDeviceCustomParameters>? AnalyticalReportDeviceCustomParameters { get; set; }
    }
    public class AnalyticalReportDeviceCustomParameters
    {
        public long? DeviceCustomParameterId { get; set; }
        public string? DeviceCustomParameterName { get; set; }
        /// <summary>
        /// As with standard parameters, a single unit object rather than a list limits each custom
        /// parameter to one value per device and date.
        /// </summary>
        public AnalyticalReportDeviceCustomParameterUom? AnalyticalReportDeviceCustomParameterUom { get; set; }
    }
    public class AnalyticalReportDeviceCustomParameterUom
    {
        public long? DeviceCustomParameterUomId { get; set; }
        public string? DeviceCustomParameterUomName { get; set; }
        public string? DeviceCustomParameterUomSymbol { get; set; }
        public double? Value { get; set; }
    }
    #endregion

    #region Analytical Report For Statistics For Parameters
    /// <summary>
    /// Selection tree with devices at the top, each listing parameter id and unit id pairs. It
    /// holds no names or values, unlike the date tree above.
    /// </summary>
    public class AnalyticalReportLiveDataForParameter
    {
        public List<AnalyticalReportLiveDevicesForParameter>? AnalyticalReportLiveDevicesForParameter { get; set; }
    }
    public class AnalyticalReportLiveDevicesForParameter
    {
        public long? DeviceId { get; set; }
        public List<AnalyticalReportLiveDeviceParameters>? AnalyticalReportLiveDeviceParameters { get; set; }
    }

    /// <summary>
    /// Used by LiveStatisticsForDeviceParameters, LiveRawData and
    /// AnalyticalReportLiveDevicesForParameter, so a change here alters all three.
    /// </summary>
    public class AnalyticalReportLiveDeviceParameters
    {
        public long? DeviceParameterId { get; set; }
        public long? DeviceParameterUomId { get; set; }
    }
    #endregion

    #region Analytical Report For Statistics For Custom Parameters
    public class AnalyticalReportLiveDataForCustomParameter
    {
        public List<AnalyticalReportLiveDevicesForCustomParameter>? AnalyticalReportLiveDevicesForCustomParameter { get; set; }
    }
    public class AnalyticalReportLiveDevicesForCustomParameter
    {
        public long? DeviceId { get; set; }
        public List<AnalyticalReportLiveDeviceCustomParameters>? AnalyticalReportLiveDeviceCustomParameters { get; set; }
    }
    /// <summary>
    /// Carries only the custom parameter id with no unit id, unlike its standard counterpart
    /// AnalyticalReportLiveDeviceParameters.
    /// </summary>
    public class AnalyticalReportLiveDeviceCustomParameters
    {
        public long? DeviceCustomParameterId { get; set; }
    }
    #endregion

    #region Analytical Report Raw Data
    /// <summary>
    /// Flat row that repeats the device, parameter and unit fields on every record.
    /// </summary>
    public class RawData
    {
        public long? DateTime { get; set; }
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public long? DeviceParameterId { get; set; }
        public string? DeviceParameterName { get; set; }
        public long? DeviceParameterUomId { get; set; }
        public string? DeviceParameterUomName { get; set; }
        public string? DeviceParameterUomSymbol { get; set; }
        /// <summary>
        /// Value is a string here, while the tree and graph types use double, so moving data
        /// between them means parsing or formatting.
        /// </summary>
        public string? Value { get; set; }
    }
    #endregion

    #region Analytical Report For Statistics For Parameters
    /// <summary>
    /// One flat row of aggregates for a date, device and parameter. Count is a long and the other
    /// aggregates are doubles.
    /// </summary>
    public class StatisticsForParameters
    {
        public long? DateTime { get; set; }
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public long? DeviceParameterId { get; set; }
        public string? DeviceParameterName { get; set; }
        public long? DeviceParameterUomId { get; set; }
        public string? DeviceParameterUomName { get; set; }
        public string? DeviceParameterUomSymbol { get; set; }
        /// <summary>
        /// Nothing here computes or links the aggregates, so relations such as Average being Sum
        /// divided by Count (a Count of 4 with a Sum of 10 gives 2.5) hold only if the code that
        /// fills the row keeps them.
        /// </summary>
        public long? Count { get; set; }
        public double? Sum { get; set; }
        public double? Average { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Variance { get; set; }
        public double? StandardDeviation { get; set; }
    }
    #endregion

    #region Analytical Report For Statistics For Custom Parameters
    /// <summary>
    /// Counterpart of StatisticsForParameters for custom parameters, with the same aggregate fields
    /// and types under Custom-prefixed identity fields.
    /// </summary>
    public class StatisticsForCustomParameters
    {
        public long? DateTime { get; set; }
        public long? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public string? DeviceCustomParameterName { get; set; }
        public long? DeviceCustomParameterUomId { get; set; }
        public string? DeviceCustomParameterUomName { get; set; }
        public string? DeviceCustomParameterUomSymbol { get; set; }
        public long? Count { get; set; }
        public double? Sum { get; set; }
        public double? Average { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Variance { get; set; }
        public double? StandardDeviation { get; set; }
    }
    #endregion

}
