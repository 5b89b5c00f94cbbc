/*
 * Bindable model of one monitored service's state. Each setter raises PropertyChanged only when
 * the value actually changes. Properties marked Required.Always must be present when
 * Newtonsoft.Json reads this type. An instance is built in one of three ways: from a service type
 * through CommonResources, from a SiCServiceMessage using the translation for the chosen locale,
 * or empty. UpdateStatus copies a newer state into an existing instance. A Status change moves the
 * instance to the end of the manager's MonitoredServicesList. Subclasses plug in behavior through
 * the virtual command and refresh hooks.
 */
using BranoTor.LatexFactory;
using BranoTor.Managers;
using Newtonsoft.Json;
using SiControls.Commands;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using VelbeTra;
using SharedBase;
using System.ComponentModel;
using SharedUtility;
using SharedUtility.ServiceMessage;
using System.Collections.ObjectModel;

namespace BranoTor.MonitoredServices
{
    public class SiCMonitoredService : INotifyPropertyChanged
    {
        private long _sequence;
        private string _monitoredFeature = string.Empty;
        /// <summary>
        /// Status and its text start as Missing, so an instance reads as missing until a real
        /// status arrives.
        /// </summary>
        private ServiceStatus _status = ServiceStatus.Missing;
        private string _statusString = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_StatusMissing");
        private ObservableCollection<MonitoredElement> _monitoredElements = new ObservableCollection<MonitoredElement>();
        private string _limit = string.Empty;
        private string _serviceName = string.Empty;
        private string _serviceVersion = string.Empty;
        /// <summary>
        /// The default DateTime (year 1) stands for "never updated"; UpdateLastUpdateText ignores
        /// years up to 2000.
        /// </summary>
        private DateTime _updateTimestamp;
        private string _lastUpdateText = string.Empty;
        private Visibility _popupButtonVisibility = Visibility.Collapsed;
        /// <summary>
        /// Created on first access by the properties below and reused after that.
        /// </summary>
        private SiCRelayCommand _commandAction;
        private SiCRelayCommand _additionalCommandAction;
        private string _commandName = string.Empty;
        private string _additionalCommandName = string.Empty;
        private string _toastCommandName = string.Empty;
        private bool _hasCommand = false;
        private bool _hasAdditionalCommand = false;
        private string _popupCommandName = string.Empty;
        private SiCRelayCommand _popupCommandAction;


        [JsonProperty(Required = Required.Always)]
        public long Sequence
        {
            get => _sequence;
            set
            {
                if (_sequence != value)
                {
                    _sequence = value;
                    OnPropertyChanged(nameof(Sequence));
                }
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string MonitoredFeature
        {
            get { return _monitoredFeature; }
            set 
            {
                if (_monitoredFeature != value)
                {
                    _monitoredFeature = value;
                    OnPropertyChanged(nameof(MonitoredFeature));
                }
            }
        }

        /// <summary>
        /// The setter also replaces StatusString with the localized text for the new status. A
        /// value outside the four cases leaves StatusString as it was.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public ServiceStatus Status
        {
            get { return _status; }
            set 
            {
                if (_status != value)
                {
                    _status = value;
                    switch (value)
                    {
                        case ServiceStatus.OK:
                            StatusString = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_StatusOK");
                            break;
                        case ServiceStatus.Warning: 
                            StatusString = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_StatusWarning");
                            break;
                        case ServiceStatus.Error: 
                            StatusString = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_StatusError");
                            break;
                        case ServiceStatus.Missing: 
                            StatusString = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_StatusMissing");
                            break;
                    }
                    OnPropertyChanged(nameof(Status));
                    // Removing and re-adding the instance moves it to the end of the manager's
                    // list and shows the change as a removal and an addition. It is only done when
                    // the list already contains the instance, so this setter never adds an
                    // instance that was not there.
                    if (SiCServicesMonitorManager.Instance.MonitoredServicesList.Contains(this))
                    {
                        SiCServicesMonitorManager.Instance.MonitoredServicesList.Remove(this);
                        SiCServicesMonitorManager.Instance.MonitoredServicesList.Add(this);
                    }
                }
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string StatusString
        {
            get { return _statusString; }
            set 
            {
                if (_statusString != value)
                {
                    _statusString = value;
                    OnPropertyChanged(nameof(StatusString));
                }
            }
        }

        /// <summary>
        /// Notifies only when the whole collection is swapped for another reference; changes inside
        /// the collection are not reported by this setter.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public ObservableCollection<SharedUtility.ServiceMessage.MonitoredElement> MonitoredElements
        {
            get { return _monitoredElements; }
            set
            {
                if (_monitoredElements != value)
                {
                    _monitoredElements = value;
                    OnPropertyChanged(nameof(MonitoredElements));
                }
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string Limit
        {
            get { return _limit; }
            set 
            {
                if (_limit != value)
                {
                    _limit = value;
                    OnPropertyChanged(nameof(Limit));
                }
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string ServiceName
        {
            get { return _serviceName; }
            set 
            {
                if (_serviceName != value)
                {
                    _serviceName = value;
                    OnPropertyChanged(nameof(ServiceName));
                    // ServiceNameAndVersion is derived from this value, so its change is announced
                    // as well.
                    OnPropertyChanged(nameof(ServiceNameAndVersion));
                }
            }
        }

        private Geometry _serviceIcon;

        /// <summary>
        /// Raises no PropertyChanged, so views bound to it do not see a replaced icon.
        /// </summary>
        public Geometry ServiceIcon
        {
            get { return _serviceIcon; }
            set
            {
                _serviceIcon = value;
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string ServiceVersion
        {
            get { return _serviceVersion; }
            set 
            {
                if (_serviceVersion != value)
                {
                    _serviceVersion = value;
                    OnPropertyChanged(nameof(ServiceVersion));
                    OnPropertyChanged(nameof(ServiceNameAndVersion));
                }
            }
        }

        /// <summary>
        /// Empty when there is no version, even if a name is set; "Scan" and "1.2" give "Scan
        /// v1.2".
        /// </summary>
        [JsonIgnore]
        public string ServiceNameAndVersion
        {
            get
            {
                var combinedString = string.Empty;
                if (!string.IsNullOrEmpty(ServiceVersion))
                {
                    combinedString = ServiceName + " v" + ServiceVersion; 
                }
                return combinedString;
            }
        }

        [JsonProperty(Required = Required.Always)]
        public DateTime UpdateTimestamp
        {
            get { return _updateTimestamp; }
            set 
            {
                if (_updateTimestamp != value)
                {
                    _updateTimestamp = value;
                    OnPropertyChanged(nameof(UpdateTimestamp));
                    // The relative text is recomputed on every real timestamp change.
                    UpdateLastUpdateText();
                }
            }
        }

        /// <summary>
        /// The time is converted to local time (an Unspecified kind is treated as UTC) and compared
        /// with the current local time. Under 59.5 s it shows rounded seconds, e.g. 42.6 s gives
        /// 43. Under 59.5 min it shows minutes, e.g. 89 s gives 1. Beyond that it shows hours.
        /// Math.Round rounds halves to even, so 5400 s (1.5 h) gives 2 and 150 s (2.5 min) gives 2.
        /// The 59.5 limits keep rounding from producing 60 seconds or 60 minutes.
        /// </summary>
        public virtual void UpdateLastUpdateText()
        {
            DateTime updateTimestamp = UpdateTimestamp;

            if (updateTimestamp.Year > 2000)
            {
                var timeStamp = updateTimestamp.ToLocalTime();

                var timeSpanBetween = DateTime.Now - timeStamp;

                if (timeSpanBetween < TimeSpan.FromSeconds(59.5))
                {
                    int timeSpanInSeconds = (int)Math.Round(timeSpanBetween.TotalSeconds);

                    LastUpdateText = string.Format(VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_LastUpdated_Secs"), timeSpanInSeconds);
                }
                else if (timeSpanBetween < TimeSpan.FromMinutes(59.5))
                {
                    int timeSpanInMinutes = (int)Math.Round(timeSpanBetween.TotalSeconds / 60);

                    LastUpdateText = string.Format(VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_LastUpdated_Mins"), timeSpanInMinutes);
                }
                else
                {
                    int timeSpanInHours = (int)Math.Round(timeSpanBetween.TotalSeconds / 3600);

                    LastUpdateText = string.Format(VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_LastUpdated_Hours"), timeSpanInHours);
                }
                // Raised even when the setter saw no change, so bound views re-read the text.
                OnPropertyChanged(nameof(LastUpdateText));
            }
        }

        [JsonIgnore]
        public string LastUpdateText
        {
            get { return _lastUpdateText; }
            set 
            {
                if (_lastUpdateText != value)
                {
                    _lastUpdateText = value;
                    OnPropertyChanged(nameof(LastUpdateText));
                }
            }
        }

        [JsonIgnore]
        public Visibility PopupButtonVisibility
        {
            get { return _popupButtonVisibility; }
            set 
            {
                if (_popupButtonVisibility != value)
                {
                    _popupButtonVisibility = value;
                    OnPropertyChanged(nameof(PopupButtonVisibility));
                }
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string CommandName
        {
            get { return _commandName; }
            set
            {
                if (_commandName != value)
                {
                    _commandName = value;
                    OnPropertyChanged(nameof(CommandName));
                }
            }
        }

        /// <summary>
        /// Unlike CommandName, this may be absent from the JSON.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string AdditionalCommandName
        {
            get { return _additionalCommandName; }
            set
            {
                if (_additionalCommandName != value)
                {
                    _additionalCommandName = value;
                    OnPropertyChanged(nameof(AdditionalCommandName));
                }
            }
        }

        /// <summary>
        /// Not read from JSON; subclasses set it locally from string resources.
        /// </summary>
        [JsonIgnore]
        public string ToastCommandName
        {
            get { return _toastCommandName; }
            set
            {
                if (_toastCommandName != value)
                {
                    _toastCommandName = value;
                    OnPropertyChanged(nameof(ToastCommandName));
                }
            }
        }

        [JsonIgnore]
        public SiCRelayCommand CommandAction => _commandAction ?? (_commandAction = new SiCRelayCommand(ExecuteCommandAction, CanExecuteCommandAction));

        /// <summary>
        /// The base does nothing; subclasses override this to run the service's command.
        /// </summary>
        protected virtual void ExecuteCommandAction(object parameter)
        {
        }
        protected bool CanExecuteCommandAction(object parameter)
        {
            return HasCommand;
        }

        [JsonIgnore]
        public SiCRelayCommand AdditionalCommandAction => _additionalCommandAction ?? (_additionalCommandAction = new SiCRelayCommand(ExecuteAdditionalCommandAction, CanExecuteAdditionalCommandAction));
        protected virtual void ExecuteAdditionalCommandAction(object parameter)
        {
        }
        protected bool CanExecuteAdditionalCommandAction(object parameter)
        {
            return HasAdditionalCommand;
        }

        [JsonIgnore]
        public bool HasCommand
        {
            get { return _hasCommand; }
            set
            {
                if (_hasCommand != value)
                {
                    _hasCommand = value;
                    OnPropertyChanged(nameof(HasCommand));
                }
            }
        }

        [JsonIgnore]
        public bool HasAdditionalCommand
        {
            get { return _hasAdditionalCommand; }
            set
            {
                if (_hasAdditionalCommand != value)
                {
                    _hasAdditionalCommand = value;
                    OnPropertyChanged(nameof(HasAdditionalCommand));
                }
            }
        }

        [JsonIgnore]
        public string PopupCommandName
        {
            get { return _popupCommandName; }
            set
            {
                if (_popupCommandName != value)
                {
                    _popupCommandName = value;
                    OnPropertyChanged(nameof(PopupCommandName));
                }
            }
        }

        [JsonIgnore]
        public SiCRelayCommand PopupCommandAction => _popupCommandAction ?? (_popupCommandAction = new SiCRelayCommand(ExecutePopupCommandAction, CanExecutePopupCommandAction));
        /// <summary>
        /// Like the other command hooks, does nothing in the base. The popup command can always run
        /// unless an override says otherwise.
        /// </summary>
        protected virtual void ExecutePopupCommandAction(object parameter)
        {
        }
        protected virtual bool CanExecutePopupCommandAction(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Empty hook that subclasses may override; the base ignores the index.
        /// </summary>
        public virtual void HandleAskLater(int selectedIndex)
        {
        }

        [JsonProperty(Required = Required.Always)]
        public int ServiceType { get; set; }

        [JsonIgnore]
        public SiCRelayCommand HyperlinkCommand { get; set; }

        /// <summary>
        /// Fills the name, feature text and sequence from CommonResources for the given type. An
        /// icon path that fails to parse is logged and replaced by an empty PathGeometry.
        /// </summary>
        public SiCMonitoredService(int serviceType)
        {
            this.ServiceType = serviceType;

            this.ServiceName = CommonResources.GetCompleteServiceName(serviceType);
            this.MonitoredFeature = VelbeTra.VelbeTraWrapper.GetStringResource(CommonResources.GetMonitoredFeatureResourceName(serviceType));
            this.Sequence = CommonResources.GetServiceSequence(serviceType);
            try
            {
                this.ServiceIcon = Geometry.Parse(CommonResources.GetServiceIcon(serviceType));
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                this.ServiceIcon = new PathGeometry();
            }

            this.Status = ServiceStatus.Missing;
        }

        /// <summary>
        /// Builds an instance from a service message. A timestamp that cannot be parsed is replaced
        /// by the current UTC time. The icon falls back to an empty geometry if its path does not
        /// parse. The texts come from the first translation whose locale equals the one
        /// SiCLocaleSelector picks. If no translation matches, those texts keep their defaults, and
        /// StatusString keeps the localized text set by the Status setter.
        /// </summary>
        public SiCMonitoredService(SiCServiceMessage message)
        {
            this.ServiceType = message.ServiceType;
            this.ServiceName = message.ServiceName;
            this.ServiceVersion = message.ServiceVersion;
            if (DateTime.TryParse(message.TimeStamp, out DateTime dateTime))
            {
                this.UpdateTimestamp = dateTime;
            }
            else
            {
                this.UpdateTimestamp = DateTime.UtcNow;
            }

            this.Sequence = message.Sequence;
            this.Status = message.Status;

            try
            {
                this.ServiceIcon = Geometry.Parse(message.ServiceIcon);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                this.ServiceIcon = new PathGeometry();
            }
            var locale = SiCLocaleSelector.FindLocale(message.GetAllLocales());

            var translation = message.Translations.Where(t => t.Locale.Equals(locale)).FirstOrDefault();

            if (translation != null)
            {
                this.MonitoredFeature = translation.MonitoredFeature;
                // Set after Status, so the translated text overrides the localized one that the
                // Status setter wrote.
                this.StatusString = translation.StatusString;
                this.Limit = translation.Limit;
                this.CommandName = translation.CommandName;
                this.PopupCommandName = translation.PopupCommandName;
                this.MonitoredElements = translation.MonitoredElements;
            }
        }

        /// <summary>
        /// Leaves every field at its initializer, so properties have to be filled in afterwards,
        /// for example by Newtonsoft.Json.
        /// </summary>
        public SiCMonitoredService()
        {
        }

        /// <summary>
        /// Copies a newer state into this instance. ServiceType, ServiceName, the popup and
        /// additional command names, ToastCommandName and the command flags are not copied. A
        /// subclass that overrides this should call the base first, as the low-storage service
        /// does.
        /// </summary>
        public virtual void UpdateStatus(SiCMonitoredService newServiceStatus)
        {
            this.UpdateTimestamp = newServiceStatus.UpdateTimestamp;

            this.Sequence = newServiceStatus.Sequence;
            this.Status = newServiceStatus.Status;
            this.ServiceIcon = newServiceStatus.ServiceIcon;
            this.ServiceVersion = newServiceStatus.ServiceVersion;
            this.MonitoredFeature = newServiceStatus.MonitoredFeature;
            // Copied after Status, so the incoming text wins over the localized one set by the
            // Status setter.
            this.StatusString = newServiceStatus.StatusString;
            this.Limit = newServiceStatus.Limit;
            this.CommandName = newServiceStatus.CommandName;
            this.MonitoredElements = newServiceStatus.MonitoredElements;
        }

        /// <summary>
        /// The base has nothing to refresh and just awaits an empty task run on the thread pool.
        /// </summary>
        public virtual async Task ForceRefresh()
        {
            await Task.Run(() => { return; });
        }

        /// <summary>
        /// Builds LaTeX for the report: escaped descriptions, failed elements in bold, an empty
        /// description gives \newline and any other gives \linebreak; returns null if building fails.
        /// </summary>
        public virtual string CreateReasonStringForPdfReport()
        {
            var reasonString = new StringBuilder();
            try
            {
                foreach (var monitoredElement in MonitoredElements)
                {
                    if (monitoredElement.ElementFailed)
                    {
                        reasonString.Append(@"\textbf{");
                    }

                    reasonString.Append(LatexDocument.Escape(monitoredElement.Description));

                    if (monitoredElement.ElementFailed)
                    {
                        reasonString.Append(@"}");
                    }

                    if (monitoredElement.Description == string.Empty)
                    {
                        reasonString.Append(@"\newline ");
                    }
                    else
                    {
                        reasonString.Append(@"\linebreak ");
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return null;
            }
            // Only line feeds are removed, e.g. "a\nb" becomes "ab"; carriage returns stay.
            return reasonString.Replace("\n", null).ToString();
        }

        /// <summary>
        /// Deletes the files directly in this service's log folder whose creation time is older
        /// than maxAge, measured against one reading of the current time taken at the start.
        /// Subfolders are not visited, and a missing folder means nothing happens. For example,
        /// with maxAge of 7 days a file created 8 days ago is deleted. A file that cannot be
        /// deleted is logged and the loop moves on.
        /// </summary>
        public void PurgeLogFiles(TimeSpan maxAge)
        {
            DateTime dtCurrent = DateTime.Now;
            string pathToLogs = CommonResources.GetConfigurationLogsPath(this.ServiceType);

            if (Directory.Exists(pathToLogs))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(pathToLogs);
                FileInfo[] fileInfo = dirInfo.GetFiles();

                foreach (FileInfo file in fileInfo)
                {
                    TimeSpan ts = dtCurrent - file.CreationTime;

                    if (ts > maxAge)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception e)
                        {
                            Logging.LogError(e.Message);
                        }
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every setter in this class passes the property name explicitly, so the caller-name
        /// default is not relied on here.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
