/*
 * Turns the untyped data of an endpoint message into a typed message by re-serializing its JObject
 * and deserializing the text into T.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlatformBridge.DSCore;
using System;
using static SharedUtility.Logging;

namespace BranoTor.BrideLin.Services.DSCoreEndpointHandlers
{
    internal static class RequestHandling
    {
        /// <summary>
        /// Returns null for a null message or a different endpoint. Returns an internal-error
        /// message when the data is not a JObject or cannot be deserialized, and otherwise a
        /// payload with the typed data.
        /// </summary>
        public static DSCoreInternalMessage<T>? GetTypedRequestMessage<T>(DSCoreInternalMessage<object> message, DSCoreEndpoint endpoint) where T : class
        {
            if (message == null || message.Endpoint != endpoint)
            {
                LogError($"Invalid input.");
                return null;
            }

            if (message.Data is not JObject jsonObject)
            {
                LogError($"Received unexpected request data.");

                return DSCoreInternalMessage<T>.InternalError(message.Endpoint, "Unexpected data");
            }

            try
            {
                T resultData = JsonConvert.DeserializeObject<T>(jsonObject.ToString());

                return DSCoreInternalMessage<T>.Payload(message.Endpoint, resultData);

            }
            catch (Exception)
            {
                LogError($"Received unexpected request data.");
                return DSCoreInternalMessage<T>.InternalError(message.Endpoint, "Unexpected data");
            }
        }
    }
}
