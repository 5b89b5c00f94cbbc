/*
 * Hands a file to an already running inLab CAM instance through the registry. The file path is
 * written to the blc_paths value under the local-machine key, and a native call prompts the
 * running instance. The value is then polled every two seconds, with a one-minute timeout, until
 * the instance clears it. If the prompt fails or the value is not cleared in time, the registry
 * value is deleted again and false is returned.
 */
using BranoTor.BrideLin.Helper;
using PlatformBridge.Pipes;
using SharedUtility.RegistryUtility;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static SharedUtility.Logging;

namespace BranoTor.BrideLin.Services.DSCoreEndpointHandlers
{
    internal static class InLabCamHelper
    {
        [DllImport("DataStreaming.dll")]
        private static extern Boolean PromptInLabCamInstanceToOpenBlcFile(string executablePath, string expectedWindowName);

        public static async Task<bool> OpenInExistingInLabCamInstanceAsync(string filePath, string executablePath)
        {
            string prefixPath = RegistrySections.LocalMachine.AsString();
            string registryKey = Path.Combine("SOFTWARE", "Evvovik Dental Systems", "CADCAM", "inLab CAM");
            string fullKey = Path.Combine(prefixPath, registryKey);

            // A failed write stops the method before the prompt, and nothing has to be cleaned up
            // in that case.
            bool valueSetSucessfully = RegistryWrapper.SetValue(fullKey, filePath, "blc_paths");

            if (!valueSetSucessfully)
            {
                LogError($"Could not set file path in registry.");
                return false;
            }

            // Taken before the prompt, so the logged duration covers the native call as well as
            // the polling.
            DateTime startTime = DateTime.UtcNow;

            bool messageSentSucessfully = false;
            try
            {
                // An exception from the native call is logged and then treated like a false
                // result, which leads to the cleanup below.
                messageSentSucessfully = PromptInLabCamInstanceToOpenBlcFile(executablePath, "inLab CAM");
            }
            catch (Exception e)
            {
                LogError(e.Message);
            }


            if (messageSentSucessfully)
            {
                LogInfo($"Successfully sent message to existing inLab CAM instance.");

                TimeSpan timeToWaitBetweenRetries = new TimeSpan(0, 0, 2); // in seconds

                InstanceOpenedInfo instanceOpenedInfo = await TimeoutHelper.AttemptCallWithTimeoutAsync(new(0, 1, 0), async (cancellationToken) =>
                {
                    return await WaitForInLabCamToProcessRegistryValueAsync(fullKey, "blc_paths", timeToWaitBetweenRetries, cancellationToken);
                });

                // A null result is handled like Opened false and falls through to the warning and
                // the cleanup.
                if (instanceOpenedInfo?.Opened == true)
                {
                    TimeSpan elapsed = instanceOpenedInfo.Time - startTime;

                    LogInfo($"inLab CAM successfully processed the registry entry in {elapsed.TotalSeconds} seconds.");
                    return true;
                }

                LogWarn($"inLab CAM has not processed the registry entry during the waiting period.");

            }

            LogError($"Could not open file in existing instance.");
            LogInfo($"Cleaning up registry...");
            // Deletion takes the section and the relative key separately, while writing and
            // reading use the combined full key.
            bool deleteResult = RegistryWrapper.DeleteRegistryValue(RegistrySections.LocalMachine, registryKey, "blc_paths");
            if (!deleteResult)
            {
                LogError($"Could not remove value from registry.");
            }
            else
            {
                LogInfo($"Value removed from registry.");
            }

            return false;
        }


        /// <summary>
        /// Returns Opened true with the detection time once the value is empty or equals the
        /// sentinel default. Returns Opened false when the value is not a string or the token is
        /// cancelled.
        /// </summary>
        private static async Task<InstanceOpenedInfo> WaitForInLabCamToProcessRegistryValueAsync(string registryKey, string valueName, TimeSpan waitInterval, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                object value = RegistryWrapper.GetValue(registryKey, valueName, "default value");

                if(value is not string)
                {
                    LogError($"Invalid type of registry value detected.");
                    return new(false);
                }


                string? stringValue = value as string;
                if (string.IsNullOrEmpty(stringValue) || stringValue == "default value")
                {
                    // inLab CAM sets the value to "" after processing it.
                    // If setting the value does not work (because of invalid permissions, the registry default value is used
                    return new(true, DateTime.UtcNow);
                }

                LogDebug($"inLab CAM has not yet processed the registry entry.");

                // The delay does not take the token, so a cancellation is only noticed at the next
                // loop check, up to one interval later.
                await Task.Delay(waitInterval);
            }

            return new(false);
        }
    }
}
