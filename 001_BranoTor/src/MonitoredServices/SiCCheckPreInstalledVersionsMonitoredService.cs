/*
 * Monitored service bound to the CheckPreInstalledVersions type, with no behavior beyond the base
 * class.
 */
using SharedBase;

namespace BranoTor.MonitoredServices
{
    public class SiCCheckPreInstalledVersionsMonitoredService : SiCMonitoredService
    {
        public SiCCheckPreInstalledVersionsMonitoredService()
            : base((int)SiEServiceType.CheckPreInstalledVersions)
        {
        }
    }
}
