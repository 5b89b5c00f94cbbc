using System.Collections.Generic;
using Newtonsoft.Json;

namespace BranoTor.BrideLin.DataTypes
{
    public class LoginPayload
    {
        [JsonProperty(PropertyName="region")]
        public string Region { get; set; }
    }

    /// <summary>
    /// Name and identifiers go in one body; DeviceNamePayload carries the name alone.
    /// </summary>
    public class RegisterDevicePayload
    {
        [JsonProperty(PropertyName="deviceName")]
        public string DeviceName { get; set; }

        [JsonProperty(PropertyName="deviceIdentifiers")]
        public IDictionary<string, string> DeviceIdentifiers { get; set; }
    }

    public class DeviceNamePayload
    {
        [JsonProperty(PropertyName="deviceName")]
        public string DeviceName { get; set; }
    }

    public class SerialNumberPayload
    {
        [JsonProperty(PropertyName="deviceIdentifiers")]
        public IDictionary<string, string> DeviceIdentifiers { get; set; }

        /// <summary>
        /// The dictionary is stored, not copied, so later changes by the caller show in the
        /// payload.
        /// </summary>
        public SerialNumberPayload(IDictionary<string, string> deviceIdentifiers)
        {
            DeviceIdentifiers = deviceIdentifiers;
        }
    }
}
