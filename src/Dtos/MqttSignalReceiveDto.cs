/*
 * Declares an empty signal payload type with no properties or validation.
 */
namespace PharmaApi.Dtos
{
    public class MqttSignalReceiveDto
    {
        public MqttSignalReceiveDto() { }
    }
}
