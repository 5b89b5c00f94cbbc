/*
 * Monitored service bound to the CheckRunningInstances type, adding nothing to the base class.
 */
using SharedBase;

namespace BranoTor.MonitoredServices
{
    public class SiCCheckRunningInstancesMonitoredService : SiCMonitoredService
    {
        public SiCCheckRunningInstancesMonitoredService()
            : base((int)SiEServiceType.CheckRunningInstances)
        {
            
        }
    }
}
