namespace PharmaCommon.Models.Log
{
    public class EntityOperationsLog
    {
        public long Id { get; set; }
        public string EntityName { get; set; }
        public string? EntityKey { get; set; }
        public string Operation { get; set; }
        public string? Values { get; set; }
        public DateTime OperationDateTime { get; set; }
    }
}
