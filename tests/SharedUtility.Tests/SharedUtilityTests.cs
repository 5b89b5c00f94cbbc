/*
 * Tests for SharedUtility. They cover service status messages sent over a named pipe with a
 * four-byte length prefix, the parsing and ordering of full application names, and the reading of
 * installed applications from a registry hive set up under a temporary folder. Further tests cover
 * locale choice under a temporarily changed UI culture, embedded JSON resources, chunked text, and
 * string lookup. Each test gets its own pipe name or temporary folder, and the UI culture is put
 * back in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using PlatformBridge.Pipes;
using SharedBase;
using SharedUtility.Messaging;
using SharedUtility.RegistryUtility;
using SharedUtility.RegistryUtility.DataTypes;
using SharedUtility.ServiceMessage;
using VelbeTra;
using Xunit;

namespace SharedUtility.Tests
{
    public class ServiceMessagingTests
    {
        /// <summary>
        /// Returns false without sending when no listener accepts within connectTimeout, because
        /// &amp;&amp; skips the send.
        /// </summary>
        private static async Task<bool> SendAsync(string json, TimeSpan connectTimeout)
        {
            using (var client = new NamedPipeClient(SiCServiceMessaging.PipeName, PipeDirection.Out))
            {
                var payload = Encoding.UTF8.GetBytes(json);
                // BitConverter writes the length as four bytes in machine byte order; for "{}"
                // that is the length 2 followed by the two JSON bytes.
                return await client.ConnectAsync(connectTimeout) && await client.SendRequestAsync(() => BitConverter.GetBytes(payload.Length).Concat(payload).ToArray());
            }
        }

        [Fact]
        public async Task StatusMessageFromAServiceReachesMessageReceived()
        {
            // A pipe of its own, so that no other listener answers on it.
            SiCServiceMessaging.PipeName = "SharedUtility-Tests-" + Guid.NewGuid().ToString("N");
            var received = new TaskCompletionSource<string>();
            var messaging = SiCServiceMessaging.Instance;
            // Each call of the failing subscriber releases one count, so every WaitAsync below
            // matches one delivered message.
            var failed = new SemaphoreSlim(0);
            // Release comes before the throw, so the count still rises although the handler
            // faults.
            EventHandler<MessageReceivedEventArgs> failing = (sender, args) => { failed.Release(); throw new InvalidOperationException(); };
            messaging.MessageReceived += failing;
            // TrySetResult ignores any later delivery instead of throwing on a second result.
            EventHandler<MessageReceivedEventArgs> handler = (sender, args) => received.TrySetResult(args.Message);
            messaging.MessageReceived += handler;
            try
            {
                // A subscriber that throws costs no listener: after more such messages than the five
                // listeners, the status message below still arrives.
                for (int i = 0; i < 6; i++)
                {
                    // "{}" is a minimal JSON body, and the iteration number in the message shows
                    // which round failed.
                    Assert.True(await SendAsync("{}", TimeSpan.FromSeconds(10)), "send " + i);
                    Assert.True(await failed.WaitAsync(TimeSpan.FromSeconds(10)), "received " + i);
                }
                // Removed so the status message below goes only to the handler that records it.
                messaging.MessageReceived -= failing;

                // Name, icon and sequence come from CommonResources lookups for the same service
                // type.
                var message = new SiCServiceMessage
                {
                    ServiceType = (int)SiEServiceType.CheckPreInstalledVersions,
                    ServiceName = CommonResources.GetCompleteServiceName((int)SiEServiceType.CheckPreInstalledVersions),
                    ServiceVersion = ChangesetInfoPSCM.GetAssemblyVersion(),
                    TimeStamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ServiceIcon = CommonResources.GetServiceIcon((int)SiEServiceType.CheckPreInstalledVersions),
                    Sequence = CommonResources.GetServiceSequence((int)SiEServiceType.CheckPreInstalledVersions),
                    Status = ServiceStatus.Warning
                };
                // A single translation is added, and the check below relies on it through Single.
                message.Translations.Add(new SiCServiceTranslation { Locale = "en-US", MonitoredFeature = "Installed versions", StatusString = "Warning", Limit = string.Empty });

                // Framed as the service frames it: a four-byte length, then the UTF-8 JSON.
                using (var client = new NamedPipeClient(SiCServiceMessaging.PipeName, PipeDirection.Out))
                {
                    Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(10)), "connect");
                    // The payload is built inside the callback with the same framing that
                    // SendAsync uses.
                    Assert.True(await client.SendRequestAsync(() =>
                    {
                        var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
                        return BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();
                    }), "send");
                }

                // The 10-second delay bounds the wait, so an undelivered message fails the test
                // instead of hanging it.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(10))));
                // The event carries the message as JSON text, which is parsed back to compare its
                // fields.
                var arrived = JsonConvert.DeserializeObject<SiCServiceMessage>(await received.Task);
                Assert.Equal(ServiceStatus.Warning, arrived.Status);
                Assert.Equal("Warning", arrived.Translations.Single().StatusString);
            }
            finally
            {
                // The handler is removed and the listeners stopped in finally, so the singleton is
                // left idle even after a failure.
                messaging.MessageReceived -= handler;
                messaging.RequestStop();
            }

            // RequestStop also ends the listeners that replaced the used ones.
            Assert.False(await SendAsync("{}", TimeSpan.FromSeconds(2)), "listening after stop");
        }
    }

    public class DSSoftwareTests
    {
        /// <summary>
        /// Names follow "&lt;name&gt; SW &lt;version&gt;", optionally followed by a status and an
        /// iteration. "beta" gives Beta, while "RC" and "pre" give ReleaseCandidate. An RC without
        /// a number counts as iteration 1, and a final release has no iteration.
        /// </summary>
        [Theory]
        [InlineData("CEREC SW 5.1.0", "CEREC", "5.1.0", SoftwareReleaseStatus.Final, null)]
        [InlineData("CEREC SW 5.2.0 beta 2", "CEREC", "5.2.0", SoftwareReleaseStatus.Beta, 2)]
        [InlineData("inLab CAM SW 22.0.0 RC", "inLab CAM", "22.0.0", SoftwareReleaseStatus.ReleaseCandidate, 1)]
        [InlineData("Connect SW 4.5.0 pre 3", "Connect", "4.5.0", SoftwareReleaseStatus.ReleaseCandidate, 3)]
        public void FullApplicationNameIsParsed(string fullName, string name, string version, SoftwareReleaseStatus status, int? iteration)
        {
            var software = DSSoftware.FromFullApplicationName(fullName);

            Assert.Equal(name, software.Name);
            Assert.Equal(version, software.Version);
            Assert.Equal(status, software.ReleaseStatus);
            Assert.Equal(iteration, software.NonFinalIteration);
        }

        /// <summary>
        /// A name without " SW ", with nothing after it, or with a word where the version belongs
        /// gives null.
        /// </summary>
        [Theory]
        [InlineData("CEREC 5.1.0")]
        [InlineData("CEREC SW ")]
        [InlineData("CEREC SW release")]
        public void InvalidNamesGiveNull(string fullName)
        {
            Assert.Null(DSSoftware.FromFullApplicationName(fullName));
        }

        /// <summary>
        /// A higher version wins; at the same version a final release beats an rc, an rc beats a
        /// beta, and a higher rc number beats a lower one.
        /// </summary>
        [Theory]
        [InlineData("X SW 5.1.1", "X SW 5.1.0", true)]
        [InlineData("X SW 5.1.0", "X SW 5.2.0", false)]
        [InlineData("X SW 5.1.0", "X SW 5.1.0 rc 1", true)]
        [InlineData("X SW 5.1.0 beta 3", "X SW 5.1.0 rc 1", false)]
        [InlineData("X SW 5.1.0 rc 2", "X SW 5.1.0 rc 1", true)]
        [InlineData("X SW 5.1.0 rc 1", "X SW 5.1.0 rc 2", false)]
        public void NewerVersionIsRecognised(string first, string second, bool expected)
        {
            Assert.Equal(expected, DSSoftware.FromFullApplicationName(first).IsNewerThan(DSSoftware.FromFullApplicationName(second)));
        }

        [Fact]
        public void DifferentApplicationsCannotBeCompared()
        {
            // Only versions of the same application can be compared; different names make
            // IsNewerThan throw.
            Assert.Throws<InvalidOperationException>(() =>
                DSSoftware.FromFullApplicationName("CEREC SW 5.1.0").IsNewerThan(DSSoftware.FromFullApplicationName("Connect SW 5.1.0")));
        }
    }

    public class InstalledDSSoftwareServiceTests : IDisposable
    {
        private const string _setupKey = @"Software\Valtara Evvovik\CADCAM\Setup";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder and
        /// hive.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _registryFolder;

        public InstalledDSSoftwareServiceTests()
        {
            // Mono keeps the machine hive below this folder; it is read on the first registry use.
            _registryFolder = Path.Combine(_folder, "registry");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _registryFolder);
            Directory.CreateDirectory(_folder);
        }

        /// <summary>
        /// Runs after each test and removes the hive together with any files the test created.
        /// </summary>
        public void Dispose()
        {
            // The seeded hive lies inside the folder, every key of it already saved and closed.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Creates the entry under the setup key; a null location leaves the entry without an
        /// ApplicationLocation value.
        /// </summary>
        private void AddSetupEntry(RegistryKey setup, string name, string location)
        {
            using (var entry = setup.CreateSubKey(name))
            {
                if (location != null)
                {
                    entry.SetValue("ApplicationLocation", location);
                }
            }

            // Mono stores key names lower-cased; a folder with the original spelling beside the key
            // makes the listing give the names as Windows does.
            var setupFolder = Directory.GetDirectories(_registryFolder, "setup", SearchOption.AllDirectories).Single();
            Directory.CreateDirectory(Path.Combine(setupFolder, name));
        }

        [Fact]
        public void InstalledApplicationsAreReadFromTheSetupKey()
        {
            // An empty file is enough, since only the path of the executable is compared.
            var cerecExe = Path.Combine(_folder, "CERECWin10.exe");
            File.WriteAllText(cerecExe, string.Empty);
            var movedInLab = Path.Combine(_folder, "moved");
            // The using block closes the setup key before GetInstalledApplications reads the hive.
            using (var setup = Registry.LocalMachine.CreateSubKey(_setupKey))
            {
                AddSetupEntry(setup, "CEREC SW 5.1.0", cerecExe);
                AddSetupEntry(setup, "CEREC SW 5.1.2", null);
                AddSetupEntry(setup, "inLab CAM SW 22.0.0 beta 1", movedInLab);
                // An entry with another application name, which the test expects to find missing
                // from the result.
                AddSetupEntry(setup, "Other SW 1.0.0", cerecExe);
            }

            // Sorting by name makes the positions checked below fixed.
            var applications = InstalledDSSoftwareService.GetInstalledApplications().OrderBy(a => a.NewestSoftware.Name).ToList();

            Assert.Equal(2, applications.Count);
            // Two entries share a name, and the newer one, 5.1.2, is reported although it has no
            // location of its own.
            Assert.Equal("CEREC SW 5.1.2", applications[0].NewestSoftware.FullApplicationName);
            // The location comes from the older entry, 5.1.0, since the newest entry stores none.
            Assert.Equal(cerecExe, applications[0].ApplicationLocation);
            Assert.Equal(SoftwareReleaseStatus.Beta, applications[1].NewestSoftware.ReleaseStatus);
            // The expected path is the stored folder, then Bin, then the application name followed
            // by Win10.exe.
            Assert.Equal(Path.Combine(movedInLab, "Bin", "inLab CAMWin10.exe"), applications[1].ApplicationLocation);
        }
    }

    public class LocaleSelectorTests
    {
        /// <summary>
        /// An exact culture wins; otherwise a locale with the same language (fr-CA gives fr-FR);
        /// otherwise en-US.
        /// </summary>
        [Theory]
        [InlineData("fr-FR", "fr-FR")]
        [InlineData("fr-CA", "fr-FR")]
        [InlineData("sv-SE", "en-US")]
        public void BestLocaleIsChosen(string uiCulture, string expected)
        {
            Assert.Equal(expected, FindLocaleUnder(uiCulture, new List<string> { "de-DE", "en-US", "fr-FR" }));
        }

        [Fact]
        public void FirstLocaleIsTheLastResort()
        {
            // With en-US not offered, the first locale in the list is chosen.
            Assert.Equal("de-DE", FindLocaleUnder("sv-SE", new List<string> { "de-DE", "fr-FR" }));
        }

        /// <summary>
        /// Sets the thread's UI culture for the lookup and restores it in finally, so later tests
        /// on the thread keep their culture.
        /// </summary>
        private static string FindLocaleUnder(string uiCulture, List<string> availableLocales)
        {
            var previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture);
            try
            {
                return SiCLocaleSelector.FindLocale(availableLocales);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }
    }

    public class EmbeddedResourcesAndFormattingTests
    {
        private class Sample
        {
            /// <summary>
            /// Required.Always makes deserialization fail when the resource lacks Environment.
            /// </summary>
            [JsonProperty(Required = Required.Always)]
            public string Environment { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void JsonIsReadFromTheCallingAssembly()
        {
            // The resource is named by its namespace-qualified path inside the test assembly.
            var sample = EmbeddedResources.GetFromJson<Sample>("SharedUtility.Tests.TestData.Sample.json");

            Assert.Equal("DEV", sample.Environment);
            Assert.Equal(3, sample.Count);
            // A missing resource gives null rather than an exception.
            Assert.Null(EmbeddedResources.GetFromJson<Sample>("SharedUtility.Tests.TestData.Missing.json"));
        }

        /// <summary>
        /// Text is cut into pieces of at most maxChunkLength with the delimiter only between them:
        /// "abcdefghij" with 4 gives abcd, efgh and ij, an exact multiple ends without a trailing
        /// delimiter, and shorter text is returned unchanged.
        /// </summary>
        [Theory]
        [InlineData("abcdefghij", 4, "\n", "abcd\nefgh\nij")]
        [InlineData("abcdefgh", 4, "\n", "abcd\nefgh")]
        [InlineData("abcdef", 2, ", ", "ab, cd, ef")]
        [InlineData("abc", 4, "\n", "abc")]
        public void TextIsSplitIntoChunks(string text, int maxChunkLength, string delimiter, string expected)
        {
            Assert.Equal(expected, StringFormatting.SplitIntoChunks(text, maxChunkLength, delimiter));
        }

        [Fact]
        public void InvalidChunkArgumentsThrow()
        {
            // A chunk length of 0 is rejected; the two-argument call shows the delimiter has a
            // default.
            Assert.Throws<ArgumentOutOfRangeException>(() => StringFormatting.SplitIntoChunks("abc", 0));
            Assert.Throws<ArgumentNullException>(() => StringFormatting.SplitIntoChunks("abc", 2, null));
        }
    }

    public class VelbeTraTests
    {
        [Fact]
        public void StringsAreLookedUpByKey()
        {
            Assert.Equal("OK", VelbeTraWrapper.GetStringResource("String_IDS_StatusOK"));
            // An unknown key gives an empty string rather than null or an exception.
            Assert.Equal(string.Empty, VelbeTraWrapper.GetStringResource("String_IDS_NoSuchKey"));
        }

        [Fact]
        public void LanguageOverloadFallsBackToEnglishAndRestoresTheCulture()
        {
            var previous = CultureInfo.CurrentUICulture;

            // A de-DE request is expected to give the English text for this key.
            Assert.Equal("Installed versions", VelbeTraWrapper.GetStringResource("String_IDS_PreInstalledVersionsMonitoredFeature", "de-DE"));
            Assert.Equal(string.Empty, VelbeTraWrapper.GetStringResource("String_IDS_NoSuchKey", "de-DE"));
            // The current UI culture must be the same after the language overload as before it.
            Assert.Equal(previous, CultureInfo.CurrentUICulture);
        }
    }
}
