using System;
using System.Collections.Generic;
using System.IO;

namespace SharedBase
{
    /// <summary>
    /// Names, icons and folders of the monitored services, shared by the services that write
    /// status and configuration files and the tray application that reads them.
    /// </summary>
    public static class CommonResources
    {
        /// <summary>
        /// Name of the tray application; its own logs folder is the one without a service type.
        /// </summary>
        private const string _applicationName = "BranoTor";

        private const long _defaultLogIntervalSeconds = 60;
        private const long _defaultNewLogFileIntervalDays = 7;

        private static readonly Dictionary<int, string> _serviceNames = new Dictionary<int, string>
        {
            { (int)SiEServiceType.CheckPreInstalledVersions, "CheckPreInstalledVersionsService" },
            { (int)SiEServiceType.CheckRunningInstances, "CheckRunningInstancesService" },
            { (int)SiEServiceType.GPUCheck, "GPUCheckService" },
            { (int)SiEServiceType.LowStorageCapacity, "LowStorageCapacityService" },
            { (int)SiEServiceType.SystemUpTime, "SystemUpTimeService" },
            { (int)SiEServiceType.BrideLin, "BrideLinService" }
        };

        private static readonly Dictionary<int, string> _monitoredFeatureResourceNames = new Dictionary<int, string>
        {
            { (int)SiEServiceType.CheckPreInstalledVersions, "String_IDS_PreInstalledVersionsMonitoredFeature" },
            { (int)SiEServiceType.CheckRunningInstances, "String_IDS_RunningInstancesMonitoredFeature" },
            { (int)SiEServiceType.GPUCheck, "String_IDS_GPUCheckMonitoredFeature" },
            { (int)SiEServiceType.LowStorageCapacity, "String_IDS_LowStorageCapacityMonitoredFeature" },
            { (int)SiEServiceType.SystemUpTime, "String_IDS_SystemUpTimeMonitoredFeature" },
            { (int)SiEServiceType.BrideLin, "String_IDS_BrideLinMonitoredFeature" }
        };

        /// <summary>
        /// Path geometries (WPF mini-language) drawn as the service's icon.
        /// </summary>
        private static readonly Dictionary<int, string> _serviceIcons = new Dictionary<int, string>
        {
            { (int)SiEServiceType.CheckPreInstalledVersions, "M2,2 L14,2 14,6 2,6 Z M2,8 L14,8 14,12 2,12 Z M4,3.5 L6,3.5 6,4.5 4,4.5 Z M4,9.5 L6,9.5 6,10.5 4,10.5 Z" },
            { (int)SiEServiceType.CheckRunningInstances, "M1,4 L10,4 10,12 1,12 Z M5,1 L15,1 15,9 11,9 11,3 5,3 Z" },
            { (int)SiEServiceType.GPUCheck, "M3,3 L13,3 13,13 3,13 Z M6,6 L10,6 10,10 6,10 Z M5,0 L6,0 6,3 5,3 Z M10,0 L11,0 11,3 10,3 Z M5,13 L6,13 6,16 5,16 Z M10,13 L11,13 11,16 10,16 Z" },
            { (int)SiEServiceType.LowStorageCapacity, "M1,4 L15,4 15,12 1,12 Z M3,9 L9,9 9,10 3,10 Z M12,8 A1,1 0 1 1 12,10 A1,1 0 1 1 12,8 Z" },
            { (int)SiEServiceType.SystemUpTime, "M8,0 A8,8 0 1 1 8,16 A8,8 0 1 1 8,0 Z M7,3 L9,3 9,8 12,10 11,11.5 7,9 Z" },
            { (int)SiEServiceType.BrideLin, "M4,12 A4,4 0 0 1 4,4 A5,5 0 0 1 13,5 A3.5,3.5 0 0 1 12,12 Z" }
        };

        /// <summary>
        /// Root of all DS Monitor folders below the machine-wide application data folder
        /// (%ProgramData% on Windows).
        /// </summary>
        private static string BasePath => Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Valtara Evvovik", "CADCAM", "DS Monitor");

        /// <summary>
        /// Returns the full name of the service; an unknown type gives its number.
        /// </summary>
        public static string GetCompleteServiceName(int serviceType)
        {
            return _serviceNames.TryGetValue(serviceType, out var name) ? name : serviceType.ToString();
        }

        /// <summary>
        /// Returns the VelbeTra key of the text that names what the service watches.
        /// </summary>
        public static string GetMonitoredFeatureResourceName(int serviceType)
        {
            return _monitoredFeatureResourceNames.TryGetValue(serviceType, out var key) ? key : string.Empty;
        }

        /// <summary>
        /// Returns the position of the service in lists; services with the same status are shown
        /// in this order.
        /// </summary>
        public static long GetServiceSequence(int serviceType)
        {
            return serviceType;
        }

        /// <summary>
        /// Returns the service's icon as path geometry, or an empty string for an unknown type.
        /// </summary>
        public static string GetServiceIcon(int serviceType)
        {
            return _serviceIcons.TryGetValue(serviceType, out var icon) ? icon : string.Empty;
        }

        /// <summary>
        /// Returns the folder where the tray application keeps its own logs.
        /// </summary>
        public static string GetConfigurationLogsPath()
        {
            return Path.Combine(BasePath, "logs", _applicationName, "logs");
        }

        /// <summary>
        /// Returns the folder where the service writes its logs and status files.
        /// </summary>
        public static string GetConfigurationLogsPath(int serviceType)
        {
            return Path.Combine(BasePath, "logs", GetCompleteServiceName(serviceType), "logs");
        }

        /// <summary>
        /// Same as the integer form, for callers that hold the enum.
        /// </summary>
        public static string GetConfigurationLogsPath(SiEServiceType serviceType)
        {
            return GetConfigurationLogsPath((int)serviceType);
        }

        /// <summary>
        /// Returns the folder that holds the service's configuration file.
        /// </summary>
        public static string GetConfigurationFolderPath(int serviceType)
        {
            return Path.Combine(BasePath, "confs", GetCompleteServiceName(serviceType), "conf");
        }

        /// <summary>
        /// Returns the service's configuration file, inside <see cref="GetConfigurationFolderPath"/>.
        /// </summary>
        public static string GetConfigurationFilePath(int serviceType)
        {
            return Path.Combine(GetConfigurationFolderPath(serviceType), GetCompleteServiceName(serviceType) + ".json");
        }

        /// <summary>
        /// Returns the default seconds between two checks; the same for every service type.
        /// </summary>
        public static long GetConfigurationDefaultValueLogInterval(int serviceType)
        {
            return _defaultLogIntervalSeconds;
        }

        /// <summary>
        /// Returns the default days after which a new log file is started; the same for every
        /// service type.
        /// </summary>
        public static long GetConfigurationDefaultValueNewLogFileInterval(int serviceType)
        {
            return _defaultNewLogFileIntervalDays;
        }

        /// <summary>
        /// Returns the folder where crash dumps are written.
        /// </summary>
        public static string GetDumpFolderPath()
        {
            return Path.Combine(BasePath, "dumps");
        }
    }
}
