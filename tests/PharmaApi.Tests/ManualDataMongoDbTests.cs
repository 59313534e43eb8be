/*
 * Runs the ManualDataMongoDb generator routes and checks what they write by reading the MongoDB
 * collections back through the fixture. These routes produce synthetic raw readings, current
 * values, hourly to yearly statistics and hourly predictions. Parameters sets up one analog and
 * one digital device parameter, plus a device custom parameter whose expression combines the two,
 * so every generator family has a target. AssertStatistics holds the checks shared by all
 * statistics documents; it reads them as `dynamic` so that one method fits each per-level model
 * type. The last test queries the same collections through the MongoDB driver, resolved from the
 * application's service provider, using the filter, projection and LINQ shapes the readers use.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.MongoDb.DeviceCustomParamter;
using PharmaCommon.Models.MongoDb.DeviceParamter;

namespace PharmaApi.Tests;

[Collection("api")]
public class ManualDataMongoDbTests
{
    private readonly ApiFixture api;

    public ManualDataMongoDbTests(ApiFixture api) => this.api = api;

    /// <summary>
    /// Resolves the IMongoDatabase registered in the application's own container, so queries run
    /// through the same driver setup as the application's code.
    /// </summary>
    private IMongoDatabase Mongo => api.Factory.Services.GetRequiredService<IMongoDatabase>();

    /// <summary>
    /// Sends the same id as both DeviceParameterId and DeviceCustomParameterId, so one helper can
    /// call any generator route whichever id that route reads.
    /// </summary>
    private Task<JObject> Generate(string route, long id) =>
        api.Get($"ManualDataMongoDb/{route}?DeviceParameterId={id}&DeviceCustomParameterId={id}");


    private async Task<(TestData Data, long Analog, long Digital, long Custom)> Parameters()
    {
        var data = await TestData.Create(api);
        var analog = await data.AddDeviceParameter();
        var digital = await data.AddDeviceParameter(digital: true);
        // Built by concatenation: with analog 10 and digital 11 the expression is "{10}*2-{11}".
        var customParameter = (long)(await api.Post("CustomParameter/CustomParameterCreateUpdate", new { Name = ApiFixture.Unique("Double"), Expression = "{" + analog + "}*2-{" + digital + "}", UomId = data.KgId }))["CustomParameterId"];
        var custom = (long)(await api.Post("Device/DeviceCustomParameterCreateUpdate", new { data.DeviceId, Name = ApiFixture.Unique("Doubled"), CustomParameterId = customParameter }))["Id"];
        return (data, analog, digital, custom);
    }

    // Statistics documents: `expected` consecutive periods (start of each given by `key`, the next by
    // `step`), the last one holding the time of generation, with consistent values; a custom
    // parameter's without variance.
    private static void AssertStatistics(IEnumerable<dynamic> documents, int expected, bool digital, Func<dynamic, DateTime> key, Func<DateTime, DateTime> step, DateTime before, DateTime after, bool custom = false)
    {
        Assert.Equal(expected, documents.Count());
        var keys = documents.Select(key).ToList();
        // Inside Assert.All, i is the position within keys.Skip(1), so keys[i] is the key just
        // before k. Each period must therefore start exactly one step after the previous one.
        Assert.All(keys.Skip(1), (k, i) => Assert.Equal(step(keys[i]), k));
        // The last period must contain the generation time: its start is not after `after`, and
        // its end is after `before`. For example, a last hourly key of 14:00 with before at 14:20
        // gives a step of 15:00, which is later than 14:20.
        Assert.True(keys[^1] <= after && step(keys[^1]) > before);
        foreach (var d in documents)
        {
            double avg = d.Avg, min = d.Min, max = d.Max, sum = d.Sum;
            long count = d.Count;
            Assert.True(count > 0 && min <= avg && avg <= max, $"{count} {min} {avg} {max}");
            // The tolerance is relative to the sum: a count of 60 with an average of 2.5 must give
            // a sum of 150 within 150 × 1e-12.
            Assert.Equal(avg * count, sum, Math.Abs(sum) * 1e-12);
            if (custom)
            {
                Assert.Null(d.Variance);
                continue;
            }
            double variance = d.Variance, sd = d.StandardDeviation;
            // The standard deviation must be the square root of the variance, checked by squaring
            // it.
            Assert.Equal(variance, sd * sd, 1e-9);
            if (digital)
            {
                Assert.Contains(min, new[] { 0.0, 1.0 });
                Assert.Contains(max, new[] { 0.0, 1.0 });
                // Readings that are only 0 or 1 with mean p have population variance p − p², that
                // is p(1−p): a p of 0.25 gives 0.1875.
                Assert.Equal(avg * (1 - avg), variance, 1e-9);
            }
        }
    }

    [Fact]
    public async Task GeneratorRoutes_WriteConsistentReadingsAndReplaceThemOnRerun()
    {
        var (_, analog, digital, custom) = await Parameters();
        // `before` and `after` bracket every generator call. They are the window used by the
        // raw-reading time check and the last-period check in AssertStatistics.
        var before = DateTime.UtcNow;
        foreach (var family in new[] { "MqttReceive", "ParameterCurrent", "ParameterHourly", "ParameterDaily", "ParameterMonthly", "ParameterYearly" })
        {
            // Only the analog calls have their "succeeded" flag asserted; the digital calls are
            // just awaited.
            Assert.True((bool)(await Generate("Analog" + family, analog))["succeeded"]);
            await Generate("Digital" + family, digital);
        }
        foreach (var route in new[] { "CustomParameterCurrentData", "CustomParameterHourly", "CustomParameterDaily", "CustomParameterMonthly", "CustomParameterYearly" })
        {
            await Generate(route, custom);
        }
        // Predictions, hourly statistics and raw readings are generated a second time. The exact
        // counts below (48, 720, 1440) hold only if a rerun replaces the documents of the earlier
        // run rather than adding to them.
        await api.Get("ManualDataMongoDb/PredictionParameterHourly");
        await api.Get("ManualDataMongoDb/PredictionParameterHourly");
        await Generate("AnalogParameterHourly", analog);
        await Generate("DigitalMqttReceive", digital);
        var after = DateTime.UtcNow;

        // Raw readings: one a minute over the last 24 hours, as invariant strings; digital ones 0 or 1.
        var raw = api.Read<MqttReceive>("MqttReceive", x => x.DeviceParameterId == analog);
        // One reading a minute for 24 hours is 24 × 60 = 1440.
        Assert.Equal(1440, raw.Count);
        // The lower bound reaches one minute beyond a day, so a reading that falls on the boundary
        // is still accepted.
        Assert.All(raw, r => Assert.InRange(r.DateTime.Value, before.AddDays(-1).AddMinutes(-1), after));
        Assert.All(raw, r => double.Parse(r.Value, CultureInfo.InvariantCulture));
        var rawDigital = api.Read<MqttReceive>("MqttReceive", x => x.DeviceParameterId == digital);
        Assert.Equal(raw.Count, rawDigital.Count);
        Assert.All(rawDigital, r => Assert.Contains(r.Value, new[] { "0", "1" }));

        // double.Parse throws on a value that is not an invariant number, so the call alone is the
        // check. The raw-reading check above works the same way.
        double.Parse(api.Read<CurrentValue>("CurrentValue", x => x.DeviceParameterId == analog).Single().Value, CultureInfo.InvariantCulture);
        Assert.Contains(api.Read<CurrentValue>("CurrentValue", x => x.DeviceParameterId == digital).Single().Value, new[] { "0", "1" });
        double.Parse(api.Read<CustomParameterCurrent>("CustomParameterCurrent", x => x.DeviceCustomParameterId == custom).Single().Value, CultureInfo.InvariantCulture);

        // Each key function turns a document's Year, Month, Day and Hour fields into the start of
        // its period.
        Func<dynamic, DateTime> hour = d => new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0);
        Func<dynamic, DateTime> day = d => new DateTime(d.Year, d.Month, d.Day);
        Func<dynamic, DateTime> month = d => new DateTime(d.Year, d.Month, 1);
        Func<dynamic, DateTime> year = d => new DateTime(d.Year, 1, 1);
        var hourly = api.Read<Hourly>("Hourly", x => x.DeviceParameterId == analog);
        var daily = api.Read<Daily>("Daily", x => x.DeviceParameterId == analog);
        foreach (var (id, digitalRoute) in new[] { (analog, false), (digital, true) })
        {
            // The expected counts are 720 hours (30 × 24), 90 days, 24 months and 5 years, the
            // same for analog and digital.
            AssertStatistics(api.Read<Hourly>("Hourly", x => x.DeviceParameterId == id), 720, digitalRoute, hour, t => t.AddHours(1), before, after);
            AssertStatistics(api.Read<Daily>("Daily", x => x.DeviceParameterId == id), 90, digitalRoute, day, t => t.AddDays(1), before, after);
            AssertStatistics(api.Read<Monthly>("Monthly", x => x.DeviceParameterId == id), 24, digitalRoute, month, t => t.AddMonths(1), before, after);
            AssertStatistics(api.Read<Yearly>("Yearly", x => x.DeviceParameterId == id), 5, digitalRoute, year, t => t.AddYears(1), before, after);
        }
        AssertStatistics(api.Read<CustomParameterHourly>("CustomParameterHourly", x => x.DeviceCustomParameterId == custom), 720, false, hour, t => t.AddHours(1), before, after, custom: true);
        AssertStatistics(api.Read<CustomParameterDaily>("CustomParameterDaily", x => x.DeviceCustomParameterId == custom), 90, false, day, t => t.AddDays(1), before, after, custom: true);
        AssertStatistics(api.Read<CustomParameterMonthly>("CustomParameterMonthly", x => x.DeviceCustomParameterId == custom), 24, false, month, t => t.AddMonths(1), before, after, custom: true);
        AssertStatistics(api.Read<CustomParameterYearly>("CustomParameterYearly", x => x.DeviceCustomParameterId == custom), 5, false, year, t => t.AddYears(1), before, after, custom: true);

        // The custom parameter follows its expression: a past hour's average is the expression
        // over the device parameters' averages of that hour.
        var customHour = api.Read<CustomParameterHourly>("CustomParameterHourly", x => x.DeviceCustomParameterId == custom)[^3];
        // Single fails unless exactly one hourly document of that device parameter has the custom
        // hour's start.
        double HourAvg(long id) => api.Read<Hourly>("Hourly", x => x.DeviceParameterId == id).Single(h => hour(h) == hour(customHour)).Avg.Value;
        // With an analog average of 5 and a digital average of 0.4, the expected value is 2 × 5 −
        // 0.4 = 9.6.
        Assert.Equal(2 * HourAvg(analog) - HourAvg(digital), customHour.Avg.Value, 1e-9);

        // The levels agree: a full past hour sums its raw readings, a full past day its hours, and
        // complete periods count one reading a minute.
        var pastHour = hourly[^3];
        var readings = raw.Where(r => r.DateTime.Value >= hour(pastHour) && r.DateTime.Value < hour(pastHour).AddHours(1)).ToList();
        Assert.Equal(60, pastHour.Count);
        Assert.Equal(readings.Sum(r => double.Parse(r.Value, CultureInfo.InvariantCulture)), pastHour.Sum.Value, 1e-6);
        // [^2] is the day before the newest one, so it is complete: 24 hours and 1440 readings.
        // Its minimum and maximum must be the extremes over those hours.
        var pastDay = daily[^2];
        var hours = hourly.Where(h => day(h) == day(pastDay)).ToList();
        Assert.Equal(24, hours.Count);
        Assert.Equal(1440, pastDay.Count);
        Assert.Equal(hours.Sum(h => h.Sum.Value), pastDay.Sum.Value, 1e-6);
        Assert.Equal(hours.Min(h => h.Min), pastDay.Min);
        Assert.Equal(hours.Max(h => h.Max), pastDay.Max);
        // [0] is the oldest year and is complete, so its count is days × 1440; for example, 365 ×
        // 1440 = 525600.
        var pastYear = api.Read<Yearly>("Yearly", x => x.DeviceParameterId == analog)[0];
        Assert.Equal((DateTime.IsLeapYear(pastYear.Year.Value) ? 366 : 365) * 1440, pastYear.Count);

        // Predictions: 48 hours from today 00:00 UTC for analog parameters only, once however often run.
        var predictions = api.Read<HourlyPredictions>("HourlyPredictions", x => x.DeviceParameterId == analog);
        // after.Date is today's 00:00 UTC, since `after` came from UtcNow. 48 consecutive hours
        // cover today and tomorrow.
        Assert.Equal(Enumerable.Range(0, 48).Select(h => after.Date.AddHours(h)), predictions.Select(p => hour(p)));
        Assert.All(predictions, p => Assert.NotNull(p.Avg));
        Assert.Empty(api.Read<HourlyPredictions>("HourlyPredictions", x => x.DeviceParameterId == digital));
    }

    [Fact]
    public async Task GeneratorRoutes_WriteNothingForUnknownIdsOrTheOtherKindOfParameter()
    {
        var (_, analog, digital, _) = await Parameters();
        // An id from 9,000,000,000 up to 9,000,000,000 plus int.MaxValue, which the test treats as
        // belonging to no parameter.
        var unknown = 9_000_000_000L + Random.Shared.Next();
        // Each pair sends a route the wrong kind of parameter, or the unknown id. The route must
        // still report success while writing nothing.
        foreach (var (route, id) in new[] { ("DigitalMqttReceive", analog), ("AnalogParameterCurrent", digital), ("DigitalParameterHourly", analog), ("AnalogParameterYearly", digital), ("AnalogParameterDaily", unknown) })
        {
            Assert.True((bool)(await Generate(route, id))["succeeded"]);
        }
        // Only the absence of documents is checked for the custom route, not its response.
        await Generate("CustomParameterMonthly", unknown);
        Assert.Empty(api.Read<MqttReceive>("MqttReceive", x => x.DeviceParameterId == analog));
        Assert.Empty(api.Read<CurrentValue>("CurrentValue", x => x.DeviceParameterId == digital));
        Assert.Empty(api.Read<Hourly>("Hourly", x => x.DeviceParameterId == analog));
        Assert.Empty(api.Read<Yearly>("Yearly", x => x.DeviceParameterId == digital));
        Assert.Empty(api.Read<Daily>("Daily", x => x.DeviceParameterId == unknown));
        Assert.Empty(api.Read<CustomParameterMonthly>("CustomParameterMonthly", x => x.DeviceCustomParameterId == unknown));
    }

    // The query shapes the dashboards and reports send, through the program's driver to the stand-in.
    [Fact]
    public async Task MongoStandIn_AnswersTheReadersQueryShapes()
    {
        var (_, analog, digital, _) = await Parameters();
        await Generate("AnalogParameterDaily", analog);
        await Generate("AnalogMqttReceive", analog);
        await Generate("DigitalMqttReceive", digital);
        var daily = api.Read<Daily>("Daily", x => x.DeviceParameterId == analog);
        var raw = api.Read<MqttReceive>("MqttReceive", x => x.DeviceParameterId == analog);

        // Find with a projection and limit 1, and the whole first document.
        var d = daily[10];
        var dailies = Mongo.GetCollection<Daily>("Daily");
        // Project plus FirstOrDefaultAsync gives the projection with a limit of 1 that the readers
        // send.
        Assert.Equal(d.Avg, await dailies.Find(x => x.DeviceParameterId == analog && x.Year == d.Year && x.Month == d.Month && x.Day == d.Day).Project(x => x.Avg).FirstOrDefaultAsync());
        // Without a sort, the first document must be the first one inserted, daily[0].
        Assert.Equal(daily[0].Id, (await dailies.Find(x => x.DeviceParameterId == analog).FirstOrDefaultAsync()).Id);
        // Field-by-field range, as the predictions window is read.
        var (from, to) = (daily[^3], daily[^1]);
        // Year, Month and Day are each compared on their own, which is not a date range: a start
        // on day 28 and an end on day 2 match nothing. The expected ids are therefore computed in
        // memory with the same predicate.
        var range = await dailies.Find(x => x.DeviceParameterId == analog && x.Year >= from.Year && x.Month >= from.Month && x.Day >= from.Day && x.Year <= to.Year && x.Month <= to.Month && x.Day <= to.Day).ToListAsync();
        Assert.Equal(daily.Where(x => x.Year >= from.Year && x.Month >= from.Month && x.Day >= from.Day && x.Year <= to.Year && x.Month <= to.Month && x.Day <= to.Day).Select(x => x.Id), range.Select(x => x.Id));

        // Queryable: date range, Any(...) over an id list, $count, then skip and take in insertion order.
        var (start, end) = (raw[100].DateTime, raw[399].DateTime);
        long?[] ids = { analog, digital }, analogIds = { analog };
        var data = Mongo.GetCollection<MqttReceive>("MqttReceive").AsQueryable().Where(x => x.DateTime >= start && x.DateTime <= end);
        Assert.Equal(600, data.Where(x => ids.Any(Id => Id == x.DeviceParameterId)).Count());
        var onlyAnalog = data.Where(x => analogIds.Any(Id => Id == x.DeviceParameterId));
        Assert.Equal(300, onlyAnalog.Count());
        // Skipping 10 within the analog readings that start at raw[100] lands on raw[110], so the
        // five ids must match in insertion order.
        Assert.Equal(raw.Skip(110).Take(5).Select(x => x.Id), onlyAnalog.Skip(10).Take(5).ToList().Select(x => x.Id));
        Assert.Equal(0, data.Where(x => x.DeviceParameterId == -1).Count());

        // Filter.In with CountDocumentsAsync, and Find with skip and limit.
        var actions = new long[] { Random.Shared.NextInt64(1L << 40, 1L << 50), Random.Shared.NextInt64(1L << 40, 1L << 50) };
        var alerts = Mongo.GetCollection<AlertNotification>("AlertNotification");
        // The third row's id, actions[0] + 1, is outside the In list, so two rows match. Skip(1)
        // passes over the first match ("0") and leaves the one with ThresholdValue "1".
        await alerts.InsertManyAsync(new[] { actions[0], actions[1], actions[0] + 1 }.Select((a, i) => new AlertNotification { AlertActionId = a, GeneratedDateTime = DateTime.UtcNow, ThresholdValue = i.ToString() }));
        var filter = Builders<AlertNotification>.Filter.In("AlertActionId", actions);
        Assert.Equal(2, await alerts.CountDocumentsAsync(filter));
        Assert.Equal("1", (await alerts.Find(filter).Skip(1).Limit(5).ToListAsync()).Single().ThresholdValue);
    }
}
