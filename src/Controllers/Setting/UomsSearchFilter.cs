namespace PharmaApi.Controllers.Setting
{
    /// <summary>
    /// One page of unit ids picked by ReportController's unit lists.
    /// </summary>
    public class UomsSearchFilter
    {
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public List<long> Ids { get; set; }
    }
}
