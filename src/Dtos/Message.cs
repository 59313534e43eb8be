namespace PharmaApi.Dtos
{
    /// <summary>
    /// Code and description pair, with their types chosen by each caller.
    /// </summary>
    public class Message<T1, T2>
    {
        public Message(T1 code, T2 description)
        {
            Code = code;
            Description = description;
        }

        public T1 Code { get; set; }
        public T2 Description { get; set; }
    }
}
