using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb.DeviceCustomParamter
{
    [BsonIgnoreExtraElements]
    public class CustomParameterCurrent
    {
        public ObjectId Id { get; set; }
        public long DeviceCustomParameterId { get; set; }
        public string? Value { get; set; }
        public DateTime? DateTime { get; set; }
    }
}
