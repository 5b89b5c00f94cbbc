using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using SharedUtility;

namespace SharedUtility.RegistryUtility
{
    /// <summary>
    /// An abstraction over <see cref="Microsoft.Win32.Registry"/>.
    /// </summary>
    public static class RegistryWrapper
    {
        /// <summary>
        /// Sets a value in the registry.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        /// <param name="valueName"></param>
        /// <returns>True if registry has successfully been written with given inputs, otherwise false.</returns>
        public static bool SetValue(string keyName, object value, string valueName = null)
        {
            if (String.IsNullOrEmpty(keyName) || value == null)
            {
                Logging.LogError("Invalid input.");
                return false;
            }

            try
            {
                // The key name must start with a root name such as "HKEY_CURRENT_USER". A missing
                // key is created. A null value name writes the key's default value.
                Registry.SetValue(keyName, valueName, value);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets a value from registry if exists, otherwise it will return the default value.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="defaultValue"></param>
        /// <returns>The value at given key name or null if key does not exist or an exception occurred.</returns>
        public static object GetValue(string keyName, string valueName = null, object defaultValue = null)
        {
            try
            {
                object value = Registry.GetValue(keyName, valueName, defaultValue);

                switch (value)
                {
                    // With a non-null default, Registry.GetValue returns null only when the key
                    // itself is missing. This method still returns null rather than the default,
                    // so callers never receive the default.
                    case null when defaultValue != null:
                        {
                            Logging.LogInfo($"The registry key {keyName} does not exist.");
                            return null;
                        }
                    // With a null default, a missing key and a missing value look the same, so
                    // existence cannot be told apart.
                    case null when defaultValue == null:
                        {
                            Logging.LogDebug($"It is unclear whether the registry key {keyName} exists.");
                            return null;
                        }
                    default:
                        return value;
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets the value of a given key.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="defaultValue"></param>
        /// <returns>The value at given key name or null if key does not exist or an exception occurred.</returns>
        public static T GetValue<T>(string keyName, string valueName = null, object defaultValue = null)
            where T : class
            => RegistryWrapper.GetValue(keyName, valueName, defaultValue) as T;

        /// <summary>
        /// Get all subkeys of a given registry section.
        /// </summary>
        /// <param name="section"></param>
        /// <returns>All direct sub key names of the section's own root key.</returns>
        public static IList<string> GetSubkeys(RegistrySections section)
            => GetSubkeys(section, string.Empty);

        /// <summary>
        /// Get all subkeys of a given registry key.
        /// </summary>
        /// <param name="section"></param>
        /// <param name="registryKey"></param>
        /// <returns>All direct sub key names of the given registry key.</returns>
        public static IList<string> GetSubkeys(RegistrySections section, string registryKey)
        {
            if (registryKey == null)
            {
                Logging.LogError($"Invalid input. Registry key was {registryKey}.");
                return null;
            }

            try
            {
                using (RegistryKey key = section.AsKey().OpenSubKey(registryKey))
                {
                    // OpenSubKey returns null for a missing key. The resulting
                    // NullReferenceException is caught below, so the caller gets null rather than
                    // an empty list.
                    return key.GetSubKeyNames();
                }
            }
            catch (InvalidEnumArgumentException)
            {
                Logging.LogError($"Invalid value passed for parameter of type {nameof(RegistrySections)}: {section.Ordinal()}.");
                return null;
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Get all value names from given registry key.
        /// </summary>
        /// <param name="section"></param>
        /// <param name="registryKey"></param>
        /// <returns>All value names containing the given registry key, or an empty list of strings if an exception occurred or the registry key could not be opened.</returns>
        public static IList<string> GetValueNames(RegistrySections section, string registryKey)
        {
            if (String.IsNullOrEmpty(registryKey))
            {
                Logging.LogError($"Invalid input. Registry key was {registryKey}.");
                return Array.Empty<string>();
            }

            try
            {
                using (RegistryKey key = section.AsKey().OpenSubKey(registryKey))
                {
                    // A missing key gives an empty list here, which differs from GetSubkeys, where
                    // it gives null.
                    return key?.GetValueNames() ?? Array.Empty<string>();
                }
            }
            catch (InvalidEnumArgumentException)
            {
                Logging.LogError($"Invalid value passed for parameter of type {nameof(RegistrySections)}: {section.Ordinal()}.");
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Deletes given registry value.
        /// </summary>
        /// <param name="section"></param>
        /// <param name="registryKey"></param>
        /// <param name="valueToDelete"></param>
        /// <returns>True if the value was deleted, otherwise false.</returns>
        public static bool DeleteRegistryValue(RegistrySections section, string registryKey, string valueToDelete)
        {
            if (String.IsNullOrEmpty(registryKey) || String.IsNullOrEmpty(valueToDelete))
            {
                Logging.LogError("Invalid input.");
                return false;
            }

            try
            {
                // Open parent key.
                using (RegistryKey key = section.AsKey().OpenSubKey(registryKey, true))
                {
                    if (key == null)
                    {
                        // Parent key element not found so value cant be present!
                        Logging.LogInfo($"Registry key {registryKey} does not seem to exist.");
                        // Deleting from a key that does not exist counts as success, so the call
                        // is idempotent.
                        return true;
                    }

                    // Delete value by name.
                    key.DeleteValue(valueToDelete, false);
                    return true;
                }
            }
            catch (InvalidEnumArgumentException)
            {
                Logging.LogError($"Invalid value passed for parameter of type {nameof(RegistrySections)}: {section.Ordinal()}.");
                return false;
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                Logging.LogError($"Could not delete registry value {Path.Combine(registryKey, valueToDelete)}.");
                return false;
            }
        }

        /// <summary>
        /// Monitors changes on given key.
        /// </summary>
        /// <param name="onChange"></param>
        /// <param name="section"></param>
        /// <param name="path"></param>
        /// <param name="value"></param>
        /// <returns>True if the listener was successful started, otherwise false (e.g. given key does not exist.).</returns>
        public static bool MonitorChanges(Action<object, EventArrivedEventArgs> onChange, RegistrySections section, string path, string value = null)
        {
            if (String.IsNullOrWhiteSpace(path) || onChange == null)
            {
                return false;
            }

            string query = String.Empty;
            string eventType = "RegistryKeyChangeEvent";

            if (!String.IsNullOrWhiteSpace(value))
            {
                eventType = "RegistryValueChangeEvent";
            }

            if (section == RegistrySections.CurrentUser)
            {
                // WMI registry events cannot watch HKEY_CURRENT_USER, so the query targets
                // HKEY_USERS with the current user's SID as the first path segment.
                using WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
                // WQL string literals need backslashes doubled and single quotes escaped, so
                // "Software\A" becomes "Software\\A".
                query = $@"SELECT * FROM {eventType} WHERE Hive='{RegistrySections.Users.AsString()}' AND KeyPath='{currentIdentity.User.Value}\\{path.Replace(@"\", @"\\").Replace("'", @"\'")}'";
            }
            else
            {
                query = $@"SELECT * FROM {eventType} WHERE Hive='{section.AsString()}' AND KeyPath='{path.Replace(@"\", @"\\").Replace("'", @"\'")}'";
            }

            if (!String.IsNullOrWhiteSpace(value))
            {
                query += $" AND ValueName = '{value.Replace(@"\", @"\\").Replace("'", @"\'")}'";
            }

            try
            {
                // The watcher is not returned or kept, so the caller cannot stop or dispose it. It
                // keeps raising events until the process ends.
                ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery(query));
                watcher.EventArrived += new EventArrivedEventHandler(onChange);
                watcher.Start();
                return true;
            }
            catch (ManagementException me)
            {
                Logging.LogError(me.Message);
                Logging.LogInfo($"Query:{Environment.NewLine}{query}");
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }

            return false;
        }
    }
}
