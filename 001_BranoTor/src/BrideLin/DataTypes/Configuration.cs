/*
 * Describes configuration data read from JSON. ConfigurationPayload holds an array of per-region
 * Configuration entries, each with a sign-up URL and a browser value, plus a default region and a
 * version string, all bound to their keys by Newtonsoft.Json attributes.
 */
using System;
using System.Management;
using Newtonsoft.Json;

namespace BranoTor.BrideLin.DataTypes
{
    public class Configuration
    {
        [JsonProperty(PropertyName="region")]
        public string Region { get; set; }
        
        [JsonProperty(PropertyName="signUp")]
        public string SignUpUrl { get; set; }
        
        [JsonProperty(PropertyName="browser")]
        public string Browser { get; set; }
    }


    public class ConfigurationPayload
    {
        [JsonProperty(PropertyName="configurations")]
        public Configuration[] Configurations { get; set; }

        [JsonProperty(PropertyName="defaultRegion")]
        public string DefaultRegion { get; set; }

        [JsonProperty(PropertyName="version")]
        public string Version { get; set; }
    }
}
