/*
 * Covers the service's JSON log files: which file a run writes to under the rotation setting, and
 * how WriteJsonLog groups entries by version. The rotation test writes a config and plants two
 * aged log files. It then starts the service through the shared fixture and waits for its first
 * status message before reading the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CheckPreInstalledVersionsService.JsonHelper;
using SharedBase;
using Xunit;

namespace CheckPreInstalledVersionsService.Tests
{
    [Collection("Service")]
    public class LogFileTests
    {
        private readonly ServiceFixture _fixture;
        private readonly string _programData;

        public LogFileTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            _programData = fixture.NewProgramData();
        }

        /// <summary>
        /// Creates a log file holding an empty JSON array, dated daysOld days back, so the service
        /// judges its age from the file times.
        /// </summary>
        private static string OldLogFile(string logPath, string name, int daysOld)
        {
            var file = Path.Combine(logPath, name);
            File.WriteAllText(file, "[]");
            // Mono reports the last write time as the creation time.
            File.SetCreationTime(file, DateTime.Now.AddDays(-daysOld));
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-daysOld));
            return file;
        }

        /// <summary>
        /// A newest file 0 or 6 days old is reused under 7-day rotation. At 7 days it counts as too
        /// old, as does a 1-day-old file under 1-day rotation, so a file named with today's date is
        /// made instead.
        /// </summary>
        [Theory]
        [InlineData(0, 7, true)]
        [InlineData(6, 7, true)]
        [InlineData(7, 7, false)]
        [InlineData(1, 1, false)]
        public void Check_ReusesNewestLogFileWithinRotationDays(int newestDaysOld, int rotationDays, bool reused)
        {
            ServiceRunTests.WriteConfig(newLogFileIntervalDays: rotationDays);
            var logPath = CommonResources.GetConfigurationLogsPath((int)SiEServiceType.CheckPreInstalledVersions);
            Directory.CreateDirectory(logPath);
            var older = OldLogFile(logPath, "older.json", 30);
            var newest = OldLogFile(logPath, "newest.json", newestDaysOld);

            _fixture.StartService();
            _fixture.WaitForMessage();

            var dated = Path.Combine(logPath, $"CheckPreInstalledVersionsService-{DateTime.Now:yyyy-MM-dd}.json");
            // Reuse shows as exactly one block in the formerly empty newest file. The 30-day-old
            // file must stay empty either way, so only the newest file is ever a candidate.
            Assert.Equal(reused, SiCJsonConfigHelper.ReadJsonLogs(newest).Count == 1);
            Assert.Equal(!reused, File.Exists(dated));
            Assert.Empty(SiCJsonConfigHelper.ReadJsonLogs(older));
        }

        [Theory]
        [InlineData("1.0.0.0", 1, 2)]
        [InlineData("2.0.0.0", 2, 1)]
        public void WriteJsonLog_AppendsToLastBlockOfSameVersion(string version, int blocks, int entriesInLastBlock)
        {
            var file = Path.Combine(_programData, "log.json");
            SiCLogObject Block(string v) => new SiCLogObject { Version = v, Data = new List<SiCLogDataObject> { new SiCLogDataObject { TimeStamp = "t" } } };
            SiCJsonConfigHelper.WriteJsonLog(Block("0.9.0.0"), file);
            SiCJsonConfigHelper.WriteJsonLog(Block("1.0.0.0"), file);

            SiCJsonConfigHelper.WriteJsonLog(Block(version), file);

            var log = SiCJsonConfigHelper.ReadJsonLogs(file);
            Assert.Equal(blocks + 1, log.Count);
            Assert.Equal(entriesInLastBlock, log.Last().Data.Count);
        }
    }
}
