using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb.DeviceCustomParamter
{
    [BsonIgnoreExtraElements]
    public class CustomParameterYearly
    {
        public ObjectId Id { get; set; }
        public long DeviceCustomParameterId { get; set; }
        public int? Year { get; set; }
        public long? Count { get; set; }
        public double? Sum { get; set; }
        public double? Avg { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Variance { get; set; }
        public double? StandardDeviation { get; set; }
    }
}
