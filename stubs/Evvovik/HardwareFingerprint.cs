// Stand-in for Evvovik.HardwareInfo.HardwareFingerprint (outside library): the fingerprint is the
// SHA-256 of the sorted hardware (MAC) addresses of the given network interfaces, Base64 without padding.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Thinktecture.Net.NetworkInformation.Adapters;

namespace Evvovik.HardwareInfo
{
    public class HardwareFingerprint
    {
        public HardwareFingerprint(NetworkInterfaceInformation networkInterfaceInformation)
        {
            var addresses = networkInterfaceInformation.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Any(c => c != '0'))
                .Distinct()
                .OrderBy(a => a, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.ASCII.GetBytes(string.Join(";", addresses)));
                Fingerprint = Convert.ToBase64String(hash).TrimEnd('=');
            }
        }

        public string Fingerprint { get; }
    }
}
