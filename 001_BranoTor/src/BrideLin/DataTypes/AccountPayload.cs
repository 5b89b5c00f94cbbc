/*
 * Carries one account's display name, account ID, region, asset ID and device name, each mapped by
 * a Newtonsoft.Json attribute to a JSON key such as accountID or assetID.
 */
using System.Management;
using Newtonsoft.Json;

namespace BranoTor.BrideLin.DataTypes
{
    public class AccountPayload
    {
        [JsonProperty(PropertyName="displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName="accountID")]
        public string AccountId { get; set; }

        [JsonProperty(PropertyName="region")]
        public string Region { get; set; }

        [JsonProperty(PropertyName="assetID")]
        public string AssetId { get; set; }

        [JsonProperty(PropertyName="deviceName")]
        public string DeviceName { get; set; }
    }
}
