/*
 * Reads, writes and deletes per-user settings values in the Windows registry through
 * RegistryWrapper: an export directory and two quality-improvement flags under one settings key of
 * the current user. Set and get calls take the full path with its hive prefix, while deletes take
 * a hive section plus the path without it, so the key is kept in both forms.
 */
using Microsoft.Win32;
using SharedUtility;
using SharedUtility.RegistryUtility;
using System.Collections.Generic;

namespace BranoTor.BrideLin.Services
{
    public class RegistryService
    {
        private const string _commonSettingsFolder = @"HKEY_CURRENT_USER\Software\Evvovik Dental Systems\CADCAM\Common\Settings";
        private const string _commonSettingsFolderShort = @"Software\Evvovik Dental Systems\CADCAM\Common\Settings";
        private const string _brideLinExportKeyValueName = "AutoDXDExportLocation";
        private const string _qualityImprovementKeyValueName = "ParticipateSoftwareImprovement";
        private const string _qualityImprovement2022KeyValueName = "ParticipateSoftwareImprovement2022";

        public static bool SetExportDirectory(string directory)
        { 
            return RegistryWrapper.SetValue(_commonSettingsFolder, directory, _brideLinExportKeyValueName);
        }

        public static string GetExportDirectory(string defaultValue)
        {
            // The argument order differs from SetValue: here the value name comes before the
            // default, while SetValue takes the value before the name.
            object valueFromRegistry = RegistryWrapper.GetValue(_commonSettingsFolder, _brideLinExportKeyValueName, defaultValue);

            if (valueFromRegistry == null)
                return null;

            // A null result stays null, but a value that is not a string, such as a number,
            // becomes an empty string rather than null.
            return (valueFromRegistry as string) ?? string.Empty;
        }

        public static int? GetQualityImprovementKey()
        {
            object response = RegistryWrapper.GetValue(_commonSettingsFolder, _qualityImprovementKeyValueName);
            // as int? yields null both when the wrapper returns null and when the stored object is
            // not an integer, so callers cannot tell those cases apart.
            return response as int?;
        }

        public static int? GetQualityImprovement2022Key()
        {
            object response = RegistryWrapper.GetValue(_commonSettingsFolder, _qualityImprovement2022KeyValueName);
            return response as int?;
        }

        public static bool SetQualityImprovement2022Key(int value)
        {
            return RegistryWrapper.SetValue(_commonSettingsFolder, value, _qualityImprovement2022KeyValueName);
        }

        public static bool DeleteQualityImprovement2022Key()
        {
            return RegistryWrapper.DeleteRegistryValue(RegistrySections.CurrentUser, _commonSettingsFolderShort, _qualityImprovement2022KeyValueName);
        }

        public static bool DeleteExportDirectory()
        {
            return RegistryWrapper.DeleteRegistryValue(RegistrySections.CurrentUser, _commonSettingsFolderShort, _brideLinExportKeyValueName);
        }

        /// <summary>
        /// Removes the AutoDXDExport registry key for all users of the current machine. 
        /// </summary>
        public static void DeleteExportDirectoryForAllUsers()
        {
            IList<string> users = RegistryWrapper.GetSubkeys(RegistrySections.Users);
            // Each subkey of the Users hive is a user's loaded hive; the same settings path is
            // built under each one and the value deleted, and each delete's result is ignored.
            FunctionalHelpers.ForEach(users, (user) =>
            {
                string keyForUser = $@"{user}\Software\Evvovik Dental Systems\CADCAM\Common\Settings";
                SharedUtility.Logging.LogInfo($"Deleting AutoDXDExport registry key for user {user}");
                RegistryWrapper.DeleteRegistryValue(RegistrySections.Users, keyForUser, _brideLinExportKeyValueName);
            });
        }
    }
}
