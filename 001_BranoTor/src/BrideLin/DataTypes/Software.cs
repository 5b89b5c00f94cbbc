using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BranoTor.BrideLin.DataTypes
{
    public class Software
    {
        [JsonProperty(PropertyName="name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName="version")]
        public string Version { get; set; }

        [JsonProperty(PropertyName="fileFormats")]
        public IList<string> FileFormats { get; set; }

        [JsonProperty(PropertyName="supportsOpenRequestsFromPms")]
        public bool SupportsOpenRequestsFromPms { get; set; }

        /// <summary>
        /// Stored in InstalledSoftware.json; left out of what is sent to the server.
        /// </summary>
        [JsonProperty(PropertyName="executablePath")]
        public string ExecutablePath { get; set; }

        [JsonProperty(PropertyName="guid")]
        public string Guid { get; set; }

        /// <summary>
        /// An application is identified by its name and version, not by its Guid or path.
        /// </summary>
        public bool IsSameApplication(Software other)
        {
            return other != null && Name == other.Name && Version == other.Version;
        }

        public Software Copy(string guid)
        {
            return new Software
            {
                Name = Name,
                Version = Version,
                FileFormats = FileFormats,
                SupportsOpenRequestsFromPms = SupportsOpenRequestsFromPms,
                ExecutablePath = ExecutablePath,
                Guid = guid
            };
        }
    }

    public class SoftwarePayload
    {
        [JsonProperty(PropertyName="installedSoftware")]
        public IList<Software> InstalledSoftware { get; set; }

        /// <summary>
        /// Replaces the list by copies without paths, so the caller's Software objects keep theirs.
        /// </summary>
        public void RemoveExecutablePaths()
        {
            InstalledSoftware = InstalledSoftware?.Select(software =>
            {
                Software copy = software.Copy(software.Guid);
                copy.ExecutablePath = null;
                return copy;
            }).ToList();
        }
    }
}
