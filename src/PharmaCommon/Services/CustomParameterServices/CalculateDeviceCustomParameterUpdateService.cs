namespace PharmaCommon.Services.CustomParameterServices
{
    public class CalculateDeviceCustomParameterUpdateService
    {
        public void Calculate(long customParameterId, DateTime? createdDatetime)
        {
            throw new NotImplementedException();
        }
    }
}
