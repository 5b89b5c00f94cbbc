// Stand-in for Thinktecture.Net.NetworkInformation.Adapters.NetworkInterfaceInformation (Thinktecture's
// adapter package is not available here): hands out the machine's network interfaces from
// System.Net.NetworkInformation.
using System.Net.NetworkInformation;

namespace Thinktecture.Net.NetworkInformation.Adapters
{
    public class NetworkInterfaceInformation
    {
        public NetworkInterface[] GetAllNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }
    }
}
