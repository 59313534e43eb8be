namespace PharmaApi.Dtos
{
    /// <summary>
    /// Shares its name with the two-argument Message. The number of type arguments tells them
    /// apart.
    /// </summary>
    public class Message<T1, T2, T3>
    {
        public Message(T1 code, T2 count, T3 data)
        {
            Code = code;
            Count = count;
            Data = data;
        }

        public T1 Code { get; set; }
        public T2 Count { get; set; }
        public T3 Data { get; set; }
    }
}
