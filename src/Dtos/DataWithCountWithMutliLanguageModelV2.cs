namespace PharmaApi.Dtos
{
    /// <summary>
    /// Count is nullable, for replies that carry no total.
    /// </summary>
    public class DataWithCountWithMutliLanguageModelV2<T>
    {
        public string Code { get; set; }
        public int? Count { get; set; }
        public T Data { get; set; }
    }
}
