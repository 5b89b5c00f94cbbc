/*
 * Wraps a native data-streaming library with three send calls: consent flags, a heartbeat, and an
 * inventory of installed software. Software and SoftwareSet hold the inventory. SendSoftware turns
 * the set into parallel string arrays for the native call. SendConsent and SendHeartbeat run their
 * native call on a thread-pool thread and return it as a task. Every wrapper logs a missing
 * library or entry point through Logging and returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SharedUtility
{
    public static class DataStreamingWrapper
    {
        /// <summary>
        /// One inventory entry. The default constructor sets all three strings to empty, so a fresh
        /// entry never passes null to the native call.
        /// </summary>
        public class Software
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Build { get; set; }

            public Software()
            {
                Name = string.Empty;
                Version = string.Empty;
                Build = string.Empty;
            }

            /// <summary>
            /// Chains to the parameterless constructor first, so Build stays empty while Name and
            /// Version take the given values, which may still be null.
            /// </summary>
            public Software(string name, string version)
                : this()
            {
                Name = name;
                Version = version;
            }
        }

        /// <summary>
        /// Starts with an empty application list and a blank operating-system entry, so
        /// SendSoftware can enumerate and dereference both on a new instance.
        /// </summary>
        public class SoftwareSet
        {
            public Software OperatingSystem { get; set; }
            public List<Software> Applications { get; set; }

            public SoftwareSet()
            {
                Applications = new List<Software>();
                OperatingSystem = new Software();
            }
        }


        // When using __stdcall calling convention, return value MUST be a 4-byte signed value (equivalent of bool in C++)
        [DllImport("DataStreaming.dll", EntryPoint = "SendConsentMessage")]
        private static extern bool SendConsentMessage(bool bConsentGiven, bool bLFSConsentGiven,
            bool bLFS2022ConsentGiven);

        // When using __stdcall calling convention, return value MUST be a 4-byte signed value (equivalent of bool in C++)
        [DllImport("DataStreaming.dll", EntryPoint = "SendHeartbeatMessage")]
        private static extern bool SendHeartbeatMessage(bool isFunctional);

        // When using __stdcall calling convention, return value MUST be a 4-byte signed value (equivalent of bool in C++)
        [DllImport("DataStreaming.dll", EntryPoint = "SendSoftwareMessage")]
        private static extern bool SendSoftwareMessage(
            string cOSName,
            string cOSVersion,
            string cOSBuild,
            string[] applicationNames,
            string[] applicationVersions,
            string[] applicationBuilds,
            int applicationCount);

        /// <summary>
        /// Task.Run keeps the blocking native call off the caller's thread. Exceptions thrown
        /// inside the lambda are rethrown at the await, which is why the catch blocks below see
        /// them. Only a missing library, a missing entry point or an SEHException is logged and
        /// turned into false; any other exception faults the returned task.
        /// </summary>
        public static async Task<bool> SendConsent(bool consentGiven, bool lfsConsentGiven, bool lfs2022ConsentGiven)
        {
            try
            {
                return await Task.Run(
                    () => { return SendConsentMessage(consentGiven, lfsConsentGiven, lfs2022ConsentGiven); });
            }
            catch (DllNotFoundException ex)
            {
                Logging.LogError(ex.Message);
            }
            catch (EntryPointNotFoundException ex)
            {
                Logging.LogError(ex.Message);
            }
            catch (SEHException ex)
            {
                Logging.LogError(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Same thread-pool pattern as SendConsent. Only a missing library or entry point is caught
        /// and mapped to false; any other exception reaches the caller through the task.
        /// </summary>
        public static async Task<bool> SendHeartbeat(bool isFunctional)
        {
            try
            {
                return await Task.Run(() => { return SendHeartbeatMessage(isFunctional); });
            }
            catch (DllNotFoundException ex)
            {
                Logging.LogError(ex.Message);
            }
            catch (EntryPointNotFoundException ex)
            {
                Logging.LogError(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. A null set returns false without touching the
        /// native library. With no CharSet given, the strings and string arrays go to the native
        /// side as ANSI character pointers.
        /// </summary>
        public static bool SendSoftware(SoftwareSet softwareSet)
        {
            if (softwareSet == null) return false;

            var nameList = new List<string>();
            var versionList = new List<string>();
            var buildList = new List<string>();

            // Builds three parallel lists where index i describes application i. For example, two
            // applications give three arrays of length 2 and a count of 2. An empty list gives
            // empty arrays and a count of 0.
            foreach (var application in softwareSet.Applications)
            {
                nameList.Add(application.Name);
                versionList.Add(application.Version);
                buildList.Add(application.Build);
            }

            try
            {
                return SendSoftwareMessage(softwareSet.OperatingSystem.Name, softwareSet.OperatingSystem.Version,
                    softwareSet.OperatingSystem.Build, nameList.ToArray(), versionList.ToArray(), buildList.ToArray(),
                    nameList.Count);
            }
            catch (DllNotFoundException ex)
            {
                Logging.LogError(ex.Message);
            }
            catch (EntryPointNotFoundException ex)
            {
                Logging.LogError(ex.Message);
            }

            return false;
        }
    }
}
