using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb.DeviceParamter
{
    [BsonIgnoreExtraElements]
    public class CurrentValue
    {
        public ObjectId Id { get; set; }
        public long DeviceParameterId { get; set; }
        public string? Value { get; set; }
        public DateTime? DateTime { get; set; }
    }
}
