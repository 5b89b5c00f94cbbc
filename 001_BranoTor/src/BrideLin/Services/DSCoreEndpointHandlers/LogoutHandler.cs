using BranoTor.Managers;
using BranoTor.MonitoredServices;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;
using SharedBase;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static SharedUtility.Logging;

namespace BranoTor.BrideLin.Services.DSCoreEndpointHandlers
{
    /*
     * The LogoutHandler class handles requests on the logout endpoint. */
    public class LogoutHandler
    {
        /* This method handles requests on the logout endpoint.
         * On the UI thread, the notification timer of the BrideLin service is reset
         * and its account info is updated.
         */
        public static async Task<DSCoreInternalMessage<LogoutResponse>> HandleRequest(DSCoreInternalMessage<object> message)
        {
            DSCoreInternalMessage < LogoutRequest > typedMessage = RequestHandling.GetTypedRequestMessage<LogoutRequest>(message, DSCoreEndpoint.Logout);

            // The returned task completes once the delegate is queued or reaches its first await,
            // not when the account update finishes, so the response is sent before the refresh
            // completes.
            await Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
            {
               
               // Service lookup happens inside the dispatcher call because the monitor manager is
               // read on the UI thread.
               SiCBrideLinMonitoredService? brideLinService = SiCServicesMonitorManager.Instance.GetServiceByType((long)SiEServiceType.BrideLin) as SiCBrideLinMonitoredService;
               if (brideLinService == null)
                {
                    LogError($"SiCBrideLinMonitoredService missing.");
                    return;
                }

                brideLinService?.ResetNotificationTimer();

                // The delegate is async void, so a failure is logged here instead of reaching the
                // dispatcher as an unhandled exception.
                try
                {
                    await brideLinService.UpdateAccountInfo(true);
                }
                catch (Exception e)
                {
                    LogError($"Account update after logout failed: {e.Message}");
                }

            }), DispatcherPriority.Normal);
            
            // The typed request is never checked; logout always answers with an empty payload,
            // even if the service was missing.
            return DSCoreInternalMessage<LogoutResponse>.Payload(DSCoreEndpoint.Logout, new LogoutResponse());

        }


    }
}
