using System;
using System.ComponentModel;
using Microsoft.Win32;
using SharedUtility;

namespace SharedUtility.RegistryUtility
{
    /// <summary>
    /// Main sections of the Windows registry.
    /// </summary>
    public enum RegistrySections
    {
        /// <summary>
        /// Root of the registry.
        /// </summary>
        ClassesRoot,
        /// <summary>
        /// Specifies the configuration that is in use.
        /// </summary>
        CurrentConfig,
        /// <summary>
        /// Specifies the configuration for the current user.
        /// </summary>
        CurrentUser,
        /// <summary>
        /// Obsolete, use "PerformanceData" instead.
        /// </summary>
        DynData,
        /// <summary>
        /// Application and operating system configuration for all users.
        /// </summary>
        LocalMachine,
        /// <summary>
        /// Contains performance (also known as "dynamic") data.
        /// </summary>
        PerformanceData,
        /// <summary>
        /// Configuration information for users of the system.
        /// </summary>
        Users
    }

    /// <summary>
    /// Extension class for <see cref="RegistrySections"/>.
    /// </summary>
    public static class RegistrySectionsExtensions
    {
        /// <summary>
        /// Returns the ordinal value of this <see cref="RegistrySections"/> instance.
        /// </summary>
        /// <param name="section"></param>
        /// <returns>Ordinal value.</returns>
        public static int Ordinal(this RegistrySections section) => (int)section;

        /// <summary>
        /// Gets the according registry value for this section.
        /// </summary>
        /// <param name="section"></param>
        /// <returns>The registry key this section return.</returns>
        public static RegistryKey AsKey(this RegistrySections section)
        {
            switch (section)
            {
                case RegistrySections.ClassesRoot:
                    return Registry.ClassesRoot;
                case RegistrySections.CurrentConfig:
                    return Registry.CurrentConfig;
                case RegistrySections.CurrentUser:
                    return Registry.CurrentUser;
                case RegistrySections.DynData:
                    // DynData has no managed key of its own and is redirected to PerformanceData,
                    // with a warning logged on every call.
                    Logging.LogWarn(
                        $"{nameof(RegistrySections.DynData)} is obsolete, {nameof(RegistrySections.PerformanceData)} used instead."
                    );

                    return Registry.PerformanceData;
                case RegistrySections.LocalMachine:
                    return Registry.LocalMachine;
                case RegistrySections.PerformanceData:
                    return Registry.PerformanceData;
                case RegistrySections.Users:
                    return Registry.Users;
                default:
                    // Values outside the declared members, such as a cast integer, end up here.
                    // The callers in RegistryWrapper catch this exception type to log the ordinal.
                    throw new InvalidEnumArgumentException();
            }
        }

        /// <summary>
        /// Gets the name of the full qualified registry path to this section.
        /// </summary>
        /// <param name="section"></param>
        /// <returns>String of the path to this section.</returns>
        public static string AsString(this RegistrySections section) => section.AsKey().Name;
    }
}
