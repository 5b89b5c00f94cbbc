/*
 * Checks that PrepareConfigFile creates the config file with default values, keeps later edits to
 * it, and rewrites the defaults when forced. The constructor gives each test a fresh ProgramData
 * folder, so no earlier file exists.
 */
using System.IO;
using SharedBase;
using Xunit;
using Service = CheckPreInstalledVersionsService.CheckPreInstalledVersionsService;

namespace CheckPreInstalledVersionsService.Tests
{
    [Collection("Service")]
    public class ConfigFileTests
    {
        public ConfigFileTests(ServiceFixture fixture)
        {
            fixture.NewProgramData();
        }

        [Fact]
        public void PrepareConfigFile_WritesDefaultsKeepsChangesUnlessForced()
        {
            var file = CommonResources.GetConfigurationFilePath((int)SiEServiceType.CheckPreInstalledVersions);

            var config = Service.PrepareConfigFile(false);

            Assert.True(File.Exists(file));
            Assert.Equal(new object[] { 60L, 7L, true, true, true },
                new object[] { config.LogIntervalSeconds, config.NewLogFileIntervalDays, config.CheckForBetas, config.CheckForRCs, config.EnableWindowsNotifications });

            // Turning 60 into 5 proves the file is read rather than a built-in default.
            File.WriteAllText(file, File.ReadAllText(file).Replace("60", "5"));
            Assert.Equal(5, Service.PrepareConfigFile(false).LogIntervalSeconds);
            Assert.Equal(60, Service.PrepareConfigFile(true).LogIntervalSeconds);
        }
    }
}
