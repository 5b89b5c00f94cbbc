/*
 * Defines the models for the deviceName call: a request with a required name, and an empty
 * response.
 */
using Newtonsoft.Json;

namespace PlatformBridge.DSCore.Models
{
    public class DeviceNameRequest
    {
        [JsonProperty(PropertyName = "deviceName", Required = Required.Always)]
        public string DeviceName { get; set; }
    }

    public class DeviceNameResponse { }
}
