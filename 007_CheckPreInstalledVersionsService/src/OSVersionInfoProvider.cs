using Microsoft.Win32;
using SharedUtility;
using System;

namespace CheckPreInstalledVersionsService
{
    /// <summary>
    /// Caches the first successful registry read for the process lifetime; failed reads are retried
    /// on every call.
    /// </summary>
    internal class OSVersionInfoProvider
    {
        private static string _OSInfoPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private static DataStreamingWrapper.Software _osInfo = null;

        /// <summary>
        ///     Tries to get the operating system name, version and build number from the registry.
        /// </summary>
        /// <param name="winVersion">Name, version and build number as <see cref="DataStreamingWrapper.Software"/>.</param>
        /// <returns><see langword="true"/> if the os name, version and build number have been read successfully.
        /// <see langword="false"/> otherwise.</returns>
        public static bool TryGetOSVersion(out DataStreamingWrapper.Software winVersion)
        {
            if (_osInfo == null)
            {
                string winName = null;
                string winVersionStr = null;
                string winBuild = null;
                int? winCurrentRelease = null;
                try
                {
                    // OpenSubKey returns null if the key is missing; the resulting exception is
                    // caught below and only logged.
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(_OSInfoPath))
                    {
                        winName = rk.GetValue("ProductName") as string;
                        // DisplayVersion is absent on older Windows builds, in which case the
                        // lookup fails and nothing is cached.
                        winVersionStr = rk.GetValue("DisplayVersion") as string; //Windows 10
                        winBuild = rk.GetValue("CurrentBuild") as string;
                        // UBR is stored as a DWORD, so it is read as int; any other type yields
                        // null and the lookup fails.
                        winCurrentRelease = rk.GetValue("UBR") as int?;
                    }

                    if (string.IsNullOrEmpty(winName) || string.IsNullOrEmpty(winVersionStr) || string.IsNullOrEmpty(winBuild) || !winCurrentRelease.HasValue)
                    {
                        //skip notification, leaving _osInfo uninitialized
                    }
                    else
                    {
                        _osInfo = new DataStreamingWrapper.Software()
                        {
                            Name = winName,
                            Version = winVersionStr,
                            Build = $"{winBuild}.{winCurrentRelease}",
                        };
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex.Message);
                }
            }

            winVersion = _osInfo;
            return (_osInfo != null);
        }
    }
}
