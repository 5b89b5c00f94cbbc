/*
 * Detects whether an application instance has appeared by calling the native HasInstanceBeenOpened
 * export, which returns the instance's creation time as text, or null or empty when it finds none.
 * WaitForInstanceToOpenAsync polls that export until it finds a parsable time later than a given
 * start time, or until its token is cancelled. IsInstanceRunning makes one check.
 * InstanceOpenedInfo carries the result back to callers.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharedUtility;

namespace BranoTor.BrideLin.Helper
{
    public class InstanceOpenedInfo
    {
        public bool Opened { get; set; }
        public DateTime Time { get; set; }

        /// <summary>
        /// Leaves Time at default(DateTime), so Time means something only when the two-argument
        /// constructor is used.
        /// </summary>
        public InstanceOpenedInfo(bool opened)
        {
            Opened = opened;
        }

        public InstanceOpenedInfo(bool opened, DateTime time)
        {
            Opened = opened;
            Time = time;
        }
    }

    public static class ApplicationHelper
    {
        [DllImport("DataStreaming.dll", EntryPoint = nameof(HasInstanceBeenOpened))]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string HasInstanceBeenOpened(
            string executablePath,
            string mainWindowText);

        /// <summary>
        /// Parses with RoundtripKind so a trailing Z or offset keeps its kind, and compares the
        /// result against startTime, which OpenHandler passes as UTC. Example: with startTime
        /// 10:00:00Z, a reported creation time of 09:58Z belongs to an older instance, so polling
        /// goes on. Unparsable text ends the wait at once as not opened. The returned Time is the
        /// moment of detection, not the creation time.
        /// </summary>
        public static async Task<InstanceOpenedInfo> WaitForInstanceToOpenAsync(string applicationPath, string applicationName, DateTime startTime, TimeSpan waitInterval, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                string creationTimeText = HasInstanceBeenOpened(applicationPath, applicationName);
                if (string.IsNullOrEmpty(creationTimeText))
                {
                    Logging.LogDebug("No instance opened yet.");
                    // The delay does not observe the token, so a cancellation takes effect only
                    // after the current wait ends.
                    await Task.Delay(waitInterval);
                }
                else
                {
                    bool hasParsedTime = DateTime.TryParse(creationTimeText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime time);
                    if (!hasParsedTime)
                    {
                        Logging.LogError("Failed to parse instance creation time.");
                        return new InstanceOpenedInfo(false);
                    }

                    if (time > startTime)
                    {
                        return new InstanceOpenedInfo(true, DateTime.UtcNow);
                    }
                    else
                    {
                        await Task.Delay(waitInterval);
                    }
                }
            }

            Logging.LogWarn("No instance has been opened during the waiting period.");
            return new InstanceOpenedInfo(false);
        }

        public static bool IsInstanceRunning(string executablePath, string mainWindowText)
        {
            bool isRunning = false;
            string creationTimeText = HasInstanceBeenOpened(executablePath, mainWindowText);
            if (!string.IsNullOrEmpty(creationTimeText))
            {
                isRunning = DateTime.TryParse(creationTimeText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _);
            }

            return isRunning;
        }
    }
}
