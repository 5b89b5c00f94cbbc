/*
 * Runs as a Windows service that checks the installed software for version conflicts, writes each
 * result to a JSON log file, sends the software list on through DataStreamingWrapper, and sends a
 * localized status message over a named pipe. OnStart reads the configuration, then OnFirstStart
 * runs one check and starts a timer. Each timer tick first calls CheckConfig, which rebuilds the
 * timer when any setting changed, and then runs LogResults again. The configuration fields are
 * shared by these steps: the interval sets the timer period and the pipe timeout, the day count
 * picks the log file, and the notification flag gates Windows notifications.
 */
using Newtonsoft.Json;
using PlatformBridge.Pipes;
using SharedBase;
using SharedUtility;
using SharedUtility.RegistryUtility;
using SharedUtility.RegistryUtility.DataTypes;
using SharedUtility.ServiceMessage;
using SharedUtility.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using VelbeTra;
using static SharedUtility.DataStreamingWrapper;

namespace CheckPreInstalledVersionsService
{
    public class CheckPreInstalledVersionsService : ServiceBase
    {
        /// <summary>
        /// Created lazily by StartLogTimer and set back to null by StopLogTimer; its interval is
        /// fixed when it is created, so a new interval needs a new instance.
        /// </summary>
        private Timer _logTimer;
        /// <summary>
        /// Starts at the default interval, so the timer can start even when no configuration is read.
        /// </summary>
        private long _setLogFrequencySeconds = CommonResources.GetConfigurationDefaultValueLogInterval(_serviceType);
        /// <summary>
        /// Number of days a log file stays in use before GetLogFilePath starts a new one; zero
        /// until a configuration is read.
        /// </summary>
        private long _setNewLogFileFrequencyDays;

        private string _configFilePath;
        private bool _searchForBetas;
        private bool _searchForRCs;
        private string _version;
        private bool _sendWindowsNotifications;

        /// <summary>
        /// LogResults and GetVersionConflictNotificationMultiLingual each add one translation per
        /// entry, in this order.
        /// </summary>
        private readonly List<string> _availableLocales = new List<string>()
        {
            "de-DE", "en-GB", "en-US", "es-ES", "fr-FR", "it-IT", "ja-JP", "ko-KR", "pl-PL", "pt-BR", "pt-PT", "ru-RU", "zh-CN", "zh-TW"
        };

        /// <summary>
        /// Filled with the complete service name and the current date as yyyy-MM-dd.
        /// </summary>
        private readonly string _logFileNameFormat = "{0}-{1}.json";

        /// <summary>
        /// Static, so it is already set when the instance initializer of _setLogFrequencySeconds
        /// reads it.
        /// </summary>
        private static readonly int _serviceType = (int)SiEServiceType.CheckPreInstalledVersions;
        /// <summary>
        /// Converts configured seconds into the milliseconds that System.Timers.Timer expects.
        /// </summary>
        private int _FactorSecondsToMilliSeconds = 1000;

        private System.ComponentModel.IContainer components = null;

        public CheckPreInstalledVersionsService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // If anything in this block throws, the configuration fields keep their defaults
                // (the default log interval, otherwise zero and false), and the service still goes
                // on to OnFirstStart.
                _configFilePath = CommonResources.GetConfigurationFilePath(_serviceType);
                // With false, an existing configuration file is kept and a default one is written
                // only if none exists; a null result leaves the defaults in place.
                var config = PrepareConfigFile(false);
                if (config != null)
                {
                    _setLogFrequencySeconds = config.LogIntervalSeconds;
                    _setNewLogFileFrequencyDays = config.NewLogFileIntervalDays;
                    _searchForBetas = config.CheckForBetas;
                    _searchForRCs = config.CheckForRCs;
                    _sendWindowsNotifications = config.EnableWindowsNotifications;
                }

                _version = ChangesetInfoPSCM.GetAssemblyVersion();
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }

            // The returned task is not awaited, so OnStart can return while the first check is
            // still running.
            OnFirstStart();
        }

        private async Task OnFirstStart()
        {
            try
            {
                await Task.Run(() => Logging.LogDebug("Initializing logging"));

                GlobalExceptionHandler.Start();
                Logging.LogInfo("PreInstalledVersionsService " + _version + " has been started.");

                await LogResults();
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }

            // Placed after the try block, so periodic checks start even when the first check
            // failed; the first tick comes one full interval after this call.
            StartLogTimer();
        }

        /// <summary>
        /// Called on each tick; it copies all five settings only when at least one differs, and a
        /// missing path or a null read leaves the current settings untouched.
        /// </summary>
        private void CheckConfig()
        {
            try
            {
                if (_configFilePath != null)
                {
                    JsonHelper.SiCConfigurationObject tempconfigOject = JsonHelper.SiCJsonConfigHelper.ReadJsonConfiguration(_configFilePath);


                    if ((tempconfigOject != null) && (tempconfigOject.LogIntervalSeconds != _setLogFrequencySeconds ||
                            tempconfigOject.NewLogFileIntervalDays != _setNewLogFileFrequencyDays ||
                            tempconfigOject.CheckForRCs != _searchForRCs ||
                            tempconfigOject.CheckForBetas != _searchForBetas || tempconfigOject.EnableWindowsNotifications != _sendWindowsNotifications))
                    {
                        _setLogFrequencySeconds = tempconfigOject.LogIntervalSeconds;
                        _setNewLogFileFrequencyDays = tempconfigOject.NewLogFileIntervalDays;
                        _searchForBetas = tempconfigOject.CheckForBetas;
                        _searchForRCs = tempconfigOject.CheckForRCs;
                        _sendWindowsNotifications = tempconfigOject.EnableWindowsNotifications;
                        // Dynamic setting oflogfrequency for the timer is currently not supported by this service.
                        // It is removed and recreated

                        StopLogTimer();

                        // StopLogTimer has set the field to null, so this creates a new Timer with
                        // the new interval instead of restarting the old one.
                        StartLogTimer();
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Exception checking Config File");
                Logging.LogError(e.Message);
            }
        }

        private void StartLogTimer()
        {
            if (_logTimer == null)
            {
                // For example, 3600 seconds gives 3600 * 1000 = 3,600,000 ms; System.Timers.Timer
                // rejects an interval of zero or less.
                _logTimer = new Timer(_setLogFrequencySeconds * _FactorSecondsToMilliSeconds);
                _logTimer.Elapsed += OnLogTimerElapsed;
            }
            else
            {
                // Stopping and starting again resets the countdown of the existing instance
                // without changing its interval.
                _logTimer.Stop();
            }

            _logTimer.Start();
        }

        private void StopLogTimer()
        {
            if (_logTimer != null)
            {
                _logTimer.Stop();
                // Unsubscribing keeps the discarded timer from calling the handler again.
                _logTimer.Elapsed -= OnLogTimerElapsed;

                _logTimer = null;
            }
        }

        private void PrintDebugOutput(IEnumerable<DSSoftware> installedProducts)
        {
            Console.WriteLine("-----");
            foreach (var product in installedProducts)
            {
                Console.WriteLine(product);
            }
            Console.WriteLine("-----");

            // Each conflict is printed as the legitimate version, a colon, and the conflicting
            // versions separated by spaces.
            var conflicts = ConflictDetector.FindConflicts(installedProducts);
            foreach (var conflict in conflicts)
            {
                var output = conflict.LegitimateVersion + ": ";
                foreach (var candidate in conflict.ConflictingVersions)
                {
                    output += candidate + " ";
                }

                Console.WriteLine(output);
            }

            if (!conflicts.Any())
            {
                Console.WriteLine("No Conflicts");
            }
            Console.WriteLine("-----");
        }

        /// <summary>
        /// Builds the installed list, detects conflicts, fills the log entry and the service
        /// message, writes the log, sends the software set, adds one translation per locale and
        /// finally sends the message; a failed log write or send is logged and does not stop the
        /// later steps.
        /// </summary>
        private async Task LogResults()
        {
            Logging.LogInfo("Starting InstalledVersions check");

            var logFilePath = GetLogFilePath();
            var logDataItem = new JsonHelper.SiCLogDataObject
            {
                TimeStamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss")
            };

            var serviceMessage = new SiCServiceMessage
            {
                ServiceType = _serviceType,
                ServiceName = CommonResources.GetCompleteServiceName(_serviceType),
                ServiceVersion = _version,
                TimeStamp = logDataItem.TimeStamp,
                ServiceIcon = CommonResources.GetServiceIcon(_serviceType),
                Sequence = CommonResources.GetServiceSequence(_serviceType)
            };

            // Only the newest software of each container is kept, replaced by its
            // three-digit-version copy when one is returned; containers without a newest item drop
            // out.
            var applications = InstalledDSSoftwareService.GetInstalledApplications(null, null).MapNotNull(container =>
            {
                var latest = container?.NewestSoftware;

                if (latest != null)
                {
                    return latest.CopyWithThreeDigitVersion() ?? latest;
                }

                return null;
            });

            var conflicts = ConflictDetector.FindConflicts(applications);
            foreach (var conflict in conflicts)
            {
                foreach (var conflictedElement in conflict.ConflictingVersions)
                {
                    // One log line per conflicting version, so a legitimate version with two
                    // conflicts adds two lines.
                    logDataItem.Notifications.Add($"{conflict.LegitimateVersion} : {conflictedElement}");
                }

                // One multilingual Windows notification per conflict, added only when
                // notifications are enabled.
                if (_sendWindowsNotifications)
                {
                    serviceMessage.Notifications.Add(
                        GetVersionConflictNotificationMultiLingual(conflict.LegitimateVersion.ToString(),
                           conflict.ConflictingVersions.Map(conflictingVersion => conflictingVersion.ToString()).ToList()));
                }
            }

            logDataItem.InstalledBetasCount = applications.Count(application => application.ReleaseStatus == SoftwareReleaseStatus.Beta);
            logDataItem.InstalledRCsCount = applications.Count(application => application.ReleaseStatus == SoftwareReleaseStatus.ReleaseCandidate);

            // IsLegitimateVersion returns a value only for applications that take part in some
            // conflict; the rest go to the legitimate list.
            var (conflictRelated, legitimate) = applications.Partition(application => ConflictDetector.IsLegitimateVersion(application, conflicts).HasValue);

            var installedElements = new List<MonitoredElement>();
            legitimate.ForEach(application => installedElements.Add(new MonitoredElement(application.ToString(), false)));
            // The flag is true only for conflicting versions: with legitimate A and conflicting B,
            // A gets false and B gets true.
            conflictRelated.ForEach(application => installedElements.Add(new MonitoredElement(application.ToString(), ConflictDetector.IsLegitimateVersion(application, conflicts) == false)));

            // Any conflict gives Warning, otherwise OK; Critical is never set here.
            serviceMessage.Status = conflicts.Count() > 0 ? ServiceStatus.Warning : ServiceStatus.OK;

            // Open log.
            var logObject = new JsonHelper.SiCLogObject
            {
                Data = new List<JsonHelper.SiCLogDataObject>(),
                Version = _version
            };

            // Add to log.
            try
            {
                // Add new data.
                logObject.Data.Add(logDataItem);

                // Write log.
                JsonHelper.SiCJsonConfigHelper.WriteJsonLog(logObject, logFilePath);
            }
            catch (Exception e)
            {
                // A failed write is only logged; the software set and status message are still
                // sent.
                Logging.LogError(e.Message);
            }

            var softwareSet = new SoftwareSet
            {
                Applications = applications.Map(application => application.ToEmSoftware()).ToList()
            };

            // The service's own entry assembly is added to the list under a fixed name, with the
            // file version and the changeset as build.
            var monitorVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            var monitorBuild = ChangesetInfoPSCM.GetChangeset();
            softwareSet.Applications.Add(new Software
            {
                Name = "DS Monitor",
                Version = monitorVersion.FileVersion.ToString(),
                Build = monitorBuild.ToString(),
            });

            // The operating system field stays unset when the version cannot be read.
            if (OSVersionInfoProvider.TryGetOSVersion(out var winVersion))
            {
                softwareSet.OperatingSystem = winVersion;
            }

            var softwareSentSuccess = DataStreamingWrapper.SendSoftware(softwareSet);
            if (!softwareSentSuccess)
            {
                Logging.LogWarn("Failed to send software list.");
            }

            //Send to UI
            foreach (var locale in _availableLocales)
            {
                var translation = new SiCServiceTranslation
                {
                    Locale = locale,
                    MonitoredFeature = VelbeTraWrapper.GetStringResource("String_IDS_PreInstalledVersionsMonitoredFeature", locale),
                    StatusString = VelbeTraWrapper.GetStringResource(serviceMessage.Status == ServiceStatus.OK? "String_IDS_StatusOK" : "String_IDS_StatusWarning", locale)
                };
                // The warning text appears only when conflicts produced log lines; otherwise the
                // limit is an empty string.
                if (logDataItem.Notifications?.Count > 0)
                {
                    translation.Limit = VelbeTraWrapper.GetStringResource("String_IDS_Versions_WarningText", locale);
                }
                else
                {
                    translation.Limit = string.Empty;
                }

                // An empty list is replaced by a single localized placeholder entry, not flagged
                // as a conflict.
                if (installedElements.Count > 0)
                {
                    translation.MonitoredElements = new System.Collections.ObjectModel.ObservableCollection<MonitoredElement>(installedElements);
                }
                else
                {
                    translation.MonitoredElements = new System.Collections.ObjectModel.ObservableCollection<MonitoredElement>();
                    translation.MonitoredElements.Add(new MonitoredElement
                        (VelbeTraWrapper.GetStringResource("String_IDS_Versions_NoApplicationFound", locale), false));
                }

                serviceMessage.Translations.Add(translation);
            }

            Logging.LogInfo($"Result of the check: {GetCheckResultDescription(serviceMessage.Status)} detected");

            var messageSent = false;
            try
            {
                // The log interval doubles as the pipe connection timeout; the long is cast to int
                // here.
                messageSent = await SendStatusMessageAsync(serviceMessage, (int)_setLogFrequencySeconds);
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }

            if (messageSent)
            {
                Logging.LogInfo("Status update sent to the UI.");
                if (serviceMessage.Notifications.Count > 0)
                {
                    Logging.LogInfo("Notification sent to the UI.");
                }
                
            }
            else
            {
                Logging.LogError("Failed to send status update to UI.");
            }
        }

        /// <summary>
        /// Reuses the newest file by creation time while it is inside the window. For 7 days and a
        /// file created on day D, D + 6 is not before today on days D to D + 6, so the file is
        /// reused; on D + 7 a new dated path is built. With zero days, D - 1 is before today even
        /// on day D, so the path built from today's date is used.
        /// </summary>
        private string GetLogFilePath()
        {
            var currentDateTime = DateTime.Now.Date;

            string result = null;
            var logPath = CommonResources.GetConfigurationLogsPath(_serviceType);
            if (Directory.Exists(logPath))
            {
                var directory = new DirectoryInfo(logPath);

                var logFiles = directory.GetFiles();

                if (logFiles.Length != 0)
                {
                    var lastCreatedFile = logFiles.OrderByDescending(f => f.CreationTime).First();

                    if (!(lastCreatedFile.CreationTime.Date.AddDays(_setNewLogFileFrequencyDays - 1).CompareTo(currentDateTime) < 0))
                    {
                        result = lastCreatedFile.FullName;
                    }
                }
            }
            else
            {
                // A new directory has no files, so the path is built from today's date below.
                Directory.CreateDirectory(logPath);
            }

            if (string.IsNullOrEmpty(result))
            {
                // Uses the local date, so runs on the same day without a reusable file map to the
                // same name.
                result = Path.Combine(logPath, string.Format(_logFileNameFormat, CommonResources.GetCompleteServiceName(_serviceType), DateTime.Now.ToString("yyyy-MM-dd")));
            }

            return result;
        }

        /// <summary>
        /// Builds one notification per conflicted product: the conflicting versions are joined into
        /// one string, as "2.1, 2.2, 3.0" for three versions, and inserted into each locale's text.
        /// </summary>
        private SiCMultiLingualServiceNotification GetVersionConflictNotificationMultiLingual(string product, List<string> conflictingVersions)
        {
            var notification = new SiCMultiLingualServiceNotification();

            if (conflictingVersions == null)
            {
                conflictingVersions = new List<string>();
            }

            if (conflictingVersions.Count < 1)
            {
                // Guarantees at least one element, so reading the last element below cannot go out
                // of range.
                conflictingVersions.Add(VelbeTraWrapper.GetStringResource("String_IDS_Versions_DummyConflict"));
            }

            var conflictingVersionsString = string.Empty;
            for (var i = 0; i < conflictingVersions.Count() - 1; i++)
            {
                conflictingVersionsString = conflictingVersionsString + conflictingVersions[i] + ", ";
            }

            // The last element is appended without a trailing separator.
            conflictingVersionsString = conflictingVersionsString + conflictingVersions[conflictingVersions.Count() - 1];


            // The message ID contains the product string, so each product gets its own ID.
            notification.MessageID = $"CheckPreInstalledVersions#{product}";
            foreach (var availableLocale in _availableLocales)
            {
                var translation = new SiCServiceNotification()
                {
                    Locale = availableLocale,
                    NotificationHeader = VelbeTraWrapper.GetStringResource("String_IDS_WindowsNotification_Header", availableLocale),
                    NotificationText = string.Format(VelbeTraWrapper.GetStringResource("String_IDS_Versions_WindowsNotificationText", availableLocale), product, conflictingVersionsString)
                };
                notification.Translations.Add(translation);
            }
            return notification;
        }

        /// <summary>
        /// This is async void, so an exception from LogResults is caught and logged here, as
        /// OnFirstStart does, instead of ending the service.
        /// </summary>
        private async void OnLogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Runs before the check, so changed settings apply to this run; it catches and logs
            // its own exceptions.
            CheckConfig();

            try
            {
                await LogResults();
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Gives the phrase used in the check result log line.
        /// </summary>
        private string GetCheckResultDescription(ServiceStatus status)
        {
            switch (status)
            {
                case ServiceStatus.OK:
                    return "no problem";
                case ServiceStatus.Warning:
                    return "non-critical problem";
                case ServiceStatus.Critical:
                    return "critical problem";
                default:
                    return "invalid result";
            }
        }

        /// <summary>
        /// Connects to the UI pipe with a timeout equal to the log interval, capped at 4210
        /// seconds, and sends one length-prefixed message; returns false when no connection is
        /// made.
        /// </summary>
        private static async Task<bool> SendStatusMessageAsync(SiCServiceMessage message, int logInterval)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            if (logInterval < 1)
                throw new ArgumentOutOfRangeException(nameof(logInterval));

            // For example, 3600 gives a 3600-second wait and 10000 is cut to 4210.
            var waitingTimeSeconds = (logInterval < 4210) ? logInterval : 4210;
            var waitingTimeSpan = new TimeSpan(0, 0, waitingTimeSeconds);

            // Set up client.
            using (var namedPipeClient = new NamedPipeClient(SiCServiceMessaging.PipeName, PipeDirection.Out))
            {
                // Block until connected or timed out.
                var connected = await namedPipeClient.ConnectAsync(waitingTimeSpan);
                if (!connected)
                {
                    Logging.LogError("Could not connect to named pipe.");
                    // LogResults treats false as a failed status update and logs it.
                    return false;
                }

                return await namedPipeClient.SendRequestAsync(() =>
                {
                    var jsonString = JsonConvert.SerializeObject(message);
                    var bytesPayload = Encoding.UTF8.GetBytes(jsonString);
                    // BitConverter gives the payload length as 4 bytes in machine byte order; the
                    // frame is that prefix followed by the UTF-8 JSON, so a 120-byte payload gives
                    // a 124-byte message.
                    var bytesMessageLength = BitConverter.GetBytes(bytesPayload.Length);
                    var bytesMessage = new byte[bytesMessageLength.Length + bytesPayload.Length];
                    bytesMessageLength.CopyTo(bytesMessage, 0);
                    bytesPayload.CopyTo(bytesMessage, bytesMessageLength.Length);
                    return bytesMessage;
                });
            }
        }

        /// <summary>
        /// Runs the start sequence outside the service control manager; OnStart does not read its
        /// arguments.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        /// <summary>
        /// Ensures the hidden configuration folder exists, deletes the file when ForceDefaults is
        /// true, writes a default configuration when no file exists, and reads it back; any
        /// exception is logged and null is returned.
        /// </summary>
        public static JsonHelper.SiCConfigurationObject PrepareConfigFile(bool ForceDefaults)
        {
            int tmpCheckPreInstallVersionServiceID = (int)SiEServiceType.CheckPreInstalledVersions;

            var filename = CommonResources.GetConfigurationFilePath(tmpCheckPreInstallVersionServiceID);
            var path = CommonResources.GetConfigurationFolderPath(tmpCheckPreInstallVersionServiceID);

            JsonHelper.SiCConfigurationObject configOject = null;
            try
            {
                if (!Directory.Exists(path))
                {
                    var directory = Directory.CreateDirectory(path);
                    directory.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }

                // The file is deleted only when it exists and ForceDefaults is true, so a default
                // file is written below.
                if (File.Exists(filename) & ForceDefaults)
                {
                    File.Delete(filename);
                }

                if (!File.Exists(filename))
                {
                    var newConfigObject = new JsonHelper.SiCConfigurationObject(tmpCheckPreInstallVersionServiceID);
                    JsonHelper.SiCJsonConfigHelper.WriteJsonConfiguration(newConfigObject, filename);
                }

                configOject = JsonHelper.SiCJsonConfigHelper.ReadJsonConfiguration(filename);
            }
            catch (Exception e)
            {
                Logging.LogError("Error writing config file");
                Logging.LogError(e.Message);
            }
            return configOject;
        }

        /// <summary>
        /// Disposes the component container when one was set, then lets ServiceBase release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoLog set to false stops ServiceBase from writing start and stop entries to the event
        /// log.
        /// </summary>
        private void InitializeComponent()
        {
            AutoLog = false;
            ServiceName = "CheckPreInstalledVersionsService";
        }
    }
}
