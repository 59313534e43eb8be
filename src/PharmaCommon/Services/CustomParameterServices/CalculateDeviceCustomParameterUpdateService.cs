using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.MongoDb.DeviceParamter;

namespace PharmaCommon.Services.CustomParameterServices
{
    // Recomputes the values stored in MongoDB for the device custom parameters built on one custom
    // parameter, after its expression or unit changed. The expression names device parameters by
    // id in braces ("{12}*{7}"). The current value is the expression over the device parameters'
    // current values. For every hour, day, month and year from the custom parameter's creation on
    // in which all of those device parameters have statistics, Combine gives the custom
    // parameter's. Expressions are evaluated with DataTable.Compute, as unit conversion
    // expressions are.
    public class CalculateDeviceCustomParameterUpdateService
    {
        private readonly ApplicationDbContext context;
        private readonly IMongoDatabase database;

        public CalculateDeviceCustomParameterUpdateService(ApplicationDbContext context, IMongoDatabase database)
        {
            this.context = context;
            this.database = database;
        }

        public void Calculate(long customParameterId, DateTime? createdDatetime)
        {
            var expression = context.CustomParameters.Where(x => x.Id == customParameterId).Select(x => x.Expression).FirstOrDefault();
            var DeviceCustomParameterIds = context.DeviceCustomParameters.Where(x => x.CustomParameterId == customParameterId).Select(x => x.Id).ToList();
            if (expression == null || !DeviceCustomParameterIds.Any())
            {
                return;
            }
            var DeviceParameterIds = DeviceParameterIdsOf(expression);
            var since = createdDatetime ?? DateTime.MinValue;
            var firstHour = new DateTime(since.Year, since.Month, since.Day, since.Hour, 0, 0);
            var firstDay = since.Date;
            var firstMonth = new DateTime(since.Year, since.Month, 1);
            var firstYear = new DateTime(since.Year, 1, 1);

            // Everything is computed before anything is written, so an expression that fails to
            // evaluate leaves the stored values as they were.
            var currentValues = database.GetCollection<CurrentValue>("CurrentValue").Find(x => DeviceParameterIds.Contains(x.DeviceParameterId)).ToList();
            var current = Evaluate(expression, DeviceParameterIds, id => currentValues.Where(x => x.DeviceParameterId == id).Select(x => x.Value == null ? (double?)null : double.Parse(x.Value, CultureInfo.InvariantCulture)).FirstOrDefault());

            var hourly = Combine(expression, DeviceParameterIds, firstHour, database.GetCollection<Hourly>("Hourly")
                .Find(x => DeviceParameterIds.Contains(x.DeviceParameterId) && x.Year >= since.Year).ToList()
                .Select(x => new Reading(x.DeviceParameterId, new DateTime(x.Year.Value, x.Month.Value, x.Day.Value, x.Hour.Value, 0, 0), new ParameterStatistics(x.Count, x.Avg, x.Min, x.Max))));
            var daily = Combine(expression, DeviceParameterIds, firstDay, database.GetCollection<Daily>("Daily")
                .Find(x => DeviceParameterIds.Contains(x.DeviceParameterId) && x.Year >= since.Year).ToList()
                .Select(x => new Reading(x.DeviceParameterId, new DateTime(x.Year.Value, x.Month.Value, x.Day.Value), new ParameterStatistics(x.Count, x.Avg, x.Min, x.Max))));
            var monthly = Combine(expression, DeviceParameterIds, firstMonth, database.GetCollection<Monthly>("Monthly")
                .Find(x => DeviceParameterIds.Contains(x.DeviceParameterId) && x.Year >= since.Year).ToList()
                .Select(x => new Reading(x.DeviceParameterId, new DateTime(x.Year.Value, x.Month.Value, 1), new ParameterStatistics(x.Count, x.Avg, x.Min, x.Max))));
            var yearly = Combine(expression, DeviceParameterIds, firstYear, database.GetCollection<Yearly>("Yearly")
                .Find(x => DeviceParameterIds.Contains(x.DeviceParameterId) && x.Year >= since.Year).ToList()
                .Select(x => new Reading(x.DeviceParameterId, new DateTime(x.Year.Value, 1, 1), new ParameterStatistics(x.Count, x.Avg, x.Min, x.Max))));

            var now = DateTime.Now;
            Save("CustomParameterCurrent", x => DeviceCustomParameterIds.Contains(x.DeviceCustomParameterId), x => true, x => x.Id,
                current == null ? new List<CustomParameterCurrent>() : DeviceCustomParameterIds.Select(id => new CustomParameterCurrent { DeviceCustomParameterId = id, Value = current.Value.ToString(CultureInfo.InvariantCulture), DateTime = now }).ToList());
            Save("CustomParameterHourly", x => DeviceCustomParameterIds.Contains(x.DeviceCustomParameterId) && x.Year >= since.Year,
                x => new DateTime(x.Year.Value, x.Month.Value, x.Day.Value, x.Hour.Value, 0, 0) >= firstHour, x => x.Id,
                DeviceCustomParameterIds.SelectMany(id => hourly.Select(s => new CustomParameterHourly { DeviceCustomParameterId = id, Year = s.Period.Year, Month = s.Period.Month, Day = s.Period.Day, Hour = s.Period.Hour, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max })).ToList());
            Save("CustomParameterDaily", x => DeviceCustomParameterIds.Contains(x.DeviceCustomParameterId) && x.Year >= since.Year,
                x => new DateTime(x.Year.Value, x.Month.Value, x.Day.Value) >= firstDay, x => x.Id,
                DeviceCustomParameterIds.SelectMany(id => daily.Select(s => new CustomParameterDaily { DeviceCustomParameterId = id, Year = s.Period.Year, Month = s.Period.Month, Day = s.Period.Day, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max })).ToList());
            Save("CustomParameterMonthly", x => DeviceCustomParameterIds.Contains(x.DeviceCustomParameterId) && x.Year >= since.Year,
                x => new DateTime(x.Year.Value, x.Month.Value, 1) >= firstMonth, x => x.Id,
                DeviceCustomParameterIds.SelectMany(id => monthly.Select(s => new CustomParameterMonthly { DeviceCustomParameterId = id, Year = s.Period.Year, Month = s.Period.Month, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max })).ToList());
            Save("CustomParameterYearly", x => DeviceCustomParameterIds.Contains(x.DeviceCustomParameterId) && x.Year >= since.Year,
                x => true, x => x.Id,
                DeviceCustomParameterIds.SelectMany(id => yearly.Select(s => new CustomParameterYearly { DeviceCustomParameterId = id, Year = s.Period.Year, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max })).ToList());
        }

        // The statistics of a device parameter or a custom parameter in one period.
        public record ParameterStatistics(long? Count, double? Avg, double? Min, double? Max);

        // The statistics of one device parameter in the period that starts at Period.
        private record Reading(long DeviceParameterId, DateTime Period, ParameterStatistics Statistics);

        // The custom parameter's statistics in the period that starts at Period.
        private record Result(DateTime Period, long? Count, double? Avg, double? Min, double? Max);

        // The custom parameter's statistics for each period from `first` on in which every device
        // parameter of the expression has statistics.
        private static List<Result> Combine(string expression, List<long> DeviceParameterIds, DateTime first, IEnumerable<Reading> readings)
        {
            var results = new List<Result>();
            foreach (var period in readings.Where(x => x.Period >= first).GroupBy(x => x.Period).OrderBy(x => x.Key))
            {
                var byId = period.GroupBy(x => x.DeviceParameterId).ToDictionary(x => x.Key, x => x.First());
                if (!DeviceParameterIds.All(byId.ContainsKey))
                {
                    continue;
                }
                var s = Combine(expression, DeviceParameterIds, id => byId[id].Statistics);
                results.Add(new Result(period.Key, s.Count, s.Avg, s.Min, s.Max));
            }
            return results;
        }

        // The custom parameter's statistics in a period from those of the device parameters of its
        // expression there: the average is the expression over their averages; the minimum and
        // maximum are the smallest and largest value of the expression over every choice of each
        // device parameter's minimum or maximum; the count is the smallest count. The sum is
        // average times count.
        public static ParameterStatistics Combine(string expression, List<long> DeviceParameterIds, Func<long, ParameterStatistics> statisticsOf)
        {
            var byId = DeviceParameterIds.ToDictionary(id => id, statisticsOf);
            var corners = Enumerable.Range(0, 1 << DeviceParameterIds.Count)
                .Select(choice => Evaluate(expression, DeviceParameterIds, id => (choice >> DeviceParameterIds.IndexOf(id) & 1) == 1 ? byId[id].Max : byId[id].Min)).ToList();
            var bounded = corners.All(x => x != null);
            return new ParameterStatistics(DeviceParameterIds.Min(id => byId[id].Count), Evaluate(expression, DeviceParameterIds, id => byId[id].Avg),
                bounded ? corners.Min() : null, bounded ? corners.Max() : null);
        }

        // The ids of the device parameters the expression names, each once.
        public static List<long> DeviceParameterIdsOf(string expression)
        {
            return Regex.Matches(expression, @"\{(\d+)\}").Select(x => long.Parse(x.Groups[1].Value)).Distinct().ToList();
        }

        // Puts each device parameter's value in place of its "{id}" and evaluates the expression;
        // null when a value is missing.
        public static double? Evaluate(string expression, List<long> DeviceParameterIds, Func<long, double?> valueOf)
        {
            var values = DeviceParameterIds.ToDictionary(id => id, valueOf);
            if (values.Values.Any(x => x == null))
            {
                return null;
            }
            var text = Regex.Replace(expression, @"\{(\d+)\}", x => "(" + values[long.Parse(x.Groups[1].Value)]!.Value.ToString(CultureInfo.InvariantCulture) + ")");
            return Convert.ToDouble(new DataTable().Compute(text, string.Empty));
        }

        // Replaces the stored documents of the device custom parameters (those the filter finds and
        // `replaced` keeps) with the new ones.
        private void Save<T>(string name, Expression<Func<T, bool>> filter, Func<T, bool> replaced, Func<T, ObjectId> id, List<T> documents)
        {
            var collection = database.GetCollection<T>(name);
            var previous = collection.Find(filter).ToList().Where(replaced).Select(id).ToList();
            if (previous.Any())
            {
                collection.DeleteMany(Builders<T>.Filter.In("_id", previous));
            }
            if (documents.Any())
            {
                collection.InsertMany(documents);
            }
        }
    }
}
