/*
 * Keeps the account state of a remote sharing service in sync for a monitored-service status
 * display, and drives its login, logout, device-rename and reminder-toast flows. The constructor
 * loads the JSON status and config files, creates the share client and the asset provider, starts
 * a reminder timer and starts Initialize, which reports consent and fetches account info.
 * UpdateAccountInfo is the central refresh: it ensures region configurations are loaded, falling
 * back to a polling timer, queries the account and, on the UI dispatcher, updates identity
 * properties, registers the asset when it is missing and redraws through UpdateGUI.
 * WriteStatusFile persists the shared _serviceStatus record after most changes.
 */
using BranoTor.Controls;
using BranoTor.BrideLin.DataTypes;
using BranoTor.BrideLin.Services;
using BranoTor.LatexFactory;
using BranoTor.Managers;
using BranoTor.Toast;
using VelbeTra;
using Newtonsoft.Json;
using PlatformBridge.Pipes;
using SharedBase;
using SharedUtility;
using SharedUtility.RegistryUtility;
using SharedUtility.ServiceMessage;
using SiControls.CustomControls;
using SiControls.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace BranoTor.MonitoredServices
{
    /// <summary>
    /// Specialises SiCMonitoredService for the BrideLin service type; the base class supplies the
    /// display properties (Status, CommandName, MonitoredElements) that UpdateGUI fills in.
    /// </summary>
    class SiCBrideLinMonitoredService : SiCMonitoredService
    {
        /// <summary>
        /// LoggedIn and LoggedOut come from a successful or an Unauthorized account query; Unknown
        /// is the starting value and the state after any other failure or when no configuration
        /// could be read.
        /// </summary>
        public enum Connectivity
        {
            LoggedIn,
            LoggedOut,
            Unknown
        }

        /// <summary>
        /// Holds the region entries from the last successful ReadConfigurations, which clears and
        /// refills the list on the dispatcher; UpdateAccountInfo searches it by region to pick
        /// ShareURL.
        /// </summary>
        [JsonIgnore]
        public List<Configuration> Configurations { get; set; }

        [JsonIgnore]
        public string DefaultRegion { get; set; }

        /// <summary>
        /// Loaded from the status file at startup and overwritten with the chosen region after a
        /// successful Login.
        /// </summary>
        [JsonIgnore]
        public string LastRegion { get; set; }

        /// <summary>
        /// Raises PropertyChanged only when the value actually differs, so repeated identical
        /// results from UpdateAccountInfo do not refresh bindings.
        /// </summary>
        [JsonIgnore]
        public string ConnectedRegion
        {
            get
            {
                return _connectedRegion;
            }
            set
            {
                if( _connectedRegion != value )
                {
                    _connectedRegion = value;
                    OnPropertyChanged( nameof( ConnectedRegion ) );
                }
            }
        }

        [JsonIgnore]
        public string UserName { get; set; }

        /// <summary>
        /// A real change raises PropertyChanged, which OnPropertyChanged, wired in the constructor,
        /// turns into a rewrite of the identity file.
        /// </summary>
        [JsonIgnore]
        public string AccountID
        {
            get
            {
                return _accountId;
            }
            set
            {
                if( _accountId != value )
                {
                    _accountId = value;
                    OnPropertyChanged( nameof( AccountID ) );
                }
            }
        }

        /// <summary>
        /// An empty value makes UpdateGUI show the registration-failed element and makes
        /// UpdateAccountInfo try to register the device, at most once an hour after a failure.
        /// </summary>
        [JsonIgnore]
        public string AssetId
        {
            get
            {
                return _assetId;
            }
            set
            {
                if( _assetId != value )
                {
                    _assetId = value;
                    OnPropertyChanged( nameof( AssetId ) );
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; UpdateAccountInfo compares it against a
        /// snapshot taken before the request to decide whether UpdateGUI should run.
        /// </summary>
        [JsonIgnore]
        public Connectivity State { get; set; } = Connectivity.Unknown;

        /// <summary>
        /// Built on first access from the configuration logs folder and cached in _identityPath, so
        /// later reads do not rebuild the path.
        /// </summary>
        [JsonIgnore]
        public string IdentityPath {
            get
            {
                if( _identityPath != null )
                {
                    return _identityPath;
                }
                string configurationFolderPath = CommonResources.GetConfigurationLogsPath( SiEServiceType.BrideLin );
                _identityPath = Path.Combine( configurationFolderPath, "Identity.json" );
                return _identityPath;
            }
        }

        /// <summary>
        /// Same lazy caching as IdentityPath; the file holds the last asset identifiers that were
        /// sent or registered and serves as the baseline for change detection.
        /// </summary>
        [JsonIgnore]
        public string AssetDataPath {
            get
            {
                if( _assetDataPath != null )
                {
                    return _assetDataPath;
                }
                string configurationFolderPath = CommonResources.GetConfigurationLogsPath( SiEServiceType.BrideLin );
                _assetDataPath = Path.Combine( configurationFolderPath, "AssetData.json" );
                return _assetDataPath;
            }
        }

        [JsonIgnore]
        public string ShareURL { get; set; }

        /// <summary>
        /// Gate for UpdateGUI: true at start so the first refresh renders, set again whenever
        /// state, identity or the device name changes, and reset to false at the end of UpdateGUI.
        /// </summary>
        [JsonIgnore]
        public bool NeedGUIUpdate { get; set; } = true;

        /// <summary>
        /// Refers to whichever modal was opened last, login or rename; Login reads its Content as
        /// the login dialog, and SetDeviceName closes it after a rename.
        /// </summary>
        [JsonIgnore]
        public SiCModalWindow DialogWindow { get; private set; }

        /// <summary>
        /// Only sets how often SendNotification is tried; whether a toast actually appears is
        /// decided inside SendNotification.
        /// </summary>
        private static int _checkInterval = 15 * 60 * 1000; // default - 15 min

        /// <summary>
        /// Registry key under the local machine hive whose two consent values Initialize watches.
        /// </summary>
        private const string _commonSettingsFolder =
            @"Software\Evvovik Dental Systems\CADCAM\Common\Settings";

        /// <summary>
        /// Ticks every 10000 ms until configuration arrives or 60 tries pass; the poll handler
        /// disposes it when done, so it is started at most once per instance.
        /// </summary>
        private System.Timers.Timer ConfigurationPollTimer { get; } = new System.Timers.Timer( _configurationPollInterval );

        /// <summary>
        /// Every server call (account, login, logout, configuration, registration, rename, software
        /// list, asset data) goes through this client.
        /// </summary>
        private readonly IBrideLinClient _shareClient;

        private readonly IAssetIdentificationDataProvider _assetDataProvider;

        private string _logFolderPath;

        private string _statusFilePath;

        private string _configurationFilePath;

        /// <summary>
        /// Only EnableWindowsNotifications is read from this, in SendNotification.
        /// </summary>
        private ShareConfigFile _serviceConfig;

        /// <summary>
        /// Persisted status record: device name, last region, notification times, consent states
        /// and hardware identifiers. Login replaces it with a new record that keeps only the device
        /// name and region.
        /// </summary>
        private ShareStatusFile _serviceStatus;

        private System.Timers.Timer _checkTimer;

        /// <summary>
        /// Set by ReadConfigurations on the dispatcher; gates SendNotification and the account
        /// query, and stops further configuration polling.
        /// </summary>
        private bool ConfigurationReceived { get; set; }

        /// <summary>
        /// Incremented once per poll tick; at 60 ticks of 10 seconds polling stops after about ten
        /// minutes.
        /// </summary>
        private int ConfigurationPollTries { get; set; }

        private bool ConfigurationPollTimerStarted { get; set; }

        /// <summary>
        /// Ensures the software list and asset data are sent only once per instance, on the first
        /// logged-in account result whose asset state is acceptable.
        /// </summary>
        private bool FirstAccountRequestMade { get; set; }

        // tracks whether an asset registration attempt was made and when it was made
        private DateTime? TimeOfLastAssetRegistrationAttempt { get; set; }

        [JsonIgnore]
        public string _connectedRegion = string.Empty;

        /// <summary>
        /// Toast text key used by the periodic timer and by an ordinary Unauthorized account
        /// result.
        /// </summary>
        const string _loginNotificationTextKey = "String_IDS_BrideLinNotificationText";

        /// <summary>
        /// Toast text key used instead when UpdateAccountInfo is called with forciblyLoggedOut set.
        /// </summary>
        const string _logoutNotificationTextKey = "String_IDS_BrideLinLogoutNotificationText";

        private const int _configurationPollInterval = 10000;
        private const int _configurationPollMaxTries = 60;

        private string _accountId;

        private string _assetId;

        private string _identityPath = null;

        private string _assetDataPath;

        /// <summary>
        /// Order matters: the status and config files are read before the timer starts, so the
        /// first SendNotification sees loaded state. Initialize is called without being awaited, so
        /// its consent and account work continues after the constructor returns.
        /// </summary>
        public SiCBrideLinMonitoredService() : base( (int) SiEServiceType.BrideLin )
        {
            HyperlinkCommand = new SiCRelayCommand( ExecuteHyperlinkClickedCommand );
            Limit = VelbeTraWrapper.GetStringResource( "String_IDS_BrideLinLimit" );
            ServiceVersion = "";
            CommandName = VelbeTraWrapper.GetStringResource( "String_IDS_BrideLinLogIn" );
            ToastCommandName = VelbeTraWrapper.GetStringResource( "String_IDS_BrideLinLogIn" );
            HasCommand = true;
            Status = ServiceStatus.DATA_PENDING;
            Configurations = new List<Configuration>();
            _logFolderPath = CommonResources.GetConfigurationLogsPath( ServiceType );
            // The status file is named after the complete service name with a .json extension,
            // inside the logs folder.
            _statusFilePath = Path.Combine( _logFolderPath, CommonResources.GetCompleteServiceName( ServiceType ) +
                ".json" );
            _configurationFilePath = SharedBase.CommonResources.GetConfigurationFilePath( ServiceType );
            ReadStatusFile();
            ReadConfigFile();
            _shareClient = IBrideLinClientFactory.Create();
            _assetDataProvider = new AssetIdentificationDataProvider();
            // Registering for system events lets the provider raise
            // OnAssetIdentificationDataChanged; DeregisterFromEvents undoes both this and the
            // subscription below.
            _assetDataProvider.RegisterForSystemEvents();
            _assetDataProvider.OnAssetIdentificationDataChanged += OnAssetIdentificationDataChanged;
            _checkTimer = new System.Timers.Timer( _checkInterval );
            // System.Timers.Timer raises Elapsed on a thread-pool thread here, since no
            // synchronizing object is set.
            _checkTimer.Elapsed += OnCheckTimerElapsed;
            _checkTimer.Start();
            Initialize();
            // Subscribes to its own PropertyChanged so that AccountID and AssetId changes are
            // mirrored to the identity file.
            this.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Opens ShareURL with the shell's default handler; does nothing while ShareURL is empty,
        /// for example when no configuration matched the connected region.
        /// </summary>
        private void ExecuteHyperlinkClickedCommand( object parameter )
        {
            if( !string.IsNullOrWhiteSpace( ShareURL ) )
            {
                System.Diagnostics.Process.Start( ShareURL );
                Logging.LogInfo( $"Opening BrideLin for Region '{ConnectedRegion}' with URL '{ShareURL}'" );
            }
        }

        /// <summary>
        /// Tries the login reminder on every tick; SendNotification itself checks the logged-out
        /// state, the setting and the stored next-notification time.
        /// </summary>
        private void OnCheckTimerElapsed( object sender, EventArgs e )
        {
            SendNotification( _loginNotificationTextKey );
        }

        /// <summary>
        /// Each tick re-reads configuration, and only a successful read continues into
        /// UpdateAccountInfo. ConfigurationReceived is already up to date when checked, because
        /// ReadConfigurations awaits the dispatcher call that sets it.
        /// </summary>
        private async void OnConfigurationPollTimerElapsed( object sender, EventArgs e )
        {
            await ReadConfigurations();
            ConfigurationPollTries++;
            // Once configuration arrives or the limit is reached, the timer is stopped, unhooked
            // and disposed in that order, so no further tick can run this handler.
            if( ConfigurationReceived || ConfigurationPollTries >= _configurationPollMaxTries )
            {
                ConfigurationPollTimer.Stop();
                ConfigurationPollTimer.Elapsed -= OnConfigurationPollTimerElapsed;
                ConfigurationPollTimer.Dispose();
                Logging.LogInfo( $"ConfigurationPollTimer stopped. " +
                        $"Configuration received: {( ConfigurationReceived ? "true" : "false" ) }" );
            }
            if( ConfigurationReceived )
            {
                await UpdateAccountInfo();
            }
        }

        /// <summary>
        /// Writes AccountID and AssetId together as a two-key JSON object whenever either changes,
        /// so the file always holds the current pair; write errors are only logged.
        /// </summary>
        private void OnPropertyChanged( Object d, PropertyChangedEventArgs args )
        {
            if( args.PropertyName == nameof( AccountID ) ||
                    args.PropertyName == nameof( AssetId ) )
            {
                string path = IdentityPath;
                if( path == null )
                {
                    return;
                }
                var dataToWrite = new Dictionary<string, string>
                {
                    { nameof( AccountID ), AccountID },
                    { nameof( AssetId ), AssetId }
                };
                try
                {
                    string jsonString = JsonConvert.SerializeObject( dataToWrite );
                    File.WriteAllText( path, jsonString );
                }
                catch( Exception e )
                {
                    Logging.LogError( e.Message );
                }
            }
        }

        /// <summary>
        /// Changes reported while not logged in are dropped without touching the stored asset file.
        /// </summary>
        private async void OnAssetIdentificationDataChanged( Object d, AssetIdentificationDataChangedEventArgs e )
        {
            // only update device properties when logged in
            if( State != Connectivity.LoggedIn )
            {
                return;
            }
            await SendAndStoreAssetData( e.NewData );
        }

        /// <summary>
        /// Renders any pending GUI change first, then refreshes account info, which redraws again
        /// only if something changed.
        /// </summary>
        public override async Task ForceRefresh()
        {
            if( NeedGUIUpdate )
            {
                UpdateGUI();
            }
            await UpdateAccountInfo();
        }

        /// <summary>
        /// The null-conditional close means that with no dialog open this only clears the
        /// reference.
        /// </summary>
        public void CloseDialogWindow()
        {
            DialogWindow?.Close();
            DialogWindow = null;
        }

        public string GetDeviceName()
        {
            return _serviceStatus?.DeviceName;
        }

        /// <summary>
        /// Sends the rename to the server first and only stores the name and closes the dialog
        /// after success; a failure shows an error box and leaves the dialog open for another try.
        /// </summary>
        public async Task SetDeviceName( string newName )
        {
            if( _serviceStatus == null || string.IsNullOrEmpty( newName ) )
            {
                return;
            }
            bool deviceRenamedSuccessfully = await UpdateDeviceName( newName );
            if( !deviceRenamedSuccessfully )
            {
                DSMessageBoxManager.Instance.ShowError( null,
                    VelbeTraWrapper.GetStringResource( "String_IDS_BrideLinRenameWindowError" ) );
                return;
            }

            _serviceStatus.DeviceName = newName;
            WriteStatusFile( _serviceStatus );

            // GUI work is marshalled to the dispatcher; DialogWindow is the rename dialog at this
            // point, and the GUI is redrawn before it closes.
            await Application.Current.Dispatcher.BeginInvoke( new Action( () =>
            {
                NeedGUIUpdate = true;
                UpdateGUI();
                DialogWindow.Close();
            } ) );
        }

        /// <summary>
        /// Applies a name that came from the server, so unlike SetDeviceName it sends no rename
        /// request and leaves any dialog alone.
        /// </summary>
        public async Task SetUpdatedDeviceName( string newName )
        {
            if( string.IsNullOrEmpty( newName ) )
            {
                return;
            }

            _serviceStatus.DeviceName = newName;
            WriteStatusFile( _serviceStatus );
            Logging.LogInfo( "Device name set to " + newName + "." );

            await Application.Current.Dispatcher.BeginInvoke( new Action( () =>
            {
                NeedGUIUpdate = true;
                UpdateGUI();
            } ) );
        }

        /// <summary>
        /// Gathers the installed software, stores it locally before sending, and returns the
        /// server's status code so callers can retry while it is InternalServerError.
        /// </summary>
        public async Task<StatusCode> UpdateAndSendSoftwareListToDSCore()
        {
            var softwareList = SoftwareService.GetSoftwareList();
            SoftwareService.StoreSoftwareData( softwareList );
            Logging.LogInfo( "Attempting to send software list..." );
            ServerResponse<EmptyPayload> response = await _shareClient.SendSoftwareList( (IList<Software>) softwareList );

            if( response.StatusCode.IsSuccessful() )
            {
                Logging.LogInfo( $"Successfully sent software list." );
                return response.StatusCode;
            }
            Logging.LogInfo( $"Sending software list failed." );
            return response.StatusCode;
        }

        /// <summary>
        /// Reverses both provider steps taken in the constructor.
        /// </summary>
        public void DeregisterFromEvents()
        {
            _assetDataProvider.DeregisterFromSystemEvents();
            _assetDataProvider.OnAssetIdentificationDataChanged -= OnAssetIdentificationDataChanged;
        }

        /// <summary>
        /// Storing the current time makes the next timer tick eligible for a toast, because
        /// SendNotification only returns early while the stored time is not yet past.
        /// </summary>
        public void ResetNotificationTimer()
        {
            SetNextCheckTime( DateTime.UtcNow );
        }

        // async void here due to the registry observer being defined as an action that is async void;
        // hence this function also needs to be async void to be able to await calls
        private async void OnQualityImprovementStateChanged(
            object sender, System.Management.EventArrivedEventArgs e )
        {
            await UpdateCurrentQualityImprovementState();
        }

        /// <summary>
        /// Reads both consent registry values and sends a consent message only when either differs
        /// from the stored value or the last send failed. The stored values are updated before
        /// sending, so a failed send is retried on a later call through the up-to-date flag rather
        /// than through the comparison. The status file is written on every call.
        /// </summary>
        private async Task UpdateCurrentQualityImprovementState()
        {
            var currentQualityImprovementState = RegistryService.GetQualityImprovement2022Key()
                    .FromInt();
            var currentLegacyQualityImprovementState = RegistryService.GetQualityImprovementKey()
                    .FromInt();
            var hasConsentChanged = _serviceStatus.CurrentQualityImprovementState != currentQualityImprovementState
                    || _serviceStatus.CurrentLegacyQualityImprovementState != currentLegacyQualityImprovementState;
            _serviceStatus.CurrentQualityImprovementState = currentQualityImprovementState;
            _serviceStatus.CurrentLegacyQualityImprovementState = currentLegacyQualityImprovementState;
            var consentNeedsUpdate = !_serviceStatus.QualityImprovementStateUpToDate;
            if( !consentNeedsUpdate && !hasConsentChanged )
            {
                Logging.LogInfo( "Consent status is up-to-date. Not sending message." );
            }
            else
            {
                // Software consent is reported as given in every call; only the two registry
                // values vary.
                var softwareConsentOk = true;
                if( await DataStreamingWrapper.SendConsent(
                        softwareConsentOk,
                        currentLegacyQualityImprovementState == QualityImprovementState.Agreed,
                        currentQualityImprovementState == QualityImprovementState.Agreed ) )
                {
                    Logging.LogInfo( "Consent message sent." );
                    _serviceStatus.QualityImprovementStateUpToDate = true;
                }
                else
                {
                    Logging.LogError( "Sending consent message failed." );
                    _serviceStatus.QualityImprovementStateUpToDate = false;
                }
            }

            WriteStatusFile( _serviceStatus );
        }

        /// <summary>
        /// Compares RefNr and Sn from ACSysInfo with the stored values and writes the status file
        /// only when either differs.
        /// </summary>
        private void CheckForHardwareChange()
        {
            var sysInfo = ACSysInfo.Get();
            if( _serviceStatus.RefNr != sysInfo.RefNr || _serviceStatus.Sn != sysInfo.Sn )
            {
                _serviceStatus.RefNr = sysInfo.RefNr;
                _serviceStatus.Sn = sysInfo.Sn;
                WriteStatusFile( _serviceStatus );
            }
        }

        /// <summary>
        /// A missing path, missing file or read or parse error each yield an empty dictionary
        /// instead of an exception.
        /// </summary>
        private IDictionary<string, string> ReadAssetDataFile()
        {
            var emptyDictionary = new Dictionary<string, string>();
            string path = AssetDataPath;
            if( path == null )
            {
                return emptyDictionary;
            }
            if( !File.Exists( AssetDataPath ) )
            {
                Logging.LogInfo( "File " + AssetDataPath + " does not exist." );
                return emptyDictionary;
            }
            try
            {
                string jsonString = File.ReadAllText( path );
                return JsonConvert.DeserializeObject<IDictionary<string, string>>( jsonString );
            }
            catch( Exception e )
            {
                Logging.LogError( "Failed to read file: " + e.Message );
                return emptyDictionary;
            }
        }

        /// <summary>
        /// Overwrites the file with the given identifiers; errors are logged and not rethrown.
        /// </summary>
        private void WriteAssetDataFile( IDictionary<string, string> assetData )
        {
            string path = AssetDataPath;
            if( path == null )
            {
                return;
            }
            try
            {
                string jsonString = JsonConvert.SerializeObject( assetData );
                File.WriteAllText( path, jsonString );
            }
            catch( Exception e )
            {
                Logging.LogError( "Failed to write file: " + e.Message );
            }
        }

        /// <summary>
        /// Called after a successful logout and on an Unauthorized account result, so the next
        /// session starts without a stored asset baseline.
        /// </summary>
        private void DeleteAssetDataFile()
        {
            string path = AssetDataPath;
            if( path == null )
            {
                return;
            }
            if( !File.Exists( path ) )
            {
                Logging.LogInfo( "File " + path + " does not seem to exist." );
                return;
            }
            try
            {
                File.Delete( path );
            }
            catch( Exception e )
            {
                Logging.LogError( "Failed to delete file: " + e.Message );
            }
        }

        /// <summary>
        /// Compares the stored identifiers with freshly gathered ones and sends only when the
        /// provider reports a change.
        /// </summary>
        private async Task UpdateAndSendAssetDataToDSCore()
        {
            var previousAssetData = ReadAssetDataFile();
            var assetData = _assetDataProvider.GetAssetIdentificationData();
            var hasChanged = _assetDataProvider.HasDataChanged( previousAssetData, assetData );
            if( hasChanged )
            {
                await SendAndStoreAssetData( assetData );
            }
        }

        /// <summary>
        /// The local file is updated after the send whatever the outcome; the status code only
        /// decides which log line is written.
        /// </summary>
        private async Task SendAndStoreAssetData( IDictionary<string, string> assetData )
        {
            var response = await _shareClient.UpdateAssetData( assetData );
            if( response.StatusCode.IsSuccessful() )
            {
                Logging.LogInfo( "Successfully sent updated asset data." );
            }
            else
            {
                Logging.LogError( "Sending the asset data failed." );
            }
            WriteAssetDataFile( assetData );
        }

        // Should be called after the GUI is initialized
        private async Task Initialize()
        {
            // Reports consent and refreshes account info, then watches both consent values so
            // later registry edits re-run the consent update, and finally records any hardware
            // identifier change.
            await UpdateCurrentQualityImprovementState();
            await UpdateAccountInfo();
            RegistryWrapper.MonitorChanges(
                OnQualityImprovementStateChanged,
                RegistrySections.LocalMachine,
                _commonSettingsFolder,
                "ParticipateSoftwareImprovement" );
            RegistryWrapper.MonitorChanges(
                OnQualityImprovementStateChanged,
                RegistrySections.LocalMachine,
                _commonSettingsFolder,
                "ParticipateSoftwareImprovement2022" );
            CheckForHardwareChange();
        }

        /// <summary>
        /// Replaces DialogWindow with a new login dialog; Login later finds this dialog through
        /// DialogWindow.Content.
        /// </summary>
        private void OpenLoginDialog()
        {
            DialogWindow = CreateModalWindow( "String_IDS_BrideLinLoginWindowTitle", new BrideLinLoginDialog() );
            DialogWindow.Show();
            Logging.LogInfo( "Login Window Opened" );
        }

        /// <summary>
        /// Passes the stored device name to the dialog, or null if no status record was loaded.
        /// </summary>
        private void OpenRenameDialog()
        {
            DialogWindow = CreateModalWindow( "String_IDS_BrideLinRenameWindowTitle",
                new BrideLinRenameDialog( _serviceStatus?.DeviceName ) );
            DialogWindow.Show();
            Logging.LogInfo( "Device Renaming Window Opened" );
        }

        /// <summary>
        /// Sizes the modal to the main window's actual size, clamped to 0..15360 wide and 0..8640
        /// high; a 1920x1080 owner gives a 1920x1080 modal, while an owner 20000 pixels wide gives
        /// a width of 15360.
        /// </summary>
        private static SiCModalWindow CreateModalWindow( string titleKey, DependencyObject content )
        {
            Window owner = Application.Current.MainWindow;
            double width = Math.Max( 0, Math.Min( 15360, owner.ActualWidth ) );
            double height = Math.Max( 0, Math.Min( 8640, owner.ActualHeight ) );
            return new SiCModalWindow()
            {
                Content = content,
                Title = VelbeTraWrapper.GetStringResource( titleKey ).ToUpper(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Width = width,
                Height = height,
            };
        }

        /// <summary>
        /// A missing config file is created from a default ShareConfigFile, then read back; any
        /// error leaves _serviceConfig null, which SendNotification catches as
        /// an exception.
        /// </summary>
        private void ReadConfigFile()
        {
            try
            {
                // Create the file in case it's missing
                if( !File.Exists( _configurationFilePath ) )
                {
                    Directory.CreateDirectory(
                            CommonResources.GetConfigurationFolderPath(
                            ServiceType ) );
                    File.WriteAllText( _configurationFilePath,
                            JsonConvert.SerializeObject( new ShareConfigFile() ) );
                }

                _serviceConfig = JsonConvert.DeserializeObject<ShareConfigFile>( File.ReadAllText(
                            _configurationFilePath ) );
            }
            catch( Exception ex )
            {
                Logging.LogError( ex.Message );
            }
        }

        /// <summary>
        /// Shows the login reminder only when every check passes: logged out, notifications
        /// enabled, configuration received, and a stored next-notification time that parses and is
        /// already past. An open toast for this service is not duplicated, yet LastNotificationSent
        /// is still updated.
        /// </summary>
        private void SendNotification( string notificationTextKey )
        {
            try
            {
                if( State != Connectivity.LoggedOut
                    || !_serviceConfig.EnableWindowsNotifications )
                {
                    return;
                }
                if( !ConfigurationReceived )
                {
                    return;
                }
                // Example: HandleAskLater(1) at 10:00 UTC stores 10:00 the next day, so ticks
                // before then return here; a stored DateTime.MaxValue keeps returning here until
                // ResetNotificationTimer or HandleAskLater stores an earlier time.
                if( !DateTime.TryParse( _serviceStatus.NextNotificationTime, out DateTime nextNotificationTime )
                        || nextNotificationTime >= DateTime.UtcNow )
                {
                    return;
                }

                SiCServiceNotification coreNotify = new SiCServiceNotification()
                
                {
                    HasIgnoreComboBox = true,
                    MessageID = CommonResources.GetCompleteServiceName( ServiceType ),
                    NotificationHeader = VelbeTraWrapper.GetStringResource(
                            "String_IDS_BrideLinNotificationHeader" ),
                    NotificationText = VelbeTraWrapper.GetStringResource(
                            notificationTextKey ),
                    SendingService = ServiceType
                };

                if( !SiCToastManager.Instance.IsToastOpen(
                            coreNotify.MessageID ) )
                {
                    SiCToastManager.Instance.Show( coreNotify );
                }
                _serviceStatus.LastNotificationSent = DateTime.UtcNow.ToString();
                WriteStatusFile( _serviceStatus );
            }
            catch( Exception e1 )
            {
                Logging.LogError( e1.ToString() );
            }
        }

        /// <summary>
        /// The time is stored as text through ToString and parsed back in SendNotification;
        /// DateTime.MaxValue is the value used to stop reminders.
        /// </summary>
        private void SetNextCheckTime( DateTime nextTime )
        {
            try
            {
                _serviceStatus.NextNotificationTime = nextTime.ToString();
                WriteStatusFile( _serviceStatus );
            }
            catch( Exception e )
            {
                Logging.LogError( e.Message );
            }
        }

        /// <summary>
        /// Rebuilds the commands and MonitoredElements from State. Logged in shows the user, the
        /// device or a registration failure, and a hyperlink; logged out offers the login command;
        /// Unknown offers no command and a timed-out status. It runs only while NeedGUIUpdate is
        /// set and clears it at the end.
        /// </summary>
        private void UpdateGUI()
        {
            if( !NeedGUIUpdate )
            {
                return;
            }
            if( State == Connectivity.LoggedIn )
            {
                Status = ServiceStatus.DATA_PENDING;

                LastUpdateText = string.Format(
                        VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinStatusFlyout" ),
                        ConnectedRegion );
                CommandName = VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinLogOut" );
                AdditionalCommandName = VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinRenameWindowTitle" );
                HasAdditionalCommand = true;
                MonitoredElements.Clear();
                MonitoredElements.Add( new MonitoredElement()
                {
                    Description = VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinStatusLoggedIn" ),
                    BoldAddendum = UserName
                } );
                // A missing asset ID takes precedence over the device name: a failure element
                // replaces the registered-as line, the status becomes timed out and the rename
                // command is removed.
                if( string.IsNullOrEmpty( AssetId ) )
                {
                    MonitoredElements.Add( new MonitoredElement()
                    {
                        Description = VelbeTraWrapper.GetStringResource(
                            "String_IDS_BrideLinRegistrationFailedDisclaimer" ),
                        ElementFailed = true
                    } );
                    Status = ServiceStatus.DATA_TIMEDOUT;
                    AdditionalCommandName = string.Empty;
                    HasAdditionalCommand = false;
                }
                else if( !string.IsNullOrWhiteSpace( _serviceStatus.DeviceName ) )
                {
                    MonitoredElements.Add( new MonitoredElement()
                    {
                        Description = VelbeTraWrapper.GetStringResource(
                            "String_IDS_BrideLinRegisteredAs" ),
                        BoldAddendum = _serviceStatus.DeviceName
                    } );
                }
                // The hyperlink element is added even when ShareURL is empty; the click handler
                // then does nothing.
                MonitoredElements.Add( new MonitoredElement()
                {
                    Description = VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinStatusHyperlinkText" ),
                    HyperlinkCommand = HyperlinkCommand
                } );
            }
            else if( State == Connectivity.LoggedOut )
            {
                Status = ServiceStatus.DATA_PENDING;
                LastUpdateText = string.Empty;
                CommandName = VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinLogIn" );
                AdditionalCommandName = string.Empty;
                HasAdditionalCommand = false;
                MonitoredElements.Clear();
                MonitoredElements.Add( new MonitoredElement(
                            VelbeTraWrapper.GetStringResource(
                                    "String_IDS_BrideLinStatusLoggedOut" ),
                            false ) );
            }
            else
            {
                Status = ServiceStatus.DATA_TIMEDOUT;
                LastUpdateText = string.Empty;
                CommandName = string.Empty;
                AdditionalCommandName = string.Empty;
                HasAdditionalCommand = false;
                MonitoredElements.Clear();
                MonitoredElements.Add( new MonitoredElement(
                            VelbeTraWrapper.GetStringResource(
                                    "String_IDS_BrideLinStatusUnknown" ),
                            false ) );
            }
            NeedGUIUpdate = false;
        }

        /// <summary>
        /// Creates a default status file if absent, then loads it; if parsing fails or yields null,
        /// _serviceStatus keeps its previous value.
        /// </summary>
        private void ReadStatusFile()
        {
            // Create the status file if it doesn't exist
            if( !File.Exists( _statusFilePath ) )
            {
                WriteStatusFile( new ShareStatusFile() );
            }
            try
            {
                ShareStatusFile statusFile = JsonConvert.DeserializeObject<ShareStatusFile>( File.ReadAllText(
                            _statusFilePath ) );
                if( statusFile != null )
                {
                    _serviceStatus = statusFile;
                    LastRegion = statusFile.LastRegion;
                    Logging.LogInfo( "Reading status for BrideLin was successfull" );
                }
                else
                {
                    Logging.LogError(
                            "Failure to read service status." );
                }
            }
            catch( Exception ex )
            {
                Logging.LogError( ex.Message );
            }
        }

        /// <summary>
        /// Writes indented JSON with null properties left out, creating the logs folder first;
        /// errors are only logged, so callers carry on with the in-memory state.
        /// </summary>
        private void WriteStatusFile( ShareStatusFile status )
        {
            try
            {
                if( !Directory.Exists( _logFolderPath ) )
                {
                    Directory.CreateDirectory( _logFolderPath );
                }
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                };
                string text = JsonConvert.SerializeObject( status, jsonSettings );
                File.WriteAllText( _statusFilePath, text );
            }
            catch( Exception ex )
            {
                Logging.LogError( ex.Message );
            }
        }

        /// <summary>
        /// Returns at once if polling already started or configuration already arrived; an
        /// ObjectDisposedException from the timer is logged instead of being thrown.
        /// </summary>
        private void StartPollingForConfiguration()
        {
            if( ConfigurationPollTimerStarted || ConfigurationReceived )
            {
                return;
            }
            try
            {
                ConfigurationPollTimer.Elapsed += OnConfigurationPollTimerElapsed;
                ConfigurationPollTimer.Start();
                ConfigurationPollTimerStarted = true;
                Logging.LogDebug( "ConfigurationPollTimer started." );
            }
            catch( ObjectDisposedException e )
            {
                Logging.LogError( e.Message );
            }
        }

        /// <summary>
        /// Copies display fields from another service snapshot, taking over its MonitoredElements
        /// collection reference rather than copying its contents.
        /// </summary>
        public override void UpdateStatus( SiCMonitoredService newServiceStatus )
        {
            UpdateTimestamp = newServiceStatus.UpdateTimestamp;
            Sequence = newServiceStatus.Sequence;
            Status = newServiceStatus.Status;
            ServiceVersion = newServiceStatus.ServiceVersion;
            StatusString = newServiceStatus.StatusString;
            CommandName = newServiceStatus.CommandName;
            MonitoredElements = newServiceStatus.MonitoredElements;
        }

        /// <summary>
        /// Shows the main window if hidden, then toggles: logged in starts a logout; logged out
        /// stops reminders, closes the service's toast and opens the login dialog. In the Unknown
        /// state nothing else happens.
        /// </summary>
        protected override void ExecuteCommandAction( object parameter )
        {
            Logging.LogInfo(
                    "Executing Command for " + ServiceName + " (Login/Logout)" );
            if( !Application.Current.MainWindow.IsVisible )
            {
                Application.Current.MainWindow.Show();
            }
            if( State == Connectivity.LoggedIn )
            {
                Logout();
                return;
            }
            else if( State == Connectivity.LoggedOut )
            {
                // do not pop up a toast notification while the login window is open
                SetNextCheckTime( DateTime.MaxValue );
                SiCToastManager.Instance.CloseToast( CommonResources.GetCompleteServiceName( ServiceType ) );

                OpenLoginDialog();
            }
        }

        protected override void ExecuteAdditionalCommandAction( object parameter )
        {
            Logging.LogInfo(
                    "Executing Additional Command for " + ServiceName + " (Rename Device)" );
            OpenRenameDialog();
        }

        /// <summary>
        /// Maps the toast's postpone choice to the next reminder time: 0 is one hour, 1 is 24
        /// hours, 2 is 168 hours, 3 is never (DateTime.MaxValue), and any other index falls back to
        /// one hour. Index 2 chosen at 08:00 UTC on a Monday stores 08:00 UTC on the following
        /// Monday.
        /// </summary>
        public override void HandleAskLater( int selectedIndex )
        {
            DateTime nextTime;
            string text = string.Empty;
            switch( selectedIndex )
            {
                case 0:
                    nextTime = DateTime.UtcNow + new TimeSpan( 1, 0, 0 );
                    text = "One Hour";
                    break;
                case 1:
                    nextTime = DateTime.UtcNow + new TimeSpan( 24, 0, 0 );
                    text = "One Day";
                    break;
                case 2:
                    nextTime = DateTime.UtcNow + new TimeSpan( 24 * 7, 0, 0 );
                    text = "One Week";
                    break;
                case 3:
                    nextTime = DateTime.MaxValue;
                    text = "Never";
                    break;
                default:
                    nextTime = DateTime.UtcNow + new TimeSpan( 1, 0, 0 );
                    text = "Error, Assume one Hour";
                    break;
            }
            Logging.LogInfo( "BrideLin login postponed, will ask again: " + text );
            SetNextCheckTime( nextTime );
        }

        /// <summary>
        /// Builds LaTeX markup for the PDF report; the values are escaped and placed inside \textbf.
        /// </summary>
        public override string CreateReasonStringForPdfReport()
        {
            // Only the logged-in state gets the three-line text with user, device and region;
            // every other state uses the base report text.
            if( State == Connectivity.LoggedIn )
            {
                var builder = new StringBuilder();
                builder.Append(
                        VelbeTraWrapper.GetStringResource(
                            "String_IDS_BrideLinStatusLoggedIn" ) );
                builder.Append( " \\textbf{" + LatexDocument.Escape( UserName ?? String.Empty ) + "} " );
                builder.Append( "\\linebreak " );
                builder.Append( VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinRegisteredAs" ) );
                builder.Append( " \\textbf{" + LatexDocument.Escape( _serviceStatus?.DeviceName ?? String.Empty ) + "} " );
                builder.Append( "\\linebreak " );
                // The flyout resource is a format string whose placeholder receives the escaped
                // region in bold.
                builder.Append(
                        string.Format(
                            VelbeTraWrapper.GetStringResource(
                                    "String_IDS_BrideLinStatusFlyout" ),
                            "\\textbf{" + LatexDocument.Escape( ConnectedRegion ?? String.Empty ) + "}" ) );
                return builder.ToString();
            }
            return base.CreateReasonStringForPdfReport();
        }

        /// <summary>
        /// Snapshots identity and state, queries the account, then applies the result in a
        /// dispatcher action so property and GUI changes happen on the UI thread. Because that
        /// action is an async lambda, awaiting BeginInvoke waits only until the lambda reaches its
        /// first await, not until registration or software-list sends finish.
        /// </summary>
        public async Task UpdateAccountInfo( bool forciblyLoggedOut = false )
        {
            // Without configuration the account is not queried at all: ReadConfigurations starts
            // polling on failure, and this call ends in the Unknown state.
            if( !ConfigurationReceived )
            {
                await ReadConfigurations();
                // still no configurations --> error state, set previous state
                if( !ConfigurationReceived )
                {
                    SetInErrorState( Connectivity.Unknown );
                    return;
                }
            }

            var oldState = State;
            var oldAccountID = AccountID;
            var oldAssetId  = AssetId;
            var oldUserName = UserName;
            var oldConnectedRegion = ConnectedRegion;

            Logging.LogInfo( "Fetching Account Info" );

            ServerResponse<AccountPayload> response = await _shareClient.GetAccount();

            Action onComplete = async () =>
            {
                if( response.StatusCode.IsSuccessful() )
                {
                    Logging.LogInfo(
                            "We are Logged in" );
                    var accInfo = response.Payload;
                    if( accInfo != null )
                    {
                        AccountID = accInfo.AccountId;
                        AssetId = accInfo.AssetId;
                        UserName = accInfo.DisplayName;
                        ConnectedRegion = accInfo.Region;
                        State = Connectivity.LoggedIn;

                        // Find the share URL with the matching region
                        ShareURL = string.Empty;
                        // Takes the first configuration whose Region equals the account region
                        // exactly; with no match ShareURL stays empty.
                        foreach( var config in Configurations )
                        {
                            if( config.Region == ConnectedRegion )
                            {
                                ShareURL = config.Browser;
                                break;
                            }
                        }

                        string newDeviceName = accInfo.DeviceName;
                        // The server's name wins: a different name is stored locally through
                        // SetUpdatedDeviceName without sending a rename back.
                        if( newDeviceName != _serviceStatus.DeviceName )
                        {
                            // update CadLink with new device name
                            await SetUpdatedDeviceName( newDeviceName );
                        }
                    }
                    // Being logged in stops reminders and closes any open login toast.
                    SetNextCheckTime( DateTime.MaxValue );
                    SiCToastManager.Instance.CloseToast( CommonResources.GetCompleteServiceName( ServiceType ) );

                    // registers asset first or inform UI about its state
                    bool assetOrTimeoutOk = true;
                    bool assetRegistered = false;
                    // Registration retries are throttled: after a failure at 09:00, calls at 09:30
                    // skip the attempt and a call at 10:01 retries. assetOrTimeoutOk stays false
                    // when the attempt is skipped or fails, which keeps FirstAccountRequestMade
                    // false so the first-request sends wait for a later pass.
                    if( string.IsNullOrEmpty( AssetId ) )
                    {
                        // ensure a next asset registration attempt, too
                        assetOrTimeoutOk = false;
                        // retry registration at most once every hour
                        if( TimeOfLastAssetRegistrationAttempt == null
                                || ( DateTime.UtcNow - TimeOfLastAssetRegistrationAttempt ) > new TimeSpan( 1, 0, 0 ) )
                        {
                            var deviceIdentifiers = _assetDataProvider.GetAssetIdentificationData();

                            var registerResponse = await _shareClient.RegisterDevice( _serviceStatus.DeviceName, deviceIdentifiers );
                            if( registerResponse.StatusCode.IsSuccessful() )
                            {
                                WriteAssetDataFile( deviceIdentifiers );
                                assetOrTimeoutOk = true;
                                assetRegistered = true;
                                TimeOfLastAssetRegistrationAttempt = null;
                            }
                            else
                            {
                                TimeOfLastAssetRegistrationAttempt = DateTime.UtcNow;
                            }
                        }
                    }

                    // On the first qualifying pass, a fresh registration leads to software-list
                    // sends retried for up to 30 seconds; an asset that already existed gets one
                    // software-list send plus a comparison and send of asset data.
                    if( !FirstAccountRequestMade && assetOrTimeoutOk )
                    {
                        if( assetRegistered )
                        {
                            // Ensure the asset registration has successfully completed before sending software list.
                            // Otherwise, DSCore might reject the call.
                            await TimeoutHelper.AttemptCallWithTimeoutAsync( new TimeSpan( 0, 0, 30 ), async cancellationToken => {
                                // Retries once a second while the result is InternalServerError,
                                // stopping at any other code or when the 30-second token is
                                // cancelled.
                                while( !cancellationToken.IsCancellationRequested )
                                {
                                    var statusCode = await UpdateAndSendSoftwareListToDSCore();
                                    if( statusCode != StatusCode.InternalServerError )
                                    {
                                        break;
                                    }
                                    // NOTE: We have to retry due to lack of better alternatives.
                                    // The pipe call can fail because DSCore might be busy starting up, which "just" takes a while.
                                    // Since there's no listener available at this time, this will result in the call failing.
                                    // It will become internal server error later on, so keep retrying until we have a final response.
                                    await Task.Delay( 1000 );
                                }
                            } );
                        }
                        else
                        {
                            await UpdateAndSendSoftwareListToDSCore();
                            await UpdateAndSendAssetDataToDSCore();
                        }

                        FirstAccountRequestMade = true;
                    }
                }
                else if( response?.StatusCode == StatusCode.Unauthorized )
                {
                    // Unauthorized means logged out: identity is cleared, the stored asset
                    // baseline is deleted, and a toast may be shown, subject to SendNotification's
                    // own checks.
                    Logging.LogInfo(
                    "Not Logged in" );
                    SetInErrorState( Connectivity.LoggedOut );
                    DeleteAssetDataFile();
                    if( forciblyLoggedOut )
                    {
                        SendNotification( _logoutNotificationTextKey );
                    }
                    else
                    {
                        SendNotification( _loginNotificationTextKey );
                    }
                }
                else
                {
                    // Any other failure, including server errors and a missing response status,
                    // leaves the state Unknown with identity cleared.
                    Logging.LogInfo(
                    "Error retrieving account status" );
                    SetInErrorState( Connectivity.Unknown );
                }

                // Compares with the snapshot taken before the request, so an unchanged account
                // skips the redraw.
                if( oldState != State ||
                        oldAccountID != AccountID ||
                        oldAssetId != AssetId ||
                        oldUserName != UserName ||
                        oldConnectedRegion != ConnectedRegion )
                {
                    NeedGUIUpdate = true;

                    Logging.LogInfo( "Status Changed" );
                    UpdateGUI();
                }
            };
            await Application.Current.Dispatcher.BeginInvoke( onComplete );

            // Clears the identity fields and sets the given state, ignoring a LoggedIn argument;
            // clearing AccountID and AssetId also rewrites the identity file through the change
            // handler.
            void SetInErrorState( Connectivity state )
            {
                if( state == Connectivity.LoggedIn )
                {
                    return;
                }

                AccountID = string.Empty;
                AssetId = string.Empty;
                UserName = string.Empty;
                ConnectedRegion = string.Empty;
                State = state;
            }
        }

        // Enqueues a login request to the DS-Share server

        async public void Login( string username, string password, string region )
        {
            // The open DialogWindow must hold the login dialog, because its input state and close
            // button are toggled during the request.
            var dialog = ( ( this.DialogWindow?.Content ) as BrideLinLoginDialog );
            if( dialog == null )
            {
                Logging.LogError( "Cannot access login dialog." );
                return;
            }

            // Restores the cursor, input and close button; used only on the failure path, since
            // the success path closes the dialog.
            void resetCursor()
            {
                this.DialogWindow.Cursor = null;
                dialog.AcceptsInput = true;
                this.DialogWindow.HasCloseButton = true;
            }

            // Indicate loading
            this.DialogWindow.Cursor = Cursors.Wait;
            dialog.AcceptsInput = false;
            this.DialogWindow.HasCloseButton = false;

            // Unauthorized shows the wrong-password message and every other failure shows the
            // generic error; in each failure case the dialog stays open and accepts input again.
            var response = await _shareClient.Login( username, password, region );
            if( !response.StatusCode.IsSuccessful() )
            {
                if( response.StatusCode.IsServerError() )
                {
                    Logging.LogDebug( "Login failed}" );
                    ShowLoginMessageBox();
                }
                else if( response.StatusCode == StatusCode.Unauthorized )
                {
                    Logging.LogDebug( $"Wrong Password" );
                    DSMessageBoxManager.Instance.ShowError( null,
                        VelbeTraWrapper.GetStringResource( "String_IDS_BrideLinLoginWindowPassError" ) );
                }
                else
                {
                    Logging.LogDebug( $"Bad Request Header" );
                    ShowLoginMessageBox();
                }
                resetCursor();
                return;
            }

            Logging.LogInfo( "Login was successful." );
            LastRegion = region;

            // Starts a new status record that keeps only the device name and the new region, so
            // notification times, consent flags and hardware identifiers return to the defaults of
            // ShareStatusFile.
            _serviceStatus = new ShareStatusFile
            {
                DeviceName = _serviceStatus.DeviceName,
                LastRegion = region
            };
            // A blank device name falls back to the computer name before the record is saved.
            if( string.IsNullOrWhiteSpace( _serviceStatus.DeviceName ) )
            {
                string defaultDeviceName = WMICInfoProvider.GetComputerName();
                _serviceStatus.DeviceName = defaultDeviceName;
                Logging.LogInfo( $"DeviceName was not set, setting to default: '{defaultDeviceName}'" );
            }

            WriteStatusFile( _serviceStatus );

            string deviceName = _serviceStatus.DeviceName;
            IDictionary<string, string> deviceIdentifiers = _assetDataProvider.GetAssetIdentificationData();
            // Without identifiers the dialog closes and registration is skipped, although the
            // login itself succeeded.
            if( deviceIdentifiers == null )
            {
                Logging.LogError( "Cannot register device without providing the asset identifiers." );
                CloseDialogWindow();
                return;
            }

            // NOTE: Registering the device might fail. If it fails, we should do a retry at a longer interval than every check round.
            // Otherwise, we would always end up with a state which looks like it's logged in, even when there's not even an asset ID.
            var registrationResponse = await TimeoutHelper.AttemptCallWithTimeoutAsync<ServerResponse<EmptyPayload>>(
                    new TimeSpan( 0, 0, 30 ),
                    async cancellationToken =>
                    {
                        while( !cancellationToken.IsCancellationRequested )
                        {
                            ServerResponse<EmptyPayload> registerResponse = await _shareClient.RegisterDevice( deviceName, deviceIdentifiers );
                            if( registerResponse.StatusCode != StatusCode.InternalServerError )
                            {
                                return registerResponse;
                            }
                            // NOTE: We have to retry due to lack of better alternatives.
                            // The pipe call can fail because DSCore might be busy starting up, which "just" takes a while.
                            // Since there's no listener available at this time, this will result in the call failing.
                            // It will become internal server error later, so keep retrying until we have a final response, that is
                            // either success or failed call.
                            await Task.Delay( 1000 );
                        }
                        // cancelled, so return no response
                        return null;
                    } );
            // A null result means the 30-second token was cancelled before any response other than
            // InternalServerError; both that and an error response record the attempt time, so
            // UpdateAccountInfo waits an hour before trying again.
            if( registrationResponse == null || !registrationResponse.StatusCode.IsSuccessful() )
            {
                Logging.LogError( "Registering device failed." );
                TimeOfLastAssetRegistrationAttempt = DateTime.UtcNow;
                CloseDialogWindow();
                return;
            }

            TimeOfLastAssetRegistrationAttempt = null;
            Logging.LogInfo( "Asset registration was successful." );
            // The returned flag only decides whether the give-up line is logged; the identifiers
            // are stored and the dialog closed either way.
            bool shouldSendSoftwareList = await TimeoutHelper.AttemptCallWithTimeoutAsync( new TimeSpan( 0, 0, 30 ),
                    async cancellationToken =>
                    {
                        while( !cancellationToken.IsCancellationRequested )
                        {
                            var statusCode = await UpdateAndSendSoftwareListToDSCore();
                            if( statusCode != StatusCode.InternalServerError )
                            {
                                break;
                            }
                            await Task.Delay( 1000 );
                        }
                    } );
            if( !shouldSendSoftwareList )
            {
                Logging.LogError( "Will not attempt to send software list any longer." );
            }
            // Stores the registered identifiers as the baseline for later change detection.
            WriteAssetDataFile( deviceIdentifiers );
            CloseDialogWindow();
        }

        // Enqueues a logout request to the DS-Share server

        async public void Logout()
        {
            Logging.LogInfo( "Logging out" );

            // The asset file is deleted only when logout succeeds, but account info is re-queried
            // either way, so the display shows what the server now reports.
            var response = await _shareClient.Logout();
            if( response.StatusCode.IsSuccessful() )
            {
                Logging.LogInfo( "Logout Successful" );
                DeleteAssetDataFile();
            }
            else
            {
                Logging.LogInfo( "Error Logging Out" );
                DSMessageBoxManager.Instance.ShowError( Application.Current.MainWindow,
                    VelbeTraWrapper.GetStringResource(
                        "String_IDS_BrideLinLogoutErrorText" ) );
            }
            await UpdateAccountInfo();
        }

        // Reads the configurations from DS-Share servers to determine what servers are available
        private async Task ReadConfigurations()
        {
            Logging.LogInfo( "Fetching Configurations" );

            var response = await _shareClient.GetConfiguration();
            ConfigurationPayload config = response.Payload;
            // A failed status or a missing payload marks the service as errored on the dispatcher
            // and starts polling, which returns at once if polling already started.
            if( !response.StatusCode.IsSuccessful() || config == null )
            {
                Logging.LogDebug( $"Received an Error Code of {response.StatusCode}" );
                Logging.LogDebug( $"Configuration received: {( config != null ? "true" : "false" ) }" );
                await Application.Current.Dispatcher.BeginInvoke( new Action( () =>
                {
                    ServiceVersion = string.Empty;
                    Status = ServiceStatus.DATA_ERROR;
                    ConfigurationReceived = false;
                } ) );
                StartPollingForConfiguration();
                return;
            }
            // The configuration fields are replaced on the dispatcher; awaiting this plain Action
            // makes sure the update has run before the log line below and before callers check
            // ConfigurationReceived.
            await Application.Current.Dispatcher.BeginInvoke( new Action( () =>
            {
                ConfigurationReceived = true;
                ServiceVersion = config.Version;
                DefaultRegion = config.DefaultRegion;
                Configurations.Clear();
                Configurations.AddRange( config.Configurations );
            } ) );
            Logging.LogInfo( $"Received a config for Version {ServiceVersion}, containing {Configurations.Count} Regions (default '{DefaultRegion}')" );
        }

        // Requests the device to be registered on DS-Share with an updated name
        private async Task<bool> UpdateDeviceName( string newDeviceName )
        {
            // Returns true only for a successful status; SetDeviceName shows the error message
            // when this returns false.
            var response = await _shareClient.UpdateDeviceName( newDeviceName );
            if( !response.StatusCode.IsSuccessful() )
            {
                Logging.LogError( "Could sent new device name to DS Core." );
                return false;
            }
            Logging.LogDebug( "Successfully sent new device name to DS Core." );
            return true;
        }

        /// <summary>
        /// Generic login error shown for server errors and for status codes other than
        /// Unauthorized.
        /// </summary>
        private static void ShowLoginMessageBox()
        {
            DSMessageBoxManager.Instance.ShowError( null,
                VelbeTraWrapper.GetStringResource( "String_IDS_BrideLinLoginWindowUnknownError" ) );
        }

    }
}
