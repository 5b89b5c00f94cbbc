/*
 * Runs the whole service against the fixture's seeded registry: one final release plus two betas
 * and an RC, of which only the 5.2.0 beta conflicts. Each test writes a config with WriteConfig,
 * starts a service instance and reads the JSON status messages the fixture collects from its pipe
 * listener. The "Service" collection keeps these tests from running alongside the others that
 * share the environment variables, pipe and registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CheckPreInstalledVersionsService.JsonHelper;
using SharedBase;
using SharedUtility.ServiceMessage;
using Xunit;
using Service = CheckPreInstalledVersionsService.CheckPreInstalledVersionsService;

namespace CheckPreInstalledVersionsService.Tests
{
    [Collection("Service")]
    public class ServiceRunTests
    {
        private const int _serviceType = (int)SiEServiceType.CheckPreInstalledVersions;
        private readonly ServiceFixture _fixture;

        public ServiceRunTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            _fixture.NewProgramData();
        }

        /// <summary>
        /// Writes the service's config file; a long interval keeps the timer from ticking in later tests.
        /// </summary>
        internal static void WriteConfig(long logIntervalSeconds = 3600, long newLogFileIntervalDays = 7, bool notifications = true)
        {
            // Starts from a forced default config, so values left by an earlier test do not leak
            // in, then overrides only the three settings tests vary.
            var config = Service.PrepareConfigFile(true);
            config.LogIntervalSeconds = logIntervalSeconds;
            config.NewLogFileIntervalDays = newLogFileIntervalDays;
            config.EnableWindowsNotifications = notifications;
            // Saved to the same path PrepareConfigFile uses, so the service finds these values
            // when it starts.
            SiCJsonConfigHelper.WriteJsonConfiguration(config, CommonResources.GetConfigurationFilePath(_serviceType));
        }

        [Fact]
        public void Start_WithConflictingInstalls_WritesLogAndSendsWarning()
        {
            WriteConfig();

            _fixture.StartService();
            var message = _fixture.WaitForMessage();

            // The one conflict yields a Warning with a single notification, whose id names the
            // legitimate version.
            Assert.Equal(ServiceStatus.Warning, message.Status);
            Assert.Equal(_serviceType, message.ServiceType);
            var notification = Assert.Single(message.Notifications);
            Assert.Equal("CheckPreInstalledVersions#CEREC 5.2.1", notification.MessageID);
            var elements = message.Translations.First(t => t.Locale == "en-US").MonitoredElements;
            // Of the four seeded installs only the 5.2.0 beta is marked failed, yet every install
            // still appears as a monitored element.
            Assert.Equal(new[] { "CEREC 5.2.0 Beta" }, elements.Where(e => e.ElementFailed).Select(e => e.Description));
            Assert.Equal(ServiceFixture.InstalledSoftware.Length, elements.Count);

            var logFile = Assert.Single(Directory.GetFiles(CommonResources.GetConfigurationLogsPath(_serviceType)));
            var data = Assert.Single(Assert.Single(SiCJsonConfigHelper.ReadJsonLogs(logFile)).Data);
            Assert.Equal(new[] { "CEREC 5.2.1 : CEREC 5.2.0 Beta" }, data.Notifications);
            // Both betas, 5.2.0 and 5.2.3, and the 5.1.0 RC are counted, whether they conflict or
            // not.
            Assert.Equal(2, data.InstalledBetasCount);
            Assert.Equal(1, data.InstalledRCsCount);
        }

        [Fact]
        public void TimerTick_ChangedConfig_IsReadAgain()
        {
            // A one-second interval makes the timer tick soon, and the next step relies on each
            // tick reading the config again.
            WriteConfig(logIntervalSeconds: 1);
            _fixture.StartService();
            Assert.Single(_fixture.WaitForMessage().Notifications);

            // Turning notifications off must show up in a later message with no notifications,
            // without a restart.
            WriteConfig(notifications: false);

            Assert.NotNull(_fixture.WaitForMessage(message => message.Notifications.Count == 0));
            // Lets a tick that was already running finish before the next test.
            Thread.Sleep(TimeSpan.FromSeconds(2));
        }

        [Fact]
        public void TimerTick_FailingCheck_ServiceKeepsRunning()
        {
            // One-second ticks give the check several chances to fail within the wait below.
            WriteConfig(logIntervalSeconds: 1);
            // A file where the log folder belongs makes every check fail.
            var logPath = CommonResources.GetConfigurationLogsPath(_serviceType);
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            File.WriteAllText(logPath, string.Empty);

            // Started as the README starts it, since the test host swallows exceptions on pool threads.
            var exe = typeof(Service).Assembly.Location;
            var lockFile = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "service.lock");
            // Runs the built service under mono-service in the foreground, with a lock file in
            // this test's ProgramData, so an exception that ends the process shows as an exit.
            using (var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} {Path.GetFileName(exe)}") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }))
            {
                // Five seconds spans several ticks. Still running at that point is the pass, and
                // the process is killed so it does not outlive the test.
                var exited = service.WaitForExit(5000);
                if (!exited)
                {
                    service.Kill();
                }

                Assert.False(exited, "service ended");
            }
        }

        [Fact]
        public void Start_UnreadableConfig_ChecksWithTheDefaultInterval()
        {
            WriteConfig();
            // A config file that lacks a setting cannot be read.
            var configFile = CommonResources.GetConfigurationFilePath(_serviceType);
            // Renaming the key leaves LogIntervalSeconds missing. A Warning still arrives, showing
            // the service ran its check anyway.
            File.WriteAllText(configFile, File.ReadAllText(configFile).Replace("\"LogIntervalSeconds\"", "\"Unknown\""));

            _fixture.StartService();

            Assert.Equal(ServiceStatus.Warning, _fixture.WaitForMessage().Status);
        }
    }
}
