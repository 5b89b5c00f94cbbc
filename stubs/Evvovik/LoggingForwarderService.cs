// Stand-in for Evvovik.LoggingForwarderService (outside client library of the analytics log forwarder, a
// telemetry server that can't be had). Discovery finds a forwarder only where the appSettings value
// "LoggingForwarderFile" of this program points: the client appends each JSON item as one line to that
// file. Without the setting no forwarder is found.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Evvovik.Net.Http;
using Evvovik.Registration;
using Evvovik.Web;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Evvovik.LoggingForwarderService
{
    public interface ILoggingForwarderClient
    {
        void LogAsJson(object item, LogLevel logLevel);
    }

    public class LoggingForwarderServiceDiscovery
    {
        public const string ForwarderFileSetting = "LoggingForwarderFile";

        public LoggingForwarderServiceDiscovery(ILogger logger, ServiceClientFactory serviceClientFactory, ServerCertificatePinningHttpClientFactory httpClientFactory,
            ServiceConsumer serviceConsumer, MimeTypeLookup mimeTypeLookup) { }

        public Task<IEnumerable<ILoggingForwarderClient>> GetClients(string apiKey, string scheme, bool useDiscovery)
        {
            var path = ConfigurationManager.AppSettings[ForwarderFileSetting]?.Trim();
            IEnumerable<ILoggingForwarderClient> clients = string.IsNullOrEmpty(path)
                ? new ILoggingForwarderClient[0]
                : new ILoggingForwarderClient[] { new FileLoggingForwarderClient(path) };
            return Task.FromResult(clients);
        }
    }

    internal class FileLoggingForwarderClient : ILoggingForwarderClient
    {
        private static readonly object _lock = new object();
        private readonly string _path;

        public FileLoggingForwarderClient(string path)
        {
            _path = path;
        }

        public void LogAsJson(object item, LogLevel logLevel)
        {
            lock (_lock)
            {
                File.AppendAllText(_path, JsonConvert.SerializeObject(item, Formatting.None) + "\n");
            }
        }
    }
}
