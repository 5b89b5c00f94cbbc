/*
 * Two settings holders whose constructors fill in defaults. ShareStatusFile keeps notification
 * times as strings, the last region, a device name, two optional numbers and three
 * quality-improvement states. ShareConfigFile keeps one switch for Windows notifications.
 */
using System;

namespace BranoTor.MonitoredServices
{
    public class ShareStatusFile
    {
        public string LastNotificationSent { get; set; }
        public string NextNotificationTime { get; set; }
        public string LastRegion { get; set; }
        public string DeviceName { get; set; }

        public long? RefNr { get; set; }
        public long? Sn { get; set; }

        public QualityImprovementState OriginalQualityImprovementState { get; set; }
        public QualityImprovementState CurrentQualityImprovementState { get; set; }
        public QualityImprovementState CurrentLegacyQualityImprovementState { get; set; }
        public bool QualityImprovementStateUpToDate { get; set; }

        public ShareStatusFile()
        {
            LastNotificationSent = "";
            // The next notification time starts one second before the current UTC time, so it is
            // already due when the object is created.
            var notificationTimeStamp = DateTime.UtcNow;
            notificationTimeStamp = notificationTimeStamp.Subtract(TimeSpan.FromSeconds(1));
            // Formatted with the current culture and without a time zone marker, so anything
            // reading it back must parse it the same way.
            NextNotificationTime = notificationTimeStamp.ToString();

            LastRegion = string.Empty;
            DeviceName = string.Empty;

            // Null marks these numbers as not yet known.
            RefNr = null;
            Sn = null;

            OriginalQualityImprovementState = QualityImprovementState.Unknown;
            CurrentQualityImprovementState = QualityImprovementState.Unknown;
            CurrentLegacyQualityImprovementState = QualityImprovementState.Unknown;
            // Starts as true even though all three states begin as Unknown.
            QualityImprovementStateUpToDate = true;
        }
    }

    public class ShareConfigFile
    {
        public bool EnableWindowsNotifications { get; set; }

        public ShareConfigFile()
        {
            // Windows notifications are on unless a loaded value turns them off.
            EnableWindowsNotifications = true;
        }
    }
}
