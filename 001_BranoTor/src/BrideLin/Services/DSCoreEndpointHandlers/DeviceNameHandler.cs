/*
 * Handles a device name request. The untyped message is turned into a typed request and checked
 * for a non-empty name. The BrideLin monitored service is then looked up on the UI thread and
 * asked to store the new name. Each failure returns an error message instead of throwing, and
 * success returns an empty response payload.
 */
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
    internal static class DeviceNameHandler
    {

        /* This method handles requests on the device name endpoint and passes the new name to the BrideLin service. */
        public static async Task <DSCoreInternalMessage<DeviceNameResponse>> HandleRequest(DSCoreInternalMessage<object> message)
        {

            // A null result means the message was null or addressed to another endpoint; a
            // malformed body comes back instead as a message without data and with an error set,
            // handled below.
            DSCoreInternalMessage<DeviceNameRequest> typedMessage = RequestHandling.GetTypedRequestMessage<DeviceNameRequest>(message, DSCoreEndpoint.DeviceName);
            if (typedMessage == null)
            {
                LogError($"Incoming message had unexpected type.");
                return DSCoreInternalMessage<DeviceNameResponse>.InternalError(DSCoreEndpoint.DeviceName, $"Incoming message was invalid.");
            }

            DeviceNameRequest? request = typedMessage.Data;
   
            if (request == null)
            {
                LogError(typedMessage.Error.Message);

                return new DSCoreInternalMessage<DeviceNameResponse>
                {
                    Endpoint = DSCoreEndpoint.DeviceName,
                    Data = null,
                    Error = typedMessage.Error
                };
            }

            LogInfo($"Received request on endpoint {DSCoreEndpoint.DeviceName.Url()}.");

            string newName = request.DeviceName;
            if (string.IsNullOrEmpty(newName))
            {
                LogError($"Request is missing device name.");
                return DSCoreInternalMessage<DeviceNameResponse>.ClientError(DSCoreEndpoint.DeviceName, "Missing deviceName", 400);
            }

            // Invoke blocks the current thread until the service manager has been queried on the
            // UI thread, so only the lookup runs there.
            var serviceAsObject = Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Func<SiCMonitoredService?>(() =>
            {
                return SiCServicesMonitorManager.Instance.GetServiceByType((long)SiEServiceType.BrideLin);
            }));

            // The type pattern rejects both a missing service and a service of another type with
            // the same error.
            if (serviceAsObject is not SiCBrideLinMonitoredService service)
            {
                LogError($"SiCBrideLinMonitoredService is null.");
                return DSCoreInternalMessage<DeviceNameResponse>.InternalError(DSCoreEndpoint.DeviceName, $"SiCBrideLinMonitoredService is null.");
            }

            // Exceptions from this call are not caught here and reach the caller of HandleRequest.
            await service.SetUpdatedDeviceName(newName);

            return DSCoreInternalMessage<DeviceNameResponse>.Payload(DSCoreEndpoint.DeviceName, new DeviceNameResponse());

        }


    }
}
