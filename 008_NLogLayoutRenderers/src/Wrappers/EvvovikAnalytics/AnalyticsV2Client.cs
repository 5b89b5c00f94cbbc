/*
 * Finds a running log forwarder service through multicast discovery and then sends log objects to
 * it one at a time. The constructor wires the discovery, registration and connectivity objects by
 * hand; they all share one internal-logger adapter and one certificate-pinning HTTP client
 * factory. It then blocks until discovery returns its clients and keeps the first one. If
 * discovery returns none, it logs to NLog's internal logger and throws
 * TypeInitializationException, which the logging target catches to leave analytics off.
 * GetForwarder exposes the chosen forwarder to the target.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    class AnalyticsV2Client : IAnalyticsClient, IDisposable
    {
        private string _apiKey;
        private Evvovik.LoggingForwarderService.ILoggingForwarderClient _client;
        private string _serverAddress = null;
        private int _serverPort = 0;
        /// <summary>
        /// Passed to ServerCertificatePinningHttpClientFactory, whose clients every object in the
        /// discovery graph shares.
        /// </summary>
        private const string _PUBLIC_KEY = "MIIBCgKCAQEA9t3xCDV7g1Bz4Y6cp2D3ziYHutSi1mX+XpHJnYIUR2Pahdejg2GsQWp2fI9Eg2pFbp41XkCb8GrTge382jvo/06Mjf/RPtM1z2pVGJbrhz9qM/elU6eXHGsM/R4p+THTJVSzqn9iTVz79TsUSkLSDh7nhJH48ygPa9pORsPL5/oJIZv88baHRC8g5Alzjf/BLxr0uShxsK8DEqpyqEwetVh4tJpCtLPTEJ5TyRledBRDFy0IT4A0XIhJK05FjdVIfpdKKZJ66sRjNPcQQkqIPU3HIgTQ0Rs2j12kVho4v6iYY/ywwQKavMOO1c09g7aU86SXtdGuN2MJqDgn1G7f0wIDAQAB";

        /// <summary>
        /// Returns the forwarder chosen in the constructor; it is non-null whenever construction
        /// succeeded.
        /// </summary>
        public Evvovik.LoggingForwarderService.ILoggingForwarderClient GetForwarder()
        {
            return _client;
        }

        public AnalyticsV2Client(string serverAddress, int serverPort, string apiKey)
        {
            _serverAddress = serverAddress;
            _serverPort = serverPort;
            _apiKey = apiKey;

            var logger = new NLogInternalLoggerWrapper();
            var httpClientFactory = new Evvovik.Net.Http.ServerCertificatePinningHttpClientFactory(_PUBLIC_KEY);
            var mimeTypeLookup = new Evvovik.Web.MimeTypeLookup();
            var lfsDiscovery = GetLfsDiscovery(logger, httpClientFactory, mimeTypeLookup);

            // .Result blocks the constructor until discovery finishes. When several forwarders are
            // found only the first is used, and an empty result leaves _client null.
            _client = lfsDiscovery.GetClients(_apiKey, "https", true).Result.FirstOrDefault();

            if(_client == null)
            {
                var msg = string.Format("AnalyticsV2Client: initialization failed. Could not find a running log forwarder service either via discovery or the configured address '{0}' and port '{1}'", serverAddress, serverPort);
                NLog.Common.InternalLogger.Error(msg);
                // Thrown instead of returning an instance without a forwarder, so a constructed
                // client always has one.
                throw new TypeInitializationException("AnalyticsV2Client", new Exception(msg));
            }
        }

        /// <summary>
        /// Builds the discovery graph in dependency order. Network-interface data feeds the subnet,
        /// fingerprint and address information, which feed the multicast client factory and
        /// discovery member, then the discovery client and service consumer, and finally the
        /// forwarder discovery. Each call creates a new graph.
        /// </summary>
        private static Evvovik.LoggingForwarderService.LoggingForwarderServiceDiscovery GetLfsDiscovery(NLogInternalLoggerWrapper logger, Evvovik.Net.Http.ServerCertificatePinningHttpClientFactory httpClientFactory, Evvovik.Web.MimeTypeLookup mimeTypeLookup)
        {
            // A fixed multicast group and port, together with timeouts of one and five seconds
            // whose roles InMemoryDiscoveryConfiguration defines.
            var configuration = new Evvovik.Discovery.Configuration.InMemoryDiscoveryConfiguration(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("239.0.0.222"), 2222), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
            var networkInterfaceInfo = 
                new Thinktecture.Net.NetworkInformation.Adapters.NetworkInterfaceInformation();
            var subnet = new Evvovik.Net.Subnet(networkInterfaceInfo);
            var hardwareFingerprint = new Evvovik.HardwareInfo.HardwareFingerprint(networkInterfaceInfo);
            var serviceConnectivity = new Evvovik.Net.ServiceConnectivity(logger, httpClientFactory);
            var socketFactory = new Evvovik.Net.SocketFactory();
            var threadingUtility = new Evvovik.Threading.ThreadingUtility();
            var networkInterfaceAddressInformation = new Evvovik.Discovery.NetworkInterfaceAddressInformation(new Evvovik.Threading.PeriodicTaskFactory(logger, threadingUtility), networkInterfaceInfo);
            var multicastClientFactory = new Evvovik.Discovery.MulticastClientFactory(logger, socketFactory, networkInterfaceAddressInformation);

            var discoveryMember = new Evvovik.Discovery.DiscoveryMember(logger, subnet, configuration, hardwareFingerprint, multicastClientFactory, networkInterfaceInfo, networkInterfaceAddressInformation);
            var discoveryClient = new Evvovik.Discovery.DiscoveryClient(logger, discoveryMember, configuration, threadingUtility);
            var registrationClientFactory = new Evvovik.Registration.RegistrationClientFactory(httpClientFactory);
            var serviceConsumer = new Evvovik.Registration.ServiceConsumer(logger, discoveryClient, serviceConnectivity, registrationClientFactory);
            var serviceClientFactory = new Evvovik.Registration.ServiceClientFactory(logger, serviceConnectivity, httpClientFactory);

            return new Evvovik.LoggingForwarderService.LoggingForwarderServiceDiscovery(logger, serviceClientFactory, httpClientFactory, serviceConsumer, mimeTypeLookup);
        }

        public void LogAsJson(IEnumerable<object> data)
        {
            // Each item is sent in its own call with LogLevel.None, so a batch of n objects makes
            // n calls to the forwarder.
            foreach(var itm in data)
            {
                _client.LogAsJson(itm, Microsoft.Extensions.Logging.LogLevel.None);
            }
        }

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // Only marks the instance as disposed; later calls find the flag set and do nothing.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
