/*
 * Named parameter type; ManualDataMongoDbService treats the type with id 1 as digital.
 */
namespace PharmaCommon.Models.Setting
{
    public class ParameterType
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
