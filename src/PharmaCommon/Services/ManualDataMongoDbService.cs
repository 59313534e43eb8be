using MongoDB.Driver;
using PharmaCommon.Data;

namespace PharmaCommon.Services
{
    public class ManualDataMongoDbService
    {
        private readonly IMongoDatabase database;
        private readonly ApplicationDbContext context;

        public ManualDataMongoDbService(IMongoDatabase database, ApplicationDbContext context)
        {
            this.database = database;
            this.context = context;
        }

        public Task DigitalMqttReceive(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AnalogMqttReceive(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task DigitalCurrentParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AnalogCurrentParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task HourlyAnalogParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task DailyAnalogParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task MonthlyAnalogParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task YearlyAnalogParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task HourlyDigitalParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task DailyDigitalParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task MonthlyDigitalParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task YearlyDigitalParameter(long DeviceParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AddCurrentCustomParameterData(long DeviceCustomParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AddHourlyCustomParameterData(long DeviceCustomParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AddDailyCustomParameterData(long DeviceCustomParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AddMonthlyCustomParameterData(long DeviceCustomParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AddYearlyCustomParameterData(long DeviceCustomParameterId)
        {
            throw new NotImplementedException();
        }

        public Task AddPredictionHourlyParameterData()
        {
            throw new NotImplementedException();
        }
    }
}
