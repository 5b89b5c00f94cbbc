/*
 * Monitored service for system up time. Its command is enabled with a localized toast label, and
 * running it logs the action and restarts Windows.
 */
using SharedUtility;
using VelbeTra;
using SharedBase;

namespace BranoTor.MonitoredServices
{
    public class SiCSystemUpTimeMonitoredService : SiCMonitoredService
    {
        public SiCSystemUpTimeMonitoredService()
            : base((int)SiEServiceType.SystemUpTime)
        {
            HasCommand = true;
            ToastCommandName = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_SystemUpTimeCommand");
        }

        protected override void ExecuteCommandAction(object parameter)
        {
            Logging.LogInfo("Executing Command for " + ServiceName + " (Restart)");
            // The -r option restarts and -t 0 sets a zero-second delay, so the restart starts
            // without waiting.
            System.Diagnostics.Process.Start("shutdown.exe", " -r -t 0");
        }
    }
}
