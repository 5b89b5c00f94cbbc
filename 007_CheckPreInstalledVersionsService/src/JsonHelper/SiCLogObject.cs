using Newtonsoft.Json;
using System.Collections.Generic;

namespace CheckPreInstalledVersionsService.JsonHelper
{
    /// <summary>
    /// Groups log snapshots under the service version that produced them; see WriteJsonLog for how
    /// blocks are merged.
    /// </summary>
    public class SiCLogObject
    {
        /// <summary>
        /// Gets or sets the version of the service.
        /// </summary>
        /// <value>String containing major, minor, patch and build.</value>
        [JsonProperty(Required = Required.Always, Order = 1)]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>Logged data.</value>
        [JsonProperty(Required = Required.Always, Order = 2)]
        public List<SiCLogDataObject> Data { get; set; }
    }
}
