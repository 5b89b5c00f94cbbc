using Newtonsoft.Json;
using SharedBase;

namespace CheckPreInstalledVersionsService.JsonHelper
{
    /// <summary>
    /// Every property is Required.Always, so a config file missing any one of them fails to
    /// deserialize and is read as null.
    /// </summary>
    public class SiCConfigurationObject
    {
        /// <summary>
        /// Gets or sets the log interval in seconds.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public long LogIntervalSeconds { get; set; }

        /// <summary>
        /// Gets or sets the interval when a new log file is created in days.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public long NewLogFileIntervalDays { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the service checks for updates for beta
        /// versions.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public bool CheckForBetas { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the service checks for updates for RC
        /// versions.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public bool CheckForRCs { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether the service enables a notification in Windows, i.e. the 'pop up in the corner'.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public bool EnableWindowsNotifications { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="SiCConfigurationObject"/> class.
        /// </summary>
        /// <param name="serviceType">Service type.</param>
        public SiCConfigurationObject(int serviceType)
        {
            // The log intervals come from shared defaults for the given service type; the three
            // feature flags default to on.
            LogIntervalSeconds = CommonResources.GetConfigurationDefaultValueLogInterval(serviceType);
            NewLogFileIntervalDays = CommonResources.GetConfigurationDefaultValueNewLogFileInterval(serviceType);
            CheckForBetas = true;
            CheckForRCs = true;
            EnableWindowsNotifications = true;
        }

    }
}
