/*
 * Builds the list of installed relevant software by scanning the registry through
 * InstalledDSSoftwareService and giving each entry a GUID. GUIDs persist in a JSON file in the
 * configuration logs folder. GetSoftwareList reuses the GUID of a matching stored entry and
 * invents a new one only when there is no match, so GUIDs stay stable only if the caller saves the
 * result with StoreSoftwareData. GetSoftwareByGuid reads the same file, so it finds only stored
 * software. Version checks decide which file formats and features each entry advertises.
 */
using BranoTor.BrideLin.DataTypes;
using Newtonsoft.Json;
using SharedBase;
using SharedUtility;
using SharedUtility.RegistryUtility;
using SharedUtility.RegistryUtility.DataTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BranoTor.BrideLin.Services
{
    public class SoftwareService
    {
        private const string _cerec = "CEREC";
        private const string _cerecOrtho = "CEREC Ortho";
        private const string _connect = "Connect";
        private const string _inLab = "inLab";
        private const string _inLabCam = "inLab CAM";
        private const string _softwareFileName = "InstalledSoftware.json";

        public static IEnumerable<Software> GetSoftwareList()
        {
            IEnumerable<Software> softwareFromRegistry = GetRelevantSoftwareFromRegistry();
            IEnumerable<Software> softwareFromFile = ReadSoftwareFile();

            // For each registry entry, the first stored entry that IsSameApplication matches
            // supplies the GUID; without a match, a fresh GUID is created on every call.
            return softwareFromRegistry.Map<Software, Software>((software) =>
            {
                Software softwareWithGuidFromFile = softwareFromFile.Where((otherSoftware) =>
                    software.IsSameApplication(otherSoftware)).FirstOrDefault();

                string guid = softwareWithGuidFromFile?.Guid ?? Guid.NewGuid().ToString();

                return software.Copy(guid: guid);
            });
        }

        public static bool StoreSoftwareData(IEnumerable<Software> installedSoftware)
        {
            try
            {
                // The cast requires the argument to be an IList<Software>; any other sequence
                // throws here, and the catch turns that into false.
                SoftwarePayload softwarePayload = new SoftwarePayload { InstalledSoftware = (IList<Software>)installedSoftware };
                string jsonSoftwarePayloadString = JsonConvert.SerializeObject(softwarePayload, Formatting.Indented);

                File.WriteAllText(SoftwareFilePath, jsonSoftwarePayloadString);

                return true;
            }
            catch (Exception exception)
            {
                SharedUtility.Logging.LogError(exception.Message);
                return false;
            }
        }

        public static Software GetSoftwareByGuid(string guid)
        {
            return ReadSoftwareFile().Where((software) => software.Guid == guid).FirstOrDefault();
        }

        private static IEnumerable<Software> ReadSoftwareFile()
        {
            // A missing file is logged as info and yields an empty list rather than an error.
            if (!File.Exists(SoftwareFilePath))
            {
                SharedUtility.Logging.LogInfo($"The file to store the software data has not yet been created.");
                return new Software[0];
            }

            try
            {
                string jsonSoftwarePayloadString = File.ReadAllText(SoftwareFilePath);
                SoftwarePayload softwarePayload = JsonConvert.DeserializeObject<SoftwarePayload>(jsonSoftwarePayloadString);

                // Read or parse failures, including a file whose JSON is null, end in the catch
                // and an empty list, so a damaged file only loses the stored GUIDs.
                return softwarePayload.InstalledSoftware;
            }
            catch (Exception exception)
            {
                SharedUtility.Logging.LogError(exception.Message);
                return new Software[0];
            }
        }

        private static IList<string> Whitelist { get; } = new List<string>() { _cerec, _connect, _inLab };
        private static IList<string> Blacklist { get; } = new List<string>() { _cerecOrtho };
        /// <summary>
        /// Computed once when the type is first used, so later changes to the path CommonResources
        /// returns are not picked up.
        /// </summary>
        private static string SoftwareFilePath { get; } = Path.Combine(CommonResources.GetConfigurationLogsPath(), _softwareFileName);

        /// <summary>
        /// Scans the Windows registry and returns all Dental Systems software with relevant information for the DS Hub pipeline. 
        /// </summary>
        private static IEnumerable<Software> GetRelevantSoftwareFromRegistry()
        {
            // An entry is kept only if it has a valid version name, and entries detected by
            // IsInLabCam are kept only when SupportsBlcFiles passes.
            return InstalledDSSoftwareService.GetNamesAndPathsOfInstalledApplications(Whitelist, Blacklist)
                .Where((application) =>
                {
                    string applicationName = application.Item1;

                    if (!InstalledDSSoftwareService.IsValidVersionName(applicationName))
                        return false;

                    return !InstalledDSSoftwareService.IsInLabCam(applicationName) || SupportsBlcFiles(applicationName);
                })
                .Map((application) =>
                {
                    (string name, string version) = InstalledDSSoftwareService.SplitNameAndVersion(application.Item1);

                    (int major, int minor, int patch)? parsedVersion = InstalledDSSoftwareService.GetMajorMinorPatch(version);
                    // The version is normalised to major.minor.patch when it parses; otherwise the
                    // raw version text from the name is kept.
                    if (parsedVersion.HasValue)
                        version = $"{parsedVersion.Value.major}.{parsedVersion.Value.minor}.{parsedVersion.Value.patch}";

                    // Features and file formats are decided from the full name with its version,
                    // not from the split name.
                    bool supportsOpenRequestsFromPms = SupportsOpenRequestsFromPms(application.Item1);

                    return new Software
                    {
                        Name = name,
                        Version = version,
                        FileFormats = GetFileFormatsForApplication(application.Item1),
                        SupportsOpenRequestsFromPms = supportsOpenRequestsFromPms,
                        ExecutablePath = application.Item2
                    };
                });
        }

        protected internal static IList<string> GetFileFormatsForApplication(string application)
        {
            if (string.IsNullOrEmpty(application))
                return new string[0];

            // Order matters: the _inLabCam check must come before _inLab because its text contains
            // _inLab, and Contains is a case-sensitive substring match, so a name containing
            // _cerecOrtho would also get dxd here.
            if (application.Contains(_cerec))
                return new List<string> { "dxd" };

            if (application.Contains(_inLabCam))
                return new List<string> { "blc" };

            if (application.Contains(_inLab))
                return new List<string> { "dxd" };

            return new string[0];
        }

        /// <summary>
        /// Returns true only for names detected by IsInLabCam whose version parses and meets the
        /// threshold; every rejection is logged.
        /// </summary>
        protected internal static bool SupportsBlcFiles(string applicationName)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                SharedUtility.Logging.LogError("Invalid input: $applicationName was null or empty.");
                return false;
            }

            if (!InstalledDSSoftwareService.IsInLabCam(applicationName))
                return false;

            (string name, string version) = InstalledDSSoftwareService.SplitNameAndVersion(applicationName);

            if (string.IsNullOrWhiteSpace(version))
            {
                SharedUtility.Logging.LogError("The given application name did not contain a valid version.");
                return false;
            }

            // For example, version "22.2.1 beta" becomes "22.2.1", with major "22" and the second
            // dotted part "2" used as patch, so the result is true; "22.1" gives false and "23"
            // gives true.
            string numericalVersion = version;
            if (version.Contains(' '))
            {
                string[] versionParts = version.Split(' ');
                numericalVersion = versionParts[0];
            }

            // Without a dot the second part defaults to 0, so a bare "22" is treated as 22.0 and
            // does not qualify.
            string patch = "0";
            string major = numericalVersion;
            if (numericalVersion.Contains('.'))
            {
                string[] parts = numericalVersion.Split('.');
                major = parts[0];
                patch = parts[1];
            }

            bool couldParseMajor = int.TryParse(major, out int majorVersion);
            if (!couldParseMajor)
            {
                SharedUtility.Logging.LogError($"Could not parse major version.");
                return false;
            }

            // Only major version 22 needs the second version part; below 22 never supports BLC
            // files and above 22 always does.
            if (majorVersion < 22)
            {
                SharedUtility.Logging.LogInfo($"{applicationName} does not support BLC files.");
                return false;

            }
            else if (majorVersion > 22)
            {
                SharedUtility.Logging.LogInfo($"{applicationName} supports BLC files.");
                return true;
            }

            bool couldParsePatch = int.TryParse(patch, out int patchVersion);
            if (!couldParsePatch)
            {
                SharedUtility.Logging.LogError($"Cannot tell whether this version of inLab CAM 22 supports BLC files. Assuming it cannot.");
                return false;
            }
            else if (patchVersion < 2)
            {
                SharedUtility.Logging.LogInfo($"{applicationName} does not support BLC files.");
                return false;
            }

            SharedUtility.Logging.LogInfo($"{applicationName} supports BLC files.");
            return true;
        }

        protected internal static bool SupportsOpenRequestsFromPms(string applicationName)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                SharedUtility.Logging.LogError("Invalid input: $applicationName was null or empty.");
                return false;
            }

            DSSoftware application = DSSoftware.FromFullApplicationName(applicationName);

            // A name the parser rejects counts as unsupported instead of throwing.
            if (application == null || !application.IsValid())
            {
                SharedUtility.Logging.LogError($"{applicationName} is not a valid DS application name.");
                return false;
            }

            // The reference versions are parsed on each call; an application qualifies only if its
            // Name equals one reference's Name and IsNewerThan reports it newer than that
            // reference.
            DSSoftware minimumVersionCerec = DSSoftware.FromFullApplicationName("CEREC SW 5.2.7");
            DSSoftware minimumVersionConnect = DSSoftware.FromFullApplicationName("Connect SW 5.2.6");

            bool supported =
                (application.Name == minimumVersionCerec.Name && application.IsNewerThan(minimumVersionCerec)) ||
                (application.Name == minimumVersionConnect.Name && application.IsNewerThan(minimumVersionConnect));

            if (supported)
            {
                SharedUtility.Logging.LogInfo($"{applicationName} supports PMS open requests.");
                return true;
            }

            SharedUtility.Logging.LogInfo($"{applicationName} does not support PMS open requests.");
            return false;

        }
    }
}
