/*
 * Builds every document in memory from a deterministic signal and then swaps it in, so nothing
 * depends on readings stored earlier. Each public route forwards to a private builder; the builder
 * first checks the SQL rows through IsDeviceParameter or CustomExpression and returns without
 * writing when that fails. Periods lists the hours, days, months or years, Statistics walks their
 * minutes through Sample, and Save deletes the id's old documents before inserting. Custom
 * parameter routes sample the named device parameters directly, so no device parameter route has
 * to run first; each run reads UtcNow once, so all its documents share one now.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.MongoDb.DeviceParamter;
using PharmaCommon.Services.CustomParameterServices;

namespace PharmaCommon.Services
{
    // Generates sample readings for a device parameter or device custom parameter and saves them
    // to MongoDB in the collections the dashboards and reports read. Every value of a device
    // parameter comes from one reading per minute of a made-up signal fixed by the id and the
    // minute (UTC), so raw readings, current values and the hourly, daily, monthly and yearly
    // statistics agree with each other. A device custom parameter's values follow its expression:
    // the current value is the expression over the device parameters' readings of that minute,
    // and each period's statistics combine theirs as CalculateDeviceCustomParameterUpdateService
    // does.
    // Each run first deletes the id's documents from the collection it writes, so running a route
    // again replaces what it generated before.
    public class ManualDataMongoDbService
    {
        /// <summary>
        /// Target of every write; the collection names given to Save are the ones
        /// CalculateDeviceCustomParameterUpdateService reads and writes.
        /// </summary>
        private readonly IMongoDatabase database;
        /// <summary>
        /// Only read here: to check parameter types and to find custom parameter expressions.
        /// </summary>
        private readonly ApplicationDbContext context;

        public ManualDataMongoDbService(IMongoDatabase database, ApplicationDbContext context)
        {
            this.database = database;
            this.context = context;
        }

        /// <summary>
        /// Each public route forwards to one private builder with digital set to true or false;
        /// that flag must match the parameter's type, or the builder writes nothing.
        /// </summary>
        public Task DigitalMqttReceive(long DeviceParameterId)
        {
            return AddMqttReceive(DeviceParameterId, true);
        }

        public Task AnalogMqttReceive(long DeviceParameterId)
        {
            return AddMqttReceive(DeviceParameterId, false);
        }

        public Task DigitalCurrentParameter(long DeviceParameterId)
        {
            return AddCurrentValue(DeviceParameterId, true);
        }

        public Task AnalogCurrentParameter(long DeviceParameterId)
        {
            return AddCurrentValue(DeviceParameterId, false);
        }

        /// <summary>
        /// Statistics routes for analog device parameters cover HourlyHours hours, DailyDays days,
        /// MonthlyMonths months and YearlyYears years up to now; the digital routes below cover the
        /// same ranges.
        /// </summary>
        public Task HourlyAnalogParameter(long DeviceParameterId)
        {
            return AddHourly(DeviceParameterId, false);
        }

        public Task DailyAnalogParameter(long DeviceParameterId)
        {
            return AddDaily(DeviceParameterId, false);
        }

        public Task MonthlyAnalogParameter(long DeviceParameterId)
        {
            return AddMonthly(DeviceParameterId, false);
        }

        public Task YearlyAnalogParameter(long DeviceParameterId)
        {
            return AddYearly(DeviceParameterId, false);
        }

        public Task HourlyDigitalParameter(long DeviceParameterId)
        {
            return AddHourly(DeviceParameterId, true);
        }

        public Task DailyDigitalParameter(long DeviceParameterId)
        {
            return AddDaily(DeviceParameterId, true);
        }

        public Task MonthlyDigitalParameter(long DeviceParameterId)
        {
            return AddMonthly(DeviceParameterId, true);
        }

        public Task YearlyDigitalParameter(long DeviceParameterId)
        {
            return AddYearly(DeviceParameterId, true);
        }

        public async Task AddCurrentCustomParameterData(long DeviceCustomParameterId)
        {
            // Nothing is written when the device custom parameter, its expression or any device
            // parameter it names is missing.
            var custom = await CustomExpression(DeviceCustomParameterId);
            if (custom == null)
            {
                return;
            }
            var now = DateTime.UtcNow;
            // Digital holds every id because CustomExpression checked them, and Sample always
            // returns a number, so Evaluate gets no null value; each value is the device
            // parameter's reading of the minute holding now, the same one AddCurrentValue would
            // store in that minute.
            var value = CalculateDeviceCustomParameterUpdateService.Evaluate(custom.Value.Expression, custom.Value.Ids, id => Sample(id, custom.Value.Digital[id], now))!.Value;
            // Stored as an invariant culture string, the same form
            // CalculateDeviceCustomParameterUpdateService writes for custom current values.
            await Save("CustomParameterCurrent", x => x.DeviceCustomParameterId == DeviceCustomParameterId,
                new List<CustomParameterCurrent> { new CustomParameterCurrent { DeviceCustomParameterId = DeviceCustomParameterId, Value = value.ToString(CultureInfo.InvariantCulture), DateTime = now } });
        }

        public async Task AddHourlyCustomParameterData(long DeviceCustomParameterId)
        {
            var custom = await CustomExpression(DeviceCustomParameterId);
            if (custom == null)
            {
                return;
            }
            var now = DateTime.UtcNow;
            // For an expression naming n device parameters, Combine evaluates it 2^n times per
            // period for the bounds plus once for the average.
            var documents = Hours(now).Select(p =>
            {
                // Example: for "{12}-{7}" with hour minimum 68 and maximum 72 for 12, and 20 and
                // 22 for 7, the corners are 48, 46, 52 and 50, so Min is 46 and Max is 52.
                var s = CustomStatistics(custom.Value, p.Start, p.End, now);
                // Every device parameter is sampled on the same minutes, so the smallest count
                // Combine returns is the period's minute count; Sum is rebuilt as Avg times Count
                // and is null when Avg is.
                return new CustomParameterHourly { DeviceCustomParameterId = DeviceCustomParameterId, Year = p.Start.Year, Month = p.Start.Month, Day = p.Start.Day, Hour = p.Start.Hour, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max };
            }).ToList();
            await Save("CustomParameterHourly", x => x.DeviceCustomParameterId == DeviceCustomParameterId, documents);
        }

        public async Task AddDailyCustomParameterData(long DeviceCustomParameterId)
        {
            var custom = await CustomExpression(DeviceCustomParameterId);
            if (custom == null)
            {
                return;
            }
            var now = DateTime.UtcNow;
            var documents = Days(now).Select(p =>
            {
                var s = CustomStatistics(custom.Value, p.Start, p.End, now);
                return new CustomParameterDaily { DeviceCustomParameterId = DeviceCustomParameterId, Year = p.Start.Year, Month = p.Start.Month, Day = p.Start.Day, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max };
            }).ToList();
            await Save("CustomParameterDaily", x => x.DeviceCustomParameterId == DeviceCustomParameterId, documents);
        }

        public async Task AddMonthlyCustomParameterData(long DeviceCustomParameterId)
        {
            var custom = await CustomExpression(DeviceCustomParameterId);
            if (custom == null)
            {
                return;
            }
            var now = DateTime.UtcNow;
            var documents = Months(now).Select(p =>
            {
                var s = CustomStatistics(custom.Value, p.Start, p.End, now);
                return new CustomParameterMonthly { DeviceCustomParameterId = DeviceCustomParameterId, Year = p.Start.Year, Month = p.Start.Month, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max };
            }).ToList();
            await Save("CustomParameterMonthly", x => x.DeviceCustomParameterId == DeviceCustomParameterId, documents);
        }

        public async Task AddYearlyCustomParameterData(long DeviceCustomParameterId)
        {
            var custom = await CustomExpression(DeviceCustomParameterId);
            if (custom == null)
            {
                return;
            }
            var now = DateTime.UtcNow;
            // Years walks whole years, so this route samples each named device parameter 525,600
            // times for a full 365-day year.
            var documents = Years(now).Select(p =>
            {
                var s = CustomStatistics(custom.Value, p.Start, p.End, now);
                return new CustomParameterYearly { DeviceCustomParameterId = DeviceCustomParameterId, Year = p.Start.Year, Count = s.Count, Sum = s.Avg * s.Count, Avg = s.Avg, Min = s.Min, Max = s.Max };
            }).ToList();
            await Save("CustomParameterYearly", x => x.DeviceCustomParameterId == DeviceCustomParameterId, documents);
        }

        // Predicted hourly averages, today and tomorrow in UTC, for every analog device parameter:
        // the signal's smooth level without its noise.
        public async Task AddPredictionHourlyParameterData()
        {
            // A ParameterTypeId other than 1 means analog, matching IsDeviceParameter; digital
            // parameters get no predictions.
            var DeviceParameterIds = await context.DeviceParameters.Where(x => x.Parameters.ParameterTypeId != 1).Select(x => x.Id).ToListAsync();
            // Starts at midnight UTC today and runs 48 hours, so each device parameter gets 48
            // documents.
            var first = DateTime.UtcNow.Date;
            foreach (var DeviceParameterId in DeviceParameterIds)
            {
                var documents = new List<HourlyPredictions>();
                for (var start = first; start < first.AddDays(2); start = start.AddHours(1))
                {
                    // Level is the signal without Noise, taken at half past the hour, the middle
                    // of the hour an hourly average covers; it is rounded to two decimals like
                    // analog readings.
                    documents.Add(new HourlyPredictions { DeviceParameterId = DeviceParameterId, Year = start.Year, Month = start.Month, Day = start.Day, Hour = start.Hour, Avg = Math.Round(Level(DeviceParameterId, start.AddMinutes(30)), 2) });
                }
                // Replaces only this device parameter's predictions; predictions of device
                // parameters that are no longer analog or no longer exist stay as they were.
                await Save("HourlyPredictions", x => x.DeviceParameterId == DeviceParameterId, documents);
            }
        }

        /// <summary>
        /// Counts include the period holding now: 720 hours make 30 days, then 90 days, 24 months,
        /// and the current year with the four before it.
        /// </summary>
        private const int HourlyHours = 30 * 24, DailyDays = 90, MonthlyMonths = 24, YearlyYears = 5;

        // The hours, days, months and years the statistics routes fill, oldest first; the last one
        // holds now.
        private static List<(DateTime Start, DateTime End)> Hours(DateTime now)
        {
            // Truncates to the hour and steps back 719 hours, so the list ends with the current
            // hour; Kind is set to Utc to match UtcNow.
            return Periods(new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(-(HourlyHours - 1)), x => x.AddHours(1), now);
        }

        private static List<(DateTime Start, DateTime End)> Days(DateTime now)
        {
            // Date keeps the Utc kind of now; stepping back 89 days gives 90 days ending today.
            return Periods(now.Date.AddDays(-(DailyDays - 1)), x => x.AddDays(1), now);
        }

        private static List<(DateTime Start, DateTime End)> Months(DateTime now)
        {
            // First of the current month, 23 months back; AddMonths gives months their own
            // lengths, so a 30-day month spans 43,200 minutes.
            return Periods(new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-(MonthlyMonths - 1)), x => x.AddMonths(1), now);
        }

        private static List<(DateTime Start, DateTime End)> Years(DateTime now)
        {
            // January 1 four years back, giving five years that end with the current one.
            return Periods(new DateTime(now.Year - (YearlyYears - 1), 1, 1, 0, 0, 0, DateTimeKind.Utc), x => x.AddYears(1), now);
        }

        private static List<(DateTime Start, DateTime End)> Periods(DateTime first, Func<DateTime, DateTime> next, DateTime now)
        {
            var periods = new List<(DateTime Start, DateTime End)>();
            // Starts are never later than now, so every period counts at least its own first
            // minute in Statistics; the last End lies past now, and Statistics stops at now
            // instead.
            for (var start = first; start <= now; start = next(start))
            {
                periods.Add((start, next(start)));
            }
            return periods;
        }

        // True when the device parameter exists and is digital (parameter type 1) exactly when the
        // route is a digital one.
        private async Task<bool> IsDeviceParameter(long DeviceParameterId, bool digital)
        {
            // The anonymous row separates a missing device parameter (null row) from a parameter
            // with no type (null ParameterTypeId), which counts as analog because null never
            // equals 1.
            var row = await context.DeviceParameters.Where(x => x.Id == DeviceParameterId).Select(x => new { x.Parameters.ParameterTypeId }).FirstOrDefaultAsync();
            return row != null && (row.ParameterTypeId == 1) == digital;
        }

        // One reading a minute for the last 24 hours.
        private async Task AddMqttReceive(long DeviceParameterId, bool digital)
        {
            // A route that does not match the parameter's type, or an unknown id, returns without
            // deleting anything.
            if (!await IsDeviceParameter(DeviceParameterId, digital))
            {
                return;
            }
            var now = DateTime.UtcNow;
            // Example: at 10:37:20 the first reading is 10:38 of the day before and the last is
            // 10:37 today, 1440 readings in all.
            var first = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddDays(-1).AddMinutes(1);
            var documents = new List<MqttReceive>();
            for (var time = first; time <= now; time = time.AddMinutes(1))
            {
                // Digital readings are stored as "0" or "1".
                documents.Add(new MqttReceive { DeviceParameterId = DeviceParameterId, Value = Sample(DeviceParameterId, digital, time).ToString(CultureInfo.InvariantCulture), DateTime = time });
            }
            await Save("MqttReceive", x => x.DeviceParameterId == DeviceParameterId, documents);
        }

        private async Task AddCurrentValue(long DeviceParameterId, bool digital)
        {
            if (!await IsDeviceParameter(DeviceParameterId, digital))
            {
                return;
            }
            var now = DateTime.UtcNow;
            // CalculateDeviceCustomParameterUpdateService parses CurrentValue.Value with the
            // invariant culture, so the value must be written in that culture too.
            await Save("CurrentValue", x => x.DeviceParameterId == DeviceParameterId,
                new List<CurrentValue> { new CurrentValue { DeviceParameterId = DeviceParameterId, Value = Sample(DeviceParameterId, digital, now).ToString(CultureInfo.InvariantCulture), DateTime = now } });
        }

        private async Task AddHourly(long DeviceParameterId, bool digital)
        {
            if (!await IsDeviceParameter(DeviceParameterId, digital))
            {
                return;
            }
            var now = DateTime.UtcNow;
            var documents = Hours(now).Select(p =>
            {
                var s = Statistics(DeviceParameterId, digital, p.Start, p.End, now);
                // Device parameter documents also carry Variance and StandardDeviation, which the
                // custom parameter routes do not set.
                return new Hourly { DeviceParameterId = DeviceParameterId, Year = p.Start.Year, Month = p.Start.Month, Day = p.Start.Day, Hour = p.Start.Hour, Count = s.Count, Sum = s.Sum, Avg = s.Avg, Min = s.Min, Max = s.Max, Variance = s.Variance, StandardDeviation = s.StandardDeviation };
            }).ToList();
            await Save("Hourly", x => x.DeviceParameterId == DeviceParameterId, documents);
        }

        private async Task AddDaily(long DeviceParameterId, bool digital)
        {
            if (!await IsDeviceParameter(DeviceParameterId, digital))
            {
                return;
            }
            var now = DateTime.UtcNow;
            var documents = Days(now).Select(p =>
            {
                var s = Statistics(DeviceParameterId, digital, p.Start, p.End, now);
                return new Daily { DeviceParameterId = DeviceParameterId, Year = p.Start.Year, Month = p.Start.Month, Day = p.Start.Day, Count = s.Count, Sum = s.Sum, Avg = s.Avg, Min = s.Min, Max = s.Max, Variance = s.Variance, StandardDeviation = s.StandardDeviation };
            }).ToList();
            await Save("Daily", x => x.DeviceParameterId == DeviceParameterId, documents);
        }

        private async Task AddMonthly(long DeviceParameterId, bool digital)
        {
            if (!await IsDeviceParameter(DeviceParameterId, digital))
            {
                return;
            }
            var now = DateTime.UtcNow;
            var documents = Months(now).Select(p =>
            {
                var s = Statistics(DeviceParameterId, digital, p.Start, p.End, now);
                return new Monthly { DeviceParameterId = DeviceParameterId, Year = p.Start.Year, Month = p.Start.Month, Count = s.Count, Sum = s.Sum, Avg = s.Avg, Min = s.Min, Max = s.Max, Variance = s.Variance, StandardDeviation = s.StandardDeviation };
            }).ToList();
            await Save("Monthly", x => x.DeviceParameterId == DeviceParameterId, documents);
        }

        private async Task AddYearly(long DeviceParameterId, bool digital)
        {
            if (!await IsDeviceParameter(DeviceParameterId, digital))
            {
                return;
            }
            var now = DateTime.UtcNow;
            var documents = Years(now).Select(p =>
            {
                var s = Statistics(DeviceParameterId, digital, p.Start, p.End, now);
                return new Yearly { DeviceParameterId = DeviceParameterId, Year = p.Start.Year, Count = s.Count, Sum = s.Sum, Avg = s.Avg, Min = s.Min, Max = s.Max, Variance = s.Variance, StandardDeviation = s.StandardDeviation };
            }).ToList();
            await Save("Yearly", x => x.DeviceParameterId == DeviceParameterId, documents);
        }

        private async Task Save<T>(string name, Expression<Func<T, bool>> previous, List<T> documents)
        {
            var collection = database.GetCollection<T>(name);
            // Removes every document of the id in that collection, including any older than the
            // ranges generated here, before the new ones go in.
            await collection.DeleteManyAsync(previous);
            // Every caller passes at least one document, since each period list includes the
            // period holding now.
            await collection.InsertManyAsync(documents);
        }

        // Statistics of the minute readings from start up to end, none later than now.
        private static (long Count, double Sum, double Avg, double Min, double Max, double Variance, double StandardDeviation) Statistics(long seed, bool digital, DateTime start, DateTime end, DateTime now)
        {
            long count = 0;
            // Min and max start at the opposite extremes, so the first reading replaces both.
            double sum = 0, squares = 0, min = double.MaxValue, max = double.MinValue;
            // Both bounds apply, the period's end and now; at 10:37:20 the current hour counts 38
            // readings, 10:00 through 10:37.
            for (var time = start; time < end && time <= now; time = time.AddMinutes(1))
            {
                var value = Sample(seed, digital, time);
                count++;
                sum += value;
                squares += value * value;
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }
            // Count is at least 1 because Periods only yields starts up to now, so the division
            // never sees zero.
            var avg = sum / count;
            // Population variance from the running sums, mean of squares minus the squared mean;
            // rounding can push it just below zero, so it is clamped. Example: digital readings 1,
            // 1, 0, 0 give avg 0.5, variance 0.25 and standard deviation 0.5.
            var variance = Math.Max(0, squares / count - avg * avg);
            return (count, sum, avg, min, max, variance, Math.Sqrt(variance));
        }

        // The reading of the minute that holds `time`: digital readings switch between 0 and 1 in
        // blocks of 15 minutes, analog ones follow Level with a little noise, to two decimals.
        private static double Sample(long seed, bool digital, DateTime time)
        {
            // Whole minutes since DateTime.MinValue: every time within one minute gives the same
            // reading, and Kind does not change Ticks.
            var minute = time.Ticks / TimeSpan.TicksPerMinute;
            if (digital)
            {
                // A day holds 96 blocks of 15 minutes starting at :00, :15, :30 and :45; a block
                // reads 1 when its Noise is below 0.6, so about 60 percent of blocks read 1.
                return Noise(seed, minute / 15) < 0.6 ? 1 : 0;
            }
            // Noise minus 0.5, times 4, lies in [-2, 2), so a reading stays within 2 of Level
            // before rounding.
            return Math.Round(Level(seed, time) + (Noise(seed, minute) - 0.5) * 4, 2);
        }

        // A daily and a yearly swing around a base that differs from id to id.
        private static double Level(long seed, DateTime time)
        {
            // Fraction of the day elapsed: 0 at midnight, 0.5 at noon.
            var day = time.TimeOfDay.TotalDays;
            var year = time.DayOfYear / 365.25;
            // The base is 20 plus 10 times the seed modulo 7, from 20 to 80; Math.Abs covers
            // negative ids, whose remainder is negative. The daily term has amplitude 5 and peaks
            // at 06:00, the yearly term has amplitude 3. Example: id 12 gives base 70, so at 06:00
            // the level lies between 72 and 78.
            return 20 + Math.Abs(seed % 7) * 10 + 5 * Math.Sin(2 * Math.PI * day) + 3 * Math.Sin(2 * Math.PI * year);
        }

        // A number in [0, 1) fixed by the seed and the step (splitmix64).
        private static double Noise(long seed, long step)
        {
            // unchecked makes the ulong products wrap modulo 2^64 even in a checked build; a
            // negative seed wraps to a large ulong, and each step gives a different input.
            var z = unchecked((ulong)seed * 0x9E3779B97F4A7C15UL + (ulong)step);
            z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
            z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
            z ^= z >> 31;
            // The top 53 bits divided by 2^53 give a double in [0, 1) with no rounding.
            return (z >> 11) / (double)(1UL << 53);
        }

        // The expression of the device custom parameter's custom parameter, the device parameters
        // it names and whether each is digital; null when the device custom parameter, its custom
        // parameter or one of those device parameters does not exist.
        private async Task<(string Expression, List<long> Ids, Dictionary<long, bool> Digital)?> CustomExpression(long DeviceCustomParameterId)
        {
            // Null when the device custom parameter is missing or its custom parameter has no
            // expression.
            var expression = await context.DeviceCustomParameters.Where(x => x.Id == DeviceCustomParameterId).Select(x => x.CustomParameters.Expression).FirstOrDefaultAsync();
            if (expression == null)
            {
                return null;
            }
            var ids = CalculateDeviceCustomParameterUpdateService.DeviceParameterIdsOf(expression);
            // Only device parameters that exist appear as keys, each mapped to whether its
            // ParameterTypeId is 1.
            var digital = await context.DeviceParameters.Where(x => ids.Contains(x.Id)).Select(x => new { x.Id, Digital = x.Parameters.ParameterTypeId == 1 }).ToDictionaryAsync(x => x.Id, x => x.Digital);
            // If the expression names any id that is absent from the table, the whole custom
            // parameter is rejected and the routes write nothing.
            return ids.All(digital.ContainsKey) ? (expression, ids, digital) : null;
        }

        // The custom parameter's statistics from start up to end, from the device parameters'.
        private static CalculateDeviceCustomParameterUpdateService.ParameterStatistics CustomStatistics((string Expression, List<long> Ids, Dictionary<long, bool> Digital) custom, DateTime start, DateTime end, DateTime now)
        {
            // Combine asks for each device parameter's statistics once, and only Count, Avg, Min
            // and Max are passed on; Sum, Variance and StandardDeviation are dropped.
            return CalculateDeviceCustomParameterUpdateService.Combine(custom.Expression, custom.Ids, id =>
            {
                var s = Statistics(id, custom.Digital[id], start, end, now);
                return new CalculateDeviceCustomParameterUpdateService.ParameterStatistics(s.Count, s.Avg, s.Min, s.Max);
            });
        }
    }
}
