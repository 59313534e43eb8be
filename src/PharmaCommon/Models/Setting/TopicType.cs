/*
 * Named topic type, referred to by DeviceParameter through TopicTypeId.
 */
namespace PharmaCommon.Models.Setting
{
    public class TopicType
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
