using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using SharedUtility;
using SharedUtility.RegistryUtility.DataTypes;

namespace SharedUtility.RegistryUtility
{
    /// <summary>
    /// A service for getting names and paths of installed Valtara Evvovik software applications.
    /// </summary>
    public class InstalledDSSoftwareService
    {
        /// <summary>
        /// The registry key for application setup.
        /// </summary>
        private const string _applicationSetupKey = @"Software\Valtara Evvovik\CADCAM\Setup";

        /// <summary>
        /// The registry value name for application locations.
        /// </summary>
        private const string _applicationLocationValue = "ApplicationLocation";

        /// <summary>
        /// The directory where the main executables reside.
        /// </summary>
        private const string _executableDirectory = "Bin";

        /// <summary>
        /// The suffix the main executables carry.
        /// </summary>
        private const string _executableSuffix = "Win10.exe";

        /// <summary>
        /// Gets all found Valtara Evvovik main applications by path only in no particular order.
        /// </summary>
        /// <returns>All found DS main applications by path in no particular order.</returns>
        public static IEnumerable<string> GetPathsOfInstalledApplications()
            => FunctionalHelpers.Map(GetInstalledApplications(null, null), (DSSoftwareContainer application) => application.ApplicationLocation);

        /// <summary>
        /// Gets all found Valtara Evvovik main applications by name and path in no particular order.
        /// </summary>
        /// <param name="whitelist"></param>
        /// <param name="blacklist"></param>
        /// <returns>All found DS main applications by name and path in no particular order.</returns>
        public static IEnumerable<(string, string)> GetNamesAndPathsOfInstalledApplications(IList<string> whitelist = null, IList<string> blacklist = null)
            => FunctionalHelpers.Map(
                GetInstalledApplications(whitelist, blacklist),
                (DSSoftwareContainer mainApplication) => (mainApplication.NewestSoftware?.FullApplicationName, mainApplication.ApplicationLocation));

        /// <summary>
        /// Gets all found Valtara Evvovik main applications as objects.
        /// </summary>
        /// <param name="whitelist"></param>
        /// <param name="blacklist"></param>
        /// <returns>A list of all found instances of a container for applications.</returns>
        public static IEnumerable<DSSoftwareContainer> GetInstalledApplications(IList<string> whitelist = null, IList<string> blacklist = null)
        {
            // GetSubkeys returns null when the setup key is missing or unreadable; the filter
            // below then logs an error and yields an empty list, so no applications are reported.
            IList<string> subKeysOfApplications = RegistryWrapper.GetSubkeys(RegistrySections.LocalMachine, _applicationSetupKey);

            // Apply filter.
            IList<string> filteredApplications;
            // A null whitelist selects the built-in product names; in that case any blacklist
            // passed in is ignored.
            if (whitelist == null)
            {
                filteredApplications = FilterApplications(subKeysOfApplications);
            }
            else
            {
                filteredApplications = FilterApplications(subKeysOfApplications, whitelist, blacklist);
            }

            // Iterate over found apps and try to get their executable from the registry.
            List<(string, string)> installedApplications = new List<(string, string)>();
            List<string> updates = new List<string>();

            // Using a for-loop for performance.
            foreach (string applicationName in filteredApplications)
            {
                // Yields a path such as "HKEY_LOCAL_MACHINE\Software\...\Setup\<name>", the fully
                // qualified form that Registry.GetValue expects.
                string registryPath = String.Join(@"\", RegistrySections.LocalMachine.AsString(), _applicationSetupKey, applicationName);

                string fixedAppName = applicationName;

                // A bare "inLab" entry is renamed to "inLab CAD" so that it parses as the current
                // product, while "inLab CAM" and "inLab CAD" entries stay as they are.
                if (applicationName.Contains("inLab")
                    && !applicationName.Contains("inLab CAM")
                    && !applicationName.Contains("inLab CAD"))
                {
                    fixedAppName = applicationName.Replace("inLab", "inLab CAD"); // There is no inLab installation anymore.
                }

                // The wrapper returns null for a missing value, an unreadable key or a value that
                // is not a string, so all of these are treated as an update.
                string executablePath = RegistryWrapper.GetValue<string>(registryPath, _applicationLocationValue, null);

                // An entry without a location is kept only as a name and later attached to every
                // main application container.
                if (String.IsNullOrEmpty(executablePath))
                {
                    // Software is just an update.
                    updates.Add(fixedAppName);
                }
                else if (File.Exists(executablePath))
                {
                    // Found the correct path in registry.
                    installedApplications.Add((fixedAppName, executablePath));
                }
                else
                {
                    // Path in registry is outdated because software was installed in a different directory later on.
                    string executableName = GetExecutableNameFromApplicationName(applicationName);

                    // The stored location is treated as an install root, giving
                    // "<location>\Bin\<exe>". The result is not checked for existence, and an
                    // unmatched name gives an empty file name, so the path ends at the Bin
                    // directory.
                    string guessedExecutablePath = Path.Combine(executablePath, _executableDirectory, executableName);

                    installedApplications.Add((fixedAppName, guessedExecutablePath));
                }
            }

            // Entries whose name cannot be parsed into a DSSoftware are dropped here instead of
            // producing null containers.
            IEnumerable<DSSoftwareContainer> applicationContainers = FunctionalHelpers.MapNotNull(
                installedApplications,
                ((string, string) app) => MakeContainerFromNameAndPath(app.Item1, app.Item2));

            // Add all updates to their respective container.
            FunctionalHelpers.ForEach(
                applicationContainers,
                (DSSoftwareContainer mainApplication) => AddUpdates(mainApplication, updates));

            return applicationContainers;
        }

        /// <summary>
        /// Monitors changes to registry.
        /// </summary>
        public static void MonitorChanges(Action<object, EventArrivedEventArgs> onChange)
        {
            // This watches key-level changes under the setup branch through WMI. The bool result
            // of the wrapper is discarded, so a failure to start shows up only in the log.
            RegistryWrapper.MonitorChanges(onChange, RegistrySections.LocalMachine, _applicationSetupKey, null);
        }

        /// <summary>
        /// Gets all sub directories whose name contains relevant Valtara software.
        /// </summary>
        /// <param name="applications">A list of subdirectory names which will be filtered.</param>
        /// <returns>Filtered list of subdirectory names.</returns>
        public static IList<string> FilterApplications(IList<string> applications)
            => FilterApplications(applications, ProductNamesInRegistry);

        /// <summary>
        /// Splits the full application name into name part and version part if possible.
        /// </summary>
        /// <param name="fullApplicationName"></param>
        /// <returns>Both parts as a tuple or empty parts as a tuple if the input was invalid.</returns>
        public static (string, string) SplitNameAndVersion(string fullApplicationName)
        {
            if (String.IsNullOrEmpty(fullApplicationName))
            {
                return (String.Empty, String.Empty);
            }

            // Names are expected as "<product> SW <version>". A name with no " SW " or with more
            // than one of them is rejected, and so is one where a side is empty, because
            // RemoveEmptyEntries leaves fewer than two parts.
            string[] parts = fullApplicationName.Split(new[] { " SW " }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
            {
                return (String.Empty, String.Empty);
            }

            return (parts[0].Trim(), parts[1].Trim());
        }

        /// <summary>
        /// Checks if a full application name contains both parts.
        /// </summary>
        /// <param name="fullApplicationName"></param>
        /// <returns>True if both parts are present, otherwise false.</returns>
        public static bool IsValidVersionName(string fullApplicationName)
        {
            (string applicationName, string versionString) = SplitNameAndVersion(fullApplicationName);

            return !String.IsNullOrEmpty(applicationName)
                && !String.IsNullOrEmpty(versionString);
        }

        /// <summary>
        /// Checks if a given application is considered to be inLab CAM.
        /// </summary>
        /// <param name="applicationName"></param>
        /// <returns>True for inLab CAM, otherwise false.</returns>
        public static bool IsInLabCam(string applicationName)
        {
            if (String.IsNullOrEmpty(applicationName))
            {
                Logging.LogError("Invalid input: $" + nameof(applicationName) + " was null or empty.");

                return false;
            }

            // This is an ordinal, case-sensitive prefix test, so "inLab CAD" and lower-case
            // variants give false.
            return applicationName.StartsWith(@"inLab CAM");
        }

        /// <summary>
        /// Expects software of type string and trys to parse its version number based on DS software versioning schema.
        /// First trys to parse version numbers from the input directly, if input could not be parsed, trys again
        /// with input being interpreted as full application name.
        /// </summary>
        /// <param name="software">The string which contains version numbers. Either as version string or a full application name.</param>
        /// <returns>An option of major, minor and revision number.</returns>
        public static (int, int, int)? GetMajorMinorPatch(string software)
        {
            (int major, int minor, int patch) = DSSoftware.ParseMajorMinorPatch(software);

            // A value of -1 in any component marks a parse failure reported by
            // ParseMajorMinorPatch.
            if (major == -1 || minor == -1 || patch == -1)
            {
                // Maybe software is full application name.
                DSSoftware dsSoftware = DSSoftware.FromFullApplicationName(software);

                if (dsSoftware == null)
                {
                    // Neither valid version string nor full application name.
                    Logging.LogError("software was neither a valid version string or full application name.");

                    return null;
                }

                (int versionMajor, int versionMinor, int versionPatch) = DSSoftware.ParseMajorMinorPatch(dsSoftware.Version);

                if (versionMajor == -1 || versionMinor == -1 || versionPatch == -1)
                {
                    // Should not happen.
                    Logging.LogError("software was neither a valid version string or full application name.");

                    return null;
                }

                return (versionMajor, versionMinor, versionPatch);
            }

            return (major, minor, patch);
        }

        /// <summary>
        /// Filters a given list of applications by a white list. White list has conflicts before black list.
        /// </summary>
        /// <param name="applications">List of names of applications.</param>
        /// <param name="whitelist">List of strings that will be sought for in the single name of an application. </param>
        /// <returns>List of names of applications which matched the filter.</returns>
        protected internal static IList<string> FilterApplications(IList<string> applications, IList<string> whitelist)
            => FilterApplications(applications, whitelist, Array.Empty<string>());

        /// <summary>
        /// Filters a given list of applications by a white list and a black list.
        /// Purpose of the white list is to already filter on base names (foldernames) of applications (products) to keep to be found.
        /// Purpose of the black list is to bypass unwanted base names (foldernames) of applications (products) which
        /// conflicts with the white list of base names (folder names of applications i.e. products).
        /// </summary>
        /// <param name="applications">List of names of applications.</param>
        /// <param name="whitelist">List of strings that will be sought for in the single name of an application.</param>
        /// <param name="blacklist">List of strings that will be filtered out from a single name of an application.</param>
        /// <returns>List of names of applications which matched the filter.</returns>
        protected internal static IList<string> FilterApplications(IList<string> applications, IList<string> whitelist, IList<string> blacklist)
        {
            if (applications == null
                || applications.Count < 1
                || whitelist == null)
            {
                Logging.LogError("Given list of applications was null or empty or the whitelist was null.");

                return Array.Empty<string>();
            }

            List<string> filteredApplications = new List<string>();

            // Using two nested for loops for performance.
            foreach (string application in applications)
            {
                // Null and empty names are skipped silently and never reach the output.
                if (!String.IsNullOrEmpty(application))
                {
                    foreach (string filter in whitelist)
                    {
                        if (!String.IsNullOrEmpty(filter) && application.Contains(filter))
                        {
                            // An application is blacklisted only when it also matches a whitelist
                            // entry. With no whitelist match the blacklist is never consulted.
                            bool hasRuleBroken = false; // Conflict between whitelist and blacklist will be decided in favor of the whitelist.

                            if (blacklist != null)
                            {
                                foreach (string exclude in blacklist)
                                {
                                    if (!String.IsNullOrEmpty(exclude) && application.Contains(exclude))
                                    {
                                        hasRuleBroken = true;
                                        break; // If any keyword of the blacklist matches, contained string is omitted.
                                    }
                                }
                            }

                            if (hasRuleBroken)
                            {
                                // The first matching whitelist entry decides the outcome, and a
                                // blacklist hit rejects the application outright. Later whitelist
                                // entries are not tried.
                                break;
                            }

                            filteredApplications.Add(application);
                            // Leaving after the first match keeps each application in the result
                            // at most once, even when several filters match it.
                            break; // Exit loop, continue with outer loop.
                        }
                    }
                }
            }

            return filteredApplications;
        }

        /// <summary>
        /// Gets the appropriate executable name to a given application name.
        /// </summary>
        /// <param name="applicationName"></param>
        /// <returns>The name of an executable or empty string if given name was invalid.</returns>
        protected internal static string GetExecutableNameFromApplicationName(string applicationName)
        {
            // Using a while-loop for performance.
            int idx = 0;

            // The order of Executables matters here because the first substring match wins. "CEREC
            // Ortho" must come before "CEREC", and the inLab CAM and CAD names before plain
            // "inLab", or the longer names would resolve to the shorter executable.
            while (idx < Executables.Count)
            {
                string executable = Executables[idx];

                string appName = executable.Replace(_executableSuffix, String.Empty);

                // Stripping the suffix turns "CERECWin10.exe" into "CERECWin10.exe" minus
                // "Win10.exe", which is "CEREC", the text matched against the registry name.
                if (applicationName?.Contains(appName) == true)
                {
                    // Also check if contains by chance works on null.
                    return executable;
                }

                idx++;
            }

            // Fallback.
            return String.Empty;
        }

        /// <summary>
        /// Makes an application container from given application name and location.
        /// </summary>
        /// <param name="fullApplicationName"></param>
        /// <param name="applicationLocation"></param>
        /// <returns>An instance of DSSoftwareContainer or null if invalid input.</returns>
        protected internal static DSSoftwareContainer MakeContainerFromNameAndPath(string fullApplicationName, string applicationLocation)
        {
            // If given name and path are valid it is assumed that the path actually points to an accessible executable.
            DSSoftware software = DSSoftware.FromFullApplicationName(fullApplicationName);

            if (software == null)
            {
                Logging.LogError($"Could not create DSSoftware from {fullApplicationName}.");
                return null;
            }

            DSSoftwareContainer appContainer = new DSSoftwareContainer();

            // If the container rejects the main software, the whole entry is dropped rather than
            // returned without a main application.
            if (appContainer.AddSoftware(software) == false)
            {
                Logging.LogError($"Adding the software {fullApplicationName} to the container failed.");

                return null;
            }

            // The location is assigned without checking it, including guessed paths that may not
            // exist.
            appContainer.ApplicationLocation = applicationLocation;

            return appContainer;
        }

        /// <summary>
        /// Adds software to the respective container.
        /// </summary>
        /// <param name="mainApplication"></param>
        /// <param name="updates"></param>
        protected internal static void AddUpdates(DSSoftwareContainer mainApplication, IList<string> updates)
        {
            if (mainApplication == null || updates == null)
            {
                Logging.LogError("Invalid input.");
                return;
            }

            // Using a for-loop for performance.
            foreach (string update in updates)
            {
                DSSoftware software = DSSoftware.FromFullApplicationName(update);

                // Invalid updates are logged and skipped, so one bad entry does not stop the
                // others being added.
                if (software == null || !software.IsValid())
                {
                    Logging.LogError($"Could not create valid DSSoftware from {update}.");
                }
                else
                {
                    // The result of AddSoftware is ignored, so an update the container rejects is
                    // left out silently.
                    mainApplication.AddSoftware(software);
                }
            }
        }

        /// <summary>
        /// The list of executable names of main applications published by Valtara Evvovik.
        /// </summary>
        private static IList<string> Executables { get; } = // Do not change this list!
            new List<string>
            {
                "CEREC OrthoWin10.exe",
                "CERECWin10.exe",
                "ConnectWin10.exe",
                "inLab CAMWin10.exe",
                "inLab CADWin10.exe",
                "inLabWin10.exe"
            };

        /// <summary>
        /// The list of main application names published by Valtara Evvovik which will be sought for in the registry.
        /// </summary>
        private static IList<string> ProductNamesInRegistry { get; } = // Do not change this list!
            new List<string>
            {
                "CEREC",
                "Connect",
                "CEREC Ortho",
                "inLab",
                "inLab CAM"
            };
    }
}
