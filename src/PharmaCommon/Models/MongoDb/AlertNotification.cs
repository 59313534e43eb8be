using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb
{
    [BsonIgnoreExtraElements]
    public class AlertNotification
    {
        public ObjectId Id { get; set; }
        public long? AlertActionId { get; set; }
        public DateTime? GeneratedDateTime { get; set; }
        public string? ThresholdValue { get; set; }
    }
}
