/*
 * Entity row linking a Device to a Parameter, with an optional Uom, publish and subscribe topic
 * names and a TopicType; each link is held both as an id and as a reference property.
 */
namespace PharmaCommon.Models.Setting
{
    public class DeviceParameter
    {
        public long Id { get; set; }
        public long? DeviceId { get; set; }
        public string Name { get; set; }
        public long? ParameterId { get; set; }
        public long? UomId { get; set; }
        public string? PublishTopicName { get; set; }
        public string? SubscribeTopicName { get; set; }
        public long? TopicTypeId { get; set; }
        public Device Devices { get; set; }
        public Parameter Parameters { get; set; }
        public Uom Uoms { get; set; }
        public TopicType TopicTypes { get; set; }
    }
}
