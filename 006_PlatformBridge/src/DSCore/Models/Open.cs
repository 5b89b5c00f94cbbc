/*
 * Defines the JSON models for the open call. Required.Always makes Newtonsoft reject input where
 * downloadURL, softwareGUID or state is missing or null. fileName and extension are optional and
 * stay null when absent.
 */
using Newtonsoft.Json;

namespace PlatformBridge.DSCore.Models
{
    public class OpenRequest
    {
        [JsonProperty(PropertyName = "downloadURL", Required = Required.Always)]
        public string DownloadUrl { get; set; }

        [JsonProperty(PropertyName = "softwareGUID", Required = Required.Always)]
        public string SoftwareGuid { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "extension")]
        public string Extension { get; set; }
    }

    public class OpenResponse
    {
        [JsonProperty(PropertyName = "state", Required = Required.Always)]
        public bool State { get; set; }

        [JsonProperty(PropertyName = "softwareGUID", Required = Required.Always)]
        public string SoftwareGuid { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }
    }
}
