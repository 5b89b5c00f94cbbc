using Newtonsoft.Json;
using System.Collections.Generic;

namespace CheckPreInstalledVersionsService.JsonHelper
{
    /// <summary>
    /// One snapshot of a check; Order fixes the JSON property order so the log files stay stable
    /// between writes.
    /// </summary>
    public class SiCLogDataObject
    {
        /// <summary>
        /// Gets or sets the time stamp when the log was written to the log file.
        /// </summary>
        /// <value>Time stamp in ISO8601 format.</value>
        [JsonProperty(Required = Required.Always, Order = 1)]
        public string TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the name of the installed software.
        /// </summary>
        /// <value>List of software names.</value>
        [JsonProperty(Required = Required.Always, Order = 2)]
        public List<string> InstalledSoftware { get; set; }

        /// <summary>
        /// Gets or sets the number of installed betas.
        /// </summary>
        /// <value>Number of betas.</value>
        [JsonProperty(Required = Required.Always, Order = 3)]
        public int InstalledBetasCount { get; set; }

        /// <summary>
        /// Gets or sets the number of installed RCs.
        /// </summary>
        /// <value>Number of RCs.</value>
        [JsonProperty(Required = Required.Always, Order = 4)]
        public int InstalledRCsCount { get; set; }

        /// <summary>
        /// Gets or sets the notification.
        /// </summary>
        /// <value>List of notification messages.</value>
        [JsonProperty(Required = Required.Always, Order = 5)]
        public List<string> Notifications { get; set; }

        /// <summary>
        /// Lists start empty so that serializing a fresh object satisfies Required.Always instead
        /// of writing null.
        /// </summary>
        public SiCLogDataObject()
        {
            InstalledSoftware = new List<string>();
            Notifications = new List<string>();
        }
    }
}
