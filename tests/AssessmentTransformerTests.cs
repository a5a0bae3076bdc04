using System;
using System.IO;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer;
using Xunit;

namespace Garrezo.Tests
{
    public class AssessmentTransformerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "AssessmentTests_" + Guid.NewGuid().ToString("N"));

        public AssessmentTransformerTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void AssessmentStoreWrittenAndReadBack()
        {
            const uint time = 1700000000;   // 2023-11-14 22:13:20 UTC
            DateTime from = time.ToDateTime().AddMinutes(-1), to = time.ToDateTime().AddMinutes(1);

            using (var db = new TelemetryDatabase(_root))
            {
                db.InsertDspImplantStats(new DspImplantStat { Time = time, ImplantId = 42, SensorHeaderGood = 7, RetriesBad = 2 });
                db.InsertGeneralMessage(new GeneralMessage(time, 0x3011, 42, "snapshot"));
                db.InsertImplantSensorData(new TelemetryAssessmentInfo { ImplantId = 42, Time = time, TrxBeaconId = 3, ImplantRssi = 180,
                    Trx = new[] { new TrxRssiInfo(), new TrxRssiInfo(), new TrxRssiInfo() } });
                db.InsertConfigurationIfChanged(time.ToDateTime(), "<ConfigBag Version=\"6\" />");
                db.FlushTelemetryDatabase();
            }

            // One weekly shard file, named from its start and end, in the assessment folder.
            string shardFile = Directory.GetFiles(Path.Combine(_root, "assmnts"), "*.db").Single();
            Assert.Equal("20231114_221320_20231121_221320.db", Path.GetFileName(shardFile));

            using (var db = new TelemetryDatabase(_root))
            {
                var stat = db.GetDspImplantStats(42, from, to).Single();
                Assert.Equal(7u, stat.SensorHeaderGood);
                Assert.Equal(2u, stat.RetriesBad);

                var msg = db.GetGeneralMessages(from, to).Single();
                Assert.Equal((ushort)0x3011, msg.MessageCode);
                Assert.Equal("snapshot", msg.Message);

                var sensor = db.GetImplantSensorData(42, from, to).Single();
                Assert.Equal(3, sensor.TrxBeaconId);
                Assert.Equal(180, sensor.ImplantRssi);

                Assert.Equal("<ConfigBag Version=\"6\" />", db.GetLatestConfiguration().Item2);
                // the reopened shard starts where the new one did: at the day's start
                Assert.Equal(time.ToDateTime().Date, db.GetFirstSensorDataTime());
            }
        }

        [Fact]
        public void SensorTimesSkipAShardWithoutSensorData()
        {
            const uint week1 = 1700000000, week2 = week1 + 8 * 24 * 3600;
            using (var db = new TelemetryDatabase(_root))
            {
                // a fresh database has no shard yet
                Assert.Empty(db.GetConfigurations());

                db.InsertImplantSensorData(new TelemetryAssessmentInfo { ImplantId = 42, Time = week1,
                    Trx = new[] { new TrxRssiInfo(), new TrxRssiInfo(), new TrxRssiInfo() } });
                // the next week's shard holds a message but no sensor data
                db.InsertGeneralMessage(new GeneralMessage(week2, 0x3011, 42, "snapshot"));
                db.FlushTelemetryDatabase();

                var times = db.GetImplantSensorDataStartEndTimesBetweenTwoTimes(42, week1.ToDateTime().AddDays(-1), week2.ToDateTime().AddDays(1));
                Assert.Equal(week1.ToDateTime(), times.Item1);
                Assert.Equal(week1.ToDateTime(), times.Item2);
            }
        }
    }
}
