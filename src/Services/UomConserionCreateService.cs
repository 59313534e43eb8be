namespace PharmaApi.Services
{
    public class UomConserionCreateService
    {
        public void Action(long? FromUomId, long?[] ToUomIds)
        {
            throw new NotImplementedException();
        }
    }
}
