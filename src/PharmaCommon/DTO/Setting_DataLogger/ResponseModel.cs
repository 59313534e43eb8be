namespace PharmaCommon.DTO.Setting_DataLogger
{
    /// <summary>
    /// The only constructor always sets Succeeded to true. Failure must be set afterwards.
    /// </summary>
    public class ResponseModel<T>
    {
        public ResponseModel(T data)
        {
            Succeeded = true;
            Data = data;
        }

        public bool Succeeded { get; set; }
        public T? Data { get; set; }
    }
}
