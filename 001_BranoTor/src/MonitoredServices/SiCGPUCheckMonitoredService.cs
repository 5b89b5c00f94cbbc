/*
 * Monitored service for the GPUCheck type, using only base class behavior.
 */
using SharedBase;

namespace BranoTor.MonitoredServices
{
    public class SiCGPUCheckMonitoredService : SiCMonitoredService
    {
        public SiCGPUCheckMonitoredService()
            : base((int)SiEServiceType.GPUCheck)
        {
            
        }
    }
}
