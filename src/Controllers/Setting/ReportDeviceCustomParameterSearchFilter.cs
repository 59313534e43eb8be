namespace PharmaApi.Controllers.Setting
{
    /// <summary>
    /// One page of ids picked by ReportController's report device custom parameter list, with the request's search and sort values.
    /// </summary>
    public class ReportDeviceCustomParameterSearchFilter
    {
        public string GlobalSearch { get; set; }
        public string SortBy { get; set; }
        public bool SortDesc { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public List<long> Ids { get; set; }
    }
}
