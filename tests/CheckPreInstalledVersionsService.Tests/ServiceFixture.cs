using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using SharedUtility.Messaging;
using SharedUtility.ServiceMessage;
using Xunit;
using Service = CheckPreInstalledVersionsService.CheckPreInstalledVersionsService;

namespace CheckPreInstalledVersionsService.Tests
{
    /// <summary>
    /// One temp folder for the whole run: Mono's registry store (MONO_REGISTRY_PATH, read once per
    /// process, so it is set before the first registry use) seeded with installed software, a
    /// ProgramData folder per test for the config and log files, and a listener on a pipe of its own.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public static readonly string[] InstalledSoftware =
        {
            "CEREC SW 5.2.1", "CEREC SW 5.2.0 Beta", "CEREC SW 5.2.3 Beta", "CEREC SW 5.1.0 RC"
        };

        private readonly string _root = Path.Combine(Path.GetTempPath(), "CPIVS-" + Guid.NewGuid().ToString("N"));
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();
        private readonly List<Service> _services = new List<Service>();

        public ServiceFixture()
        {
            var registryPath = Path.Combine(_root, "registry");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
            foreach (var software in InstalledSoftware)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Valtara Evvovik\CADCAM\Setup\" + software))
                {
                    key.SetValue("ApplicationLocation", @"C:\Program Files\CEREC");
                }
                // Mono keeps keys as lower-cased folders and lists subkeys by folder name: a folder
                // with the product's casing makes the name come back as Windows gives it.
                Directory.CreateDirectory(Path.Combine(registryPath, "LocalMachine", "software", "valtara evvovik", "cadcam", "setup", software));
            }

            SiCServiceMessaging.PipeName = "CPIVS-Tests-" + Guid.NewGuid().ToString("N");
            SiCServiceMessaging.Instance.MessageReceived += (sender, e) => _messages.Add(e.Message);
        }

        /// <summary>
        /// Points the config and log folders at a fresh folder and returns it.
        /// </summary>
        public string NewProgramData()
        {
            var programData = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(programData);
            Environment.SetEnvironmentVariable("ProgramData", programData);
            return programData;
        }

        /// <summary>
        /// Starts the service as the service control manager does: OnStart (through OnDebug) on a
        /// thread of its own.
        /// </summary>
        public void StartService()
        {
            while (_messages.TryTake(out _)) { }
            var service = new Service();
            _services.Add(service);
            Task.Run(() => service.OnDebug()).Wait();
        }

        public SiCServiceMessage WaitForMessage(Func<SiCServiceMessage, bool> until = null)
        {
            while (_messages.TryTake(out var json, TimeSpan.FromSeconds(30)))
            {
                var message = JsonConvert.DeserializeObject<SiCServiceMessage>(json);
                if (until == null || until(message))
                {
                    return message;
                }
            }

            throw new TimeoutException("No status message from the service.");
        }

        public void Dispose()
        {
            _services.ForEach(service => service.Dispose());
            SiCServiceMessaging.Instance.RequestStop();
            Environment.SetEnvironmentVariable("ProgramData", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
