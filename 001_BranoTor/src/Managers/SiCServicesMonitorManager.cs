/*
 * Keeps the list of monitored services for the application. The list is filled from a fixed set of
 * service objects, then updated from a JSON status file and from messages received through
 * SiCServiceMessaging. Each incoming message is parsed, merged into the list by ServiceType on the
 * UI dispatcher, and written back to the status file. Its notifications are shown as toasts in the
 * chosen locale. StartMonitoring must be called once to register the services, load the stored
 * status, subscribe to messages and start the daily log purge. Public methods that touch the list
 * or files re-queue themselves onto Application.Current.Dispatcher when called from another
 * thread, so the collection is only changed on that thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BranoTor.MonitoredServices;
using BranoTor.Toast;
using Newtonsoft.Json;
using SharedBase;
using SharedUtility;
using SharedUtility.Messaging;
using SharedUtility.ServiceMessage;
using BranoTor.Controls;
using System.IO;

namespace BranoTor.Managers
{
    /// <summary>
    /// The JSON shape of the status file. Both properties are required, so a file missing either
    /// one fails to load as a whole.
    /// </summary>
    public class ServicesStatus
    {
        [JsonProperty(Required = Required.Always)]
        public string GUIVersion { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<SiCMonitoredService> KnownServices { get; set; }

        public ServicesStatus()
        {
            this.KnownServices = new List<SiCMonitoredService>();
        }
    }
    public class SiCServicesMonitorManager : DependencyObject
    {
        /// <summary>
        /// The default collection is shared by every instance, so each instance sets its own in its
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty MonitoredServicesListProperty =
            DependencyProperty.Register(nameof(MonitoredServicesList), typeof(ObservableCollection<SiCMonitoredService>), typeof(SiCServicesMonitorManager), new FrameworkPropertyMetadata(new ObservableCollection<SiCMonitoredService>()));

        [Browsable(true)]
        [System.ComponentModel.Category("Contoso"), System.ComponentModel.Description("List mit den Services")]
        public ObservableCollection<SiCMonitoredService> MonitoredServicesList
        {
            get { return (ObservableCollection<SiCMonitoredService>)this.GetValue(MonitoredServicesListProperty); }
            set { this.SetValue(MonitoredServicesListProperty, value); }
        }

        /// <summary>
        /// Relative to the CommonApplicationData folder. This folder also holds the service status
        /// file.
        /// </summary>
        private readonly string _logDirectoryRelativeToAppDataFolder = @"Valtara Evvovik\CADCAM\DS Monitor\logs\BranoTor\logs\";

        private static readonly int _defaultMaxLogFileAgeInDays = 180;
        /// <summary>
        /// The purge timer interval, in days.
        /// </summary>
        private static readonly int _logsPurgeIntervalInDays = 1;

        private string _logDirectory;

        private string _serviceStatusFileName = @"ServiceStatusFile.json";
        private string _serviceStatusFilePath;

        /// <summary>
        /// Read again on each PurgeLogs call, so a change takes effect at the next purge.
        /// </summary>
        private int _maxLogFileAgeInDays = _defaultMaxLogFileAgeInDays;
        public int MaxLogFileAgeInDays
        {
            get
            {
                return _maxLogFileAgeInDays;
            }
            set
            {
                _maxLogFileAgeInDays = value;
            }
        }

        /// <summary>
        /// Created by StartLogsPurgeTimer and set back to null by StopLogsPurgeTimer.
        /// </summary>
        private DispatcherTimer _logsPurgeDispatcherTimer;

        #region ctor

        private static SiCServicesMonitorManager _instance;

        private SiCServicesMonitorManager()
        {
            // The log directory and status file paths are fixed here and never change later.
            this._logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), this._logDirectoryRelativeToAppDataFolder);
            this._serviceStatusFilePath = Path.Combine(this._logDirectory, this._serviceStatusFileName);
            this.MonitoredServicesList = new ObservableCollection<SiCMonitoredService>();
        }

        /// <summary>
        /// Creates the instance on first access. Calling InitInstance later replaces it with a
        /// fresh instance whose list is empty.
        /// </summary>
        public static SiCServicesMonitorManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    SiCServicesMonitorManager.InitInstance();
                }
                return _instance;
            }
        }

        public static void InitInstance()
        {
            _instance = new SiCServicesMonitorManager();
        }

        #endregion

        #region TimerAndEvents
        /// <summary>
        /// When the timer already exists, stopping and restarting it resets the interval, so the
        /// next tick comes a full interval from now.
        /// </summary>
        private void StartLogsPurgeTimer()
        {
            if (this._logsPurgeDispatcherTimer == null)
            {
                // The interval is _logsPurgeIntervalInDays days, so 1 gives a tick every 24
                // hours. Passing the object's Dispatcher makes ticks run on the thread that owns
                // it.
                this._logsPurgeDispatcherTimer = new DispatcherTimer(new TimeSpan(_logsPurgeIntervalInDays, 0, 0, 0),
                DispatcherPriority.Send, this.LogsPurgeTimer_Tick, this.Dispatcher);
            }
            else
            {
                this._logsPurgeDispatcherTimer.Stop();
            }
            this._logsPurgeDispatcherTimer.Start();
        }

        /// <summary>
        /// Unhooks the handler and drops the timer, so a later start builds a new one.
        /// </summary>
        private void StopLogsPurgeTimer()
        {
            if (this._logsPurgeDispatcherTimer != null)
            {
                this._logsPurgeDispatcherTimer.Stop();
                this._logsPurgeDispatcherTimer.Tick -= this.LogsPurgeTimer_Tick;
                this._logsPurgeDispatcherTimer = null;
            }
        }

        private void LogsPurgeTimer_Tick(object sender, EventArgs args)
        {
            this.PurgeLogs();
        }
        #endregion

        #region Public Methods

        // Called once the GUI starts
        public void StartMonitoring()
        {
            // Add all monitored services
            this.MonitoredServicesList.Add(new SiCSystemUpTimeMonitoredService());
            this.MonitoredServicesList.Add(new SiCCheckRunningInstancesMonitoredService());
            this.MonitoredServicesList.Add(new SiCLowStorageCapacityMonitoredService());
            this.MonitoredServicesList.Add(new SiCGPUCheckMonitoredService());
            this.MonitoredServicesList.Add(new SiCCheckPreInstalledVersionsMonitoredService());
            this.MonitoredServicesList.Add(new SiCBrideLinMonitoredService());

            // The status file is read after the fixed services are added, so stored entries update
            // services with the same ServiceType instead of duplicating them.
            this.ReadServiceStatusFile();

            // Start receiving
            SiCServiceMessaging.Instance.MessageReceived += this.ServiceMessaging_MessageReceived;

            // Purge old log files
            this.PurgeLogs();
            // Logs are purged once right away, then again on every timer tick.
            this.StartLogsPurgeTimer();
        }

        /// <summary>
        /// Services are refreshed one after another. If one refresh throws, the remaining services
        /// are skipped and the exception reaches the caller.
        /// </summary>
        public async Task ReadServices()
        {
            // Lade aktuelle Zustand für alle Services
            SiCMonitoredService[] currentServices = this.MonitoredServicesList.ToArray();  // Copy the Items to prevent concurrent access to the List
            foreach (SiCMonitoredService service in currentServices)
            {
                await service.ForceRefresh();
            }
        }

        /// <summary>
        /// Runs on whatever thread raises the event. A message that fails to parse is logged and
        /// dropped.
        /// </summary>
        private void ServiceMessaging_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            string data = e?.Message;

            // Parse Message
            SiCServiceMessage serviceMessage = null;
            try
            {
                serviceMessage = JsonConvert.DeserializeObject<SiCServiceMessage>(data);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
            if (serviceMessage != null)
            {
                Logging.LogInfo($"Received Message from {serviceMessage.ServiceName}, Status {serviceMessage.Status}");

                // Invoke is synchronous, so the merge has finished before any toast is shown.
                Application.Current.Dispatcher.Invoke(new Action(() => { this.MergeServiceMessage(serviceMessage); }), DispatcherPriority.Normal);

                // Show Notification if one or more is available
                if (serviceMessage.Notifications?.Count > 0)
                {
                    foreach (SiCMultiLingualServiceNotification multiLingualNotification in serviceMessage.Notifications)
                    {
                        // A notification with no translation in the chosen locale shows no toast,
                        // but its English text is still logged if present.
                        string locale = SiCLocaleSelector.FindLocale(serviceMessage.GetAllLocales());

                        SiCServiceNotification translatedNotification = multiLingualNotification.Translations.Where(t => t.Locale.Equals(locale)).FirstOrDefault();
                        if (translatedNotification != null)
                        {
                            translatedNotification.MessageID = multiLingualNotification.MessageID;
                            translatedNotification.IgnoreKey = multiLingualNotification.IgnoreKey;
                            translatedNotification.HasIgnoreButton = multiLingualNotification.HasIgnoreButton;
                            translatedNotification.HasIgnoreComboBox = multiLingualNotification.HasIgnoreComboBox;

                            translatedNotification.SendingService = serviceMessage.ServiceType;

                            Application.Current.Dispatcher.Invoke(new Action(() => { SiCToastManager.Instance.Show(translatedNotification); }), DispatcherPriority.Normal);
                        }

                        // Try to find the English translation and write it to the logfile
                        SiCServiceNotification englishNotification = multiLingualNotification.Translations.Where(t => t.Locale.Equals("en-US")).FirstOrDefault();
                        if (englishNotification != null)
                        {
                            Logging.LogInfo($"Received Notification: {englishNotification.NotificationText}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When called off the UI thread, the read is queued and the method returns before the file
        /// is read. Any failure is logged, and entries merged before the failure stay merged.
        /// </summary>
        public void ReadServiceStatusFile()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { this.ReadServiceStatusFile(); }), DispatcherPriority.Normal);
                return;
            }

            // Check if Status File exists
            if (File.Exists(this._serviceStatusFilePath))
            {
                try
                {
                    // Read all the Data and Serialze to ServicesStatus Object.
                    string content = File.ReadAllText(this._serviceStatusFilePath);
                    var servicesStatus = JsonConvert.DeserializeObject<ServicesStatus>(content);

                    // Merge all services of the ServiceStatus with the known services to update them.
                    foreach (var service in servicesStatus.KnownServices)
                    {
                        this.MergeServiceStatus(service);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex.Message);
                }
            }
        }

        /// <summary>
        /// A linear search that returns the first service with this type, or null if none matches.
        /// </summary>
        public SiCMonitoredService GetServiceByType(Int64 serviceType)
        {
            foreach (SiCMonitoredService service in this.MonitoredServicesList)
            {
                if (serviceType == service.ServiceType)
                {
                    return service;
                }
            }
            return null;
        }

        public void MergeServiceMessage(SiCServiceMessage serviceMessage)
        {
            // A ServiceType of 0 is treated as no service, and the message is ignored.
            if (serviceMessage == null || serviceMessage.ServiceType == 0)
            {
                return;
            }

            // Has to run in the mainthread to be allowed to alter the Observable Collection
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { this.MergeServiceMessage(serviceMessage); }), DispatcherPriority.Normal);
                return;
            }

            // The known service is updated from this temporary object rather than replaced, so the
            // list keeps the same item instances.
            SiCMonitoredService service = new SiCMonitoredService(serviceMessage);   // Create a new Service out of the Message

            // Merge newly created Service with known Services
            this.MergeServiceStatus(service);

            // Update the Service Status File
            this.WriteServicesStatusFile();
        }

        /// <summary>
        /// Turns MaxLogFileAgeInDays into a TimeSpan, so 180 becomes 180 days, and each service
        /// purges its own files using it.
        /// </summary>
        public void PurgeLogs()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { this.PurgeLogs(); }), DispatcherPriority.Normal);
                return;
            }

            // Determine Config File DateTime cutoff
            TimeSpan maxLogfileAge = new TimeSpan(this.MaxLogFileAgeInDays, 0, 0, 0);

            foreach (SiCMonitoredService service in this.MonitoredServicesList)
            {
                service.PurgeLogFiles(maxLogfileAge);
            }
        }
        #endregion

        #region private Methods
        /// <summary>
        /// An unknown type is added only if it is defined in SiEServiceType; otherwise it is
        /// dropped without logging. Both callers run this on the UI thread.
        /// </summary>
        private void MergeServiceStatus(SiCMonitoredService newServiceStatus)
        {
            SiCMonitoredService knownService = this.GetServiceByType(newServiceStatus.ServiceType);
            if (knownService != null)
            {
                knownService.UpdateStatus(newServiceStatus);
            }
            else
            {
                if (Enum.IsDefined(typeof(SiEServiceType), newServiceStatus.ServiceType))
                {
                    this.MonitoredServicesList.Add(newServiceStatus);
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file after every merged message, using a snapshot of the list and the
        /// assembly version.
        /// </summary>
        public void WriteServicesStatusFile()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { this.WriteServicesStatusFile(); }), DispatcherPriority.Normal);
                return;
            }

            ServicesStatus sStatus = new ServicesStatus();

            sStatus.GUIVersion = ChangesetInfoPSCM.GetAssemblyVersion();
            sStatus.KnownServices.AddRange(MonitoredServicesList);

            // Create strings as well as the json config and write it to the file
            var settings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
            string sStatusString = JsonConvert.SerializeObject(sStatus, settings);
            try
            {
                // Creates the log directory if it is missing, so the first write succeeds even
                // before any logs exist.
                if (!Directory.Exists(this._logDirectory))
                {
                    Directory.CreateDirectory(this._logDirectory);
                }
                File.WriteAllText(this._serviceStatusFilePath, sStatusString);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
        }

        #endregion
    }
}
