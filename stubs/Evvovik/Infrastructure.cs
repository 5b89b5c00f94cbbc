// Stand-ins for the Evvovik networking, discovery and registration libraries (outside code) that
// NLogLayoutRenderers' AnalyticsV2Client wires together before it asks
// Evvovik.LoggingForwarderService.LoggingForwarderServiceDiscovery for a forwarder. Only their
// constructors are called; the stand-in discovery (LoggingForwarderService.cs) needs none of them,
// so they hold nothing and no multicast or network traffic takes place.
using System;
using System.Net;
using Microsoft.Extensions.Logging;
using Thinktecture.Net.NetworkInformation.Adapters;

namespace Evvovik.Net.Http
{
    public class ServerCertificatePinningHttpClientFactory
    {
        public ServerCertificatePinningHttpClientFactory(string publicKey) { }
    }
}

namespace Evvovik.Web
{
    public class MimeTypeLookup { }
}

namespace Evvovik.Net
{
    public class Subnet
    {
        public Subnet(NetworkInterfaceInformation networkInterfaceInformation) { }
    }

    public class ServiceConnectivity
    {
        public ServiceConnectivity(ILogger logger, Http.ServerCertificatePinningHttpClientFactory httpClientFactory) { }
    }

    public class SocketFactory { }
}

namespace Evvovik.Threading
{
    public class ThreadingUtility { }

    public class PeriodicTaskFactory
    {
        public PeriodicTaskFactory(ILogger logger, ThreadingUtility threadingUtility) { }
    }
}

namespace Evvovik.Discovery.Configuration
{
    public class InMemoryDiscoveryConfiguration
    {
        public InMemoryDiscoveryConfiguration(IPEndPoint multicastEndPoint, TimeSpan interval, TimeSpan timeout) { }
    }
}

namespace Evvovik.Discovery
{
    using Evvovik.Discovery.Configuration;
    using Evvovik.HardwareInfo;
    using Evvovik.Net;
    using Evvovik.Threading;

    public class NetworkInterfaceAddressInformation
    {
        public NetworkInterfaceAddressInformation(PeriodicTaskFactory periodicTaskFactory, NetworkInterfaceInformation networkInterfaceInformation) { }
    }

    public class MulticastClientFactory
    {
        public MulticastClientFactory(ILogger logger, SocketFactory socketFactory, NetworkInterfaceAddressInformation addressInformation) { }
    }

    public class DiscoveryMember
    {
        public DiscoveryMember(ILogger logger, Subnet subnet, InMemoryDiscoveryConfiguration configuration, HardwareFingerprint hardwareFingerprint,
            MulticastClientFactory multicastClientFactory, NetworkInterfaceInformation networkInterfaceInformation, NetworkInterfaceAddressInformation addressInformation) { }
    }

    public class DiscoveryClient
    {
        public DiscoveryClient(ILogger logger, DiscoveryMember discoveryMember, InMemoryDiscoveryConfiguration configuration, ThreadingUtility threadingUtility) { }
    }
}

namespace Evvovik.Registration
{
    using Evvovik.Discovery;
    using Evvovik.Net;
    using Evvovik.Net.Http;

    public class RegistrationClientFactory
    {
        public RegistrationClientFactory(ServerCertificatePinningHttpClientFactory httpClientFactory) { }
    }

    public class ServiceConsumer
    {
        public ServiceConsumer(ILogger logger, DiscoveryClient discoveryClient, ServiceConnectivity serviceConnectivity, RegistrationClientFactory registrationClientFactory) { }
    }

    public class ServiceClientFactory
    {
        public ServiceClientFactory(ILogger logger, ServiceConnectivity serviceConnectivity, ServerCertificatePinningHttpClientFactory httpClientFactory) { }
    }
}
