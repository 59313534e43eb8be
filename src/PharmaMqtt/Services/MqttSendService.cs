namespace PharmaMqtt.Services
{
    public class MqttSendService
    {
        public void Publish(long? deviceParameterId, string? value, long? dateTime)
        {
            throw new NotImplementedException();
        }
    }
}
