/*
 * Loads the custom NLog plug-ins the way a configuration file would, through an extensions entry,
 * and checks their output. The plug-ins are the callsiteex renderer, the crypt wrapper, the
 * analytics target, and the wrapper that sends Microsoft.Extensions.Logging calls to NLog's
 * internal logger. Renderer tests log into an in-memory target. The target test runs in a separate
 * application domain whose config file sets its switches and points its output at a temporary
 * file, which is read back as one JSON line per event.
 */
using Evvovik.Cryptography;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Fluent;
using NLog.LayoutRenderers.Wrappers.EvvovikAnalytics;
using NLog.Targets;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace NLogLayoutRenderers.Tests
{
    /// <summary>
    /// The plug-ins as NLog loads them from an XML configuration with an extensions entry.
    /// </summary>
    public class NLogPluginTests
    {
        /// <summary>
        /// throwConfigExceptions makes a plug-in that fails to load fail the test instead of
        /// silently logging nothing. Info and higher events go to the analytics target.
        /// </summary>
        private const string TargetConfig = @"<nlog throwConfigExceptions='true' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <extensions><add assembly='NLogLayoutRenderers' /></extensions>
  <targets><target xsi:type='EvvovikLoggingService' name='analytics' /></targets>
  <rules><logger name='*' minlevel='Info' writeTo='analytics' /></rules>
</nlog>";

        private static LogFactory CreateFactory(string layout, out MemoryTarget memory)
        {
            // The extensions entry registers the plug-in assembly with this configuration. The
            // memory target is added in code, so each test chooses its own layout.
            var config = new XmlLoggingConfiguration(XmlReader.Create(new StringReader(
                "<nlog throwConfigExceptions='true'><extensions><add assembly='NLogLayoutRenderers' /></extensions></nlog>")), null);
            memory = new MemoryTarget("memory") { Layout = layout };
            config.AddRuleForAllLevels(memory);
            return new LogFactory(config);
        }

        /// <summary>
        /// The compiler fills in the calling line and file, so expected values follow any edit to
        /// this file.
        /// </summary>
        private static int Line([CallerLineNumber] int line = 0) => line;

        private static string ThisFile([CallerFilePath] string path = null) => path;

        [Fact]
        public void CallSiteExRendersTheExplicitCallerMethodFileAndLine()
        {
            using (var factory = CreateFactory("${callsiteex}|${callsiteex:FileName=true:IncludeSourcePath=false}|${callsiteex:MethodName=false:FileName=true}", out var memory))
            {
                // The line number is taken on the same source line as the Write call, so it equals
                // the line the renderer reports.
                factory.GetLogger("test").Info().Message("hello").Write(); int line = Line();

                // The three parts expected are: the method name alone; the method plus the bare
                // file name and line; and, with the method name off, the full source path and
                // line.
                Assert.Equal($"{nameof(CallSiteExRendersTheExplicitCallerMethodFileAndLine)}|{nameof(CallSiteExRendersTheExplicitCallerMethodFileAndLine)}(NLogPluginTests.cs:{line})|({ThisFile()}:{line})", memory.Logs.Single());
            }
        }

        [Fact]
        public void CryptOutputIsBase64ThatRijndaelCryptDecrypts()
        {
            // Each message passes through crypt and is stored in the memory target as Base64 text.
            using (var factory = CreateFactory("${crypt:inner=${message}}", out var memory))
            {
                var logger = factory.GetLogger("test");
                logger.Info("first secret");
                logger.Info("second secret, longer than one cipher block");

                // The second message spans more than one cipher block, so the round trip checks
                // multi-block output too.
                Assert.Equal(new[] { "first secret", "second secret, longer than one cipher block" },
                    memory.Logs.Select(l => RijndaelCrypt.Decrypt(Convert.FromBase64String(l))));
            }
        }

        [Fact]
        public void TargetDeliversOneJsonObjectPerEventToTheForwarder()
        {
            // Both switches are on: participation true and an API key set.
            var sent = LogThroughTargetInDomain("true", "test-key");

            Assert.Equal(2, sent.Length);
            var first = JObject.Parse(sent[0]);
            var header = (JObject)first["header"];
            // The header must hold a computed hardware fingerprint, the process and thread names,
            // the call site inside LogTwoEvents, a PC type, and the scanner serial number taken
            // from the global diagnostics context.
            Assert.NotEqual("<undefined>", (string)header["_hardwareFingerprint"]);
            Assert.False(string.IsNullOrEmpty((string)header["_processName"]));
            Assert.Equal(nameof(LogTwoEvents), (string)header["methodName"]);
            Assert.EndsWith("NLogPluginTests.cs", (string)header["file"]);
            Assert.True((int)header["logLine"] > 0);
            Assert.False(string.IsNullOrEmpty((string)header["threadName"]));
            Assert.NotNull(header["pcType"]["name"]);
            Assert.Equal("SN-1", (string)header["scannerType"]["serialNumber"]);
            // The message text, itself JSON, is merged into the top level next to a date-typed
            // msg_time and the logger name.
            Assert.Equal(JTokenType.Date, first["msg_time"].Type);
            Assert.Equal("Analytics", (string)first["logger"]);
            Assert.Equal("started", (string)first["event"]);
            Assert.Equal(2, (int)first["count"]);
            Assert.Equal("stopped", (string)JObject.Parse(sent[1])["event"]);
        }

        /// <summary>
        /// A missing switch, or a participation value other than true such as false or 0, must stop
        /// sending, so the output file is absent or empty.
        /// </summary>
        [Theory]
        [InlineData(null, "test-key")]
        [InlineData("true", null)]
        [InlineData("false", "test-key")]
        [InlineData("0", "test-key")]
        public void TargetSendsNothingWithoutParticipationOrApiKey(string participation, string apiKey)
        {
            Assert.Empty(LogThroughTargetInDomain(participation, apiKey));
        }

        [Fact]
        public void InternalLoggerWrapperWritesTheFormattedMessage()
        {
            var writer = new StringWriter();
            InternalLogger.LogWriter = writer;
            InternalLogger.LogLevel = NLog.LogLevel.Info;
            // InternalLogger is process-wide, so Reset runs in finally and later tests see its
            // default state.
            try
            {
                // The {Port} placeholder is filled from the argument, so the text written is the
                // formatted message.
                new NLogInternalLoggerWrapper().LogInformation("forwarder found at port {Port}", 2222);
            }
            finally
            {
                InternalLogger.Reset();
            }

            Assert.Contains("forwarder found at port 2222", writer.ToString());
        }

        /// <summary>
        /// The target reads its switches from the program's appSettings, so each run gets its own
        /// application domain with its own configuration file in a temporary folder.
        /// </summary>
        private static string[] LogThroughTargetInDomain(string participation, string apiKey)
        {
            // A unique folder per run keeps repeated runs from reading each other's output.
            var dir = Path.Combine(Path.GetTempPath(), "nlogplugins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var sentFile = Path.Combine(dir, "forwarder.jsonl");
                var configFile = Path.Combine(dir, "app.config");
                // The output path is always set, while the two switches are added only when given,
                // so null tests a missing setting.
                var settings = new XElement("appSettings", new XElement("add", new XAttribute("key", "LoggingForwarderFile"), new XAttribute("value", sentFile)));
                if (participation != null)
                    settings.Add(new XElement("add", new XAttribute("key", "ParticipationEnabled"), new XAttribute("value", participation)));
                if (apiKey != null)
                    settings.Add(new XElement("add", new XAttribute("key", "AnalyticsAPIKey"), new XAttribute("value", apiKey)));
                new XElement("configuration", settings).Save(configFile);

                // The domain loads assemblies from the test assembly's folder and reads the
                // configuration file just written.
                var domain = AppDomain.CreateDomain("target", null, new AppDomainSetup
                {
                    ApplicationBase = Path.GetDirectoryName(new Uri(typeof(NLogPluginTests).Assembly.CodeBase).LocalPath),
                    ConfigurationFile = configFile
                });
                try
                {
                    // DoCallBack runs the static method inside the new domain, where the target
                    // reads the written appSettings.
                    domain.DoCallBack(LogTwoEvents);
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
                // No file means nothing was sent.
                return File.Exists(sentFile) ? File.ReadAllLines(sentFile) : new string[0];
            }
            finally
            {
                // The folder is removed even when the domain call throws.
                Directory.Delete(dir, true);
            }
        }

        private static void LogTwoEvents()
        {
            // Static state belongs to each application domain, so the serial number must be set
            // here, inside the new domain.
            GlobalDiagnosticsContext.Set("ScannerSerialNumber", "SN-1");
            // Disposing the factory closes the target before the callback returns and the domain
            // unloads.
            using (var factory = new LogFactory(new XmlLoggingConfiguration(XmlReader.Create(new StringReader(TargetConfig)), null)))
            {
                var logger = factory.GetLogger("Analytics");
                // One event is logged through the fluent builder and one directly, so both call
                // paths reach the target.
                logger.Info().Message("{\"event\":\"started\",\"count\":2}").Write();
                logger.Info("{\"event\":\"stopped\"}");
            }
        }
    }
}
