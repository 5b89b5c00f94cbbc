/*
 * Manages the per-application GPU preference values under the DirectX UserGpuPreferences registry
 * key. Each value is named by an application file path and holds a preference string.
 * UpdatePreferences writes a value for each installed DS application of the current user, then
 * deletes current-user values for DS applications that are no longer installed.
 * DeleteAllPreferences goes through every user hive and removes only the values FilterApplications
 * selects.
 */
using Microsoft.Win32;
using SharedUtility;
using SharedUtility.RegistryUtility;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using static SharedUtility.Logging;
using RegistryUtility = SharedUtility.RegistryUtility;

namespace BranoTor.Managers
{
    public class DSGpuPreferenceManager
    {

        /// <summary>
        /// A relative path, joined with the current-user section or with each user subkey of the
        /// Users section.
        /// </summary>
        private const string _userGpuPreferencesKey = @"Software\Microsoft\DirectX\UserGpuPreferences";

        private const string _gpuPreferenceValue = "GpuPreference=2;";

        /// <summary>
        /// Values are written before the cleanup runs. An installed application keeps its value,
        /// because the cleanup deletes only paths missing from the installed list.
        /// </summary>
        public static void UpdatePreferences()
        {
          Logging.LogInfo("Updating GPU preferences.");
          SetPreferencesForDSApplications();
          DeletePreferencesForUninstalledDSApplications();
        }

        public static void DeleteAllPreferences()
        {
          var users = RegistryUtility.RegistryWrapper.GetSubkeys(RegistrySections.Users);

          // The return in the lambda only skips the current user; the rest are still processed.
          users.ForEach(user =>
          {
            var registryKey = user + @"\" + _userGpuPreferencesKey;
            var applications = RegistryUtility.RegistryWrapper.GetValueNames(RegistrySections.Users, registryKey);
            if (applications == null || applications.Count == 0)
            {
              Logging.LogInfo("No GPU Preferences to delete for user " + user);
              return;
            }
            
            var dsApplications = RegistryUtility.InstalledDSSoftwareService.FilterApplications(applications);

            dsApplications.ForEach(dsApplication =>
            {
              Logging.LogInfo("Deleting key for user " + user + " and application " + dsApplication);
              RegistryUtility.RegistryWrapper.DeleteRegistryValue(RegistrySections.Users, registryKey, dsApplication);
            });
          });
        }

        private static void SetPreferencesForDSApplications()
        {
            var applicationFiles = RegistryUtility.InstalledDSSoftwareService.GetPathsOfInstalledApplications();

            var registryKey = GetRegistryKeyForGpuPreferences();

            // An existing value that already matches the pattern is left alone, even if it holds
            // another digit. Only missing or non-matching values are overwritten.
            foreach (var fileName in applicationFiles)
            {
                // NOTE: this will return null if there is no value for fileName.
                var value = RegistryUtility.RegistryWrapper.GetValue<string>(registryKey, fileName)                ;

                if (!IsValidGpuPreferenceValue(value))
                {
                    bool wasSet = RegistryUtility.RegistryWrapper.SetValue(registryKey, _gpuPreferenceValue, fileName);


                    if (!wasSet)
                    {
                        Logging.LogError("Unable to set GPU preference for application located at $" + fileName + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Only touches the current user. A value counts as installed only on an exact,
        /// case-sensitive string match with an installed path.
        /// </summary>
        private static void DeletePreferencesForUninstalledDSApplications()
        {
            IList<string> applicationFiles = 
              RegistryUtility.RegistryWrapper.GetValueNames(RegistrySections.CurrentUser, _userGpuPreferencesKey);
            IList<string> dsApplicationFiles = 
              RegistryUtility.InstalledDSSoftwareService.FilterApplications(applicationFiles);

            var installedApplicationsPaths = 
              RegistryUtility.InstalledDSSoftwareService.GetPathsOfInstalledApplications();

            foreach (var dsApplicationFile in dsApplicationFiles)
            {
                bool isInstalled = false;
                foreach (var applicationsPath in installedApplicationsPaths)
                {
                    if (dsApplicationFile == applicationsPath)
                    {
                        isInstalled = true;
                        break;
                    }
                }

                if (!isInstalled)
                {
                    RegistryUtility.RegistryWrapper.DeleteRegistryValue
                      (RegistrySections.CurrentUser,
                        _userGpuPreferencesKey, dsApplicationFile);
                }

            }
        }

        /// <summary>
        /// Check whether the current GPU preference for an application is valid such that windows will use the discrete GPU.
        /// </summary>
        protected internal static bool IsValidGpuPreferenceValue(string value)
        {
            if (string.IsNullOrEmpty(value)) { return false; }

            // The match is not anchored and allows exactly one digit. "GpuPreference=0;" and
            // "x;GpuPreference=2;" pass, while "GpuPreference=12;" and "GpuPreference=;" fail.
            var regex = new Regex(@"GpuPreference=[0-9];");
            return regex.Match(value).Success;
        }

        /// <summary>
        /// Create a string from <see cref="RegistrySections.CurrentUser"/> and <see cref="_userGpuPreferencesKey"/> that may be used to access the value of a GPU preference for an application.  
        /// </summary>
        protected internal static string GetRegistryKeyForGpuPreferences()
        {
            var registrySectionsKey = RegistrySections.CurrentUser.AsString();
            // Path.Combine joins the two parts with a backslash, giving "<current-user
            // section>\Software\Microsoft\DirectX\UserGpuPreferences".
            return Path.Combine(registrySectionsKey, _userGpuPreferencesKey);
        }

    }
}
