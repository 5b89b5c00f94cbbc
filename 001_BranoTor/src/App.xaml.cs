/*
 * Runs the tray-style WPF monitoring application. Startup handles command-line and single-instance
 * checks, then resolves the executable, LaTeX and configuration paths and prepares the hidden
 * configuration folder and its files. It then reads or migrates the JSON configuration, decides
 * whether an update check is due, starts service monitoring and external processes, and prunes old
 * syslog archives. The PDF region snapshots the monitored services into a LatexDocument that
 * lualatex turns into a report saved through a file dialog. Shutdown deregisters the BrideLin
 * service, stops messaging and stops external processes.
 */
using VelbeTra;
using BranoTor.Exceptions;
using BranoTor.Extensions;
using BranoTor.LatexFactory;
using BranoTor.Managers;
using BranoTor.MonitoredServices;
using BranoTor.Toast;
using SharedBase;
using SharedUtility;
using SharedUtility.Messaging;
using SharedUtility.RegistryUtility;
using SiControls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Diagnostics;

namespace BranoTor
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application
    {
        #region Fields
        /// <summary>
        /// Directory of the executing assembly; set in OnStartup and recomputed by
        /// DeleteLatexWorkingDirectory when needed.
        /// </summary>
        private string _absoluteExecutablePath;
        private string _configurationDirectory;
        /// <summary>
        /// Full path to lualatex.exe, or null when neither the installed nor the workspace bin
        /// directory exists; passed unchecked to each new LatexDocument.
        /// </summary>
        private string _latexBinaryPath;
        private string _latexWorkingPath;
        /// <summary>
        /// Replaced on every CreateTexDocument call; SaveTexToPdf renders whichever document was
        /// built last.
        /// </summary>
        private LatexDocument _latexDocument;

        /// <summary>
        /// Combined with CommonApplicationData, so the folder is machine-wide rather than per user.
        /// </summary>
        private readonly string _configurationDirectoryRelativeToAppDataFolder = @"Valtara Evvovik\CADCAM\DS Monitor\confs\BranoTor\conf\";
        private readonly string _syslogArchiveDirectoryRelativeToAppDataFolder = @"Valtara Evvovik\CADCAM\DS Monitor\syslogs\archive\";
        private readonly string _configurationFileName = "conf.service.BranoTor.json";
        private readonly string _ignoreKeyFileName = "conf.service.BranoTor.IgnoredKeys.json";
        private readonly string _relativeLatexPathInstalled = @"MiKTeX\miktex\bin\";
        private readonly string _relativeLatexPathWorkspace = @"3rdPartyLibraries\MiKTeX\miktex\bin\";
        private readonly string _latexExecutableFileName = "lualatex.exe";
        private readonly string _relativeLatexWorkDirPath = "Latex";
        private readonly string _relativeLatexCacheDirPath = @"MiKTeX\luatex-cache";
        /// <summary>
        /// Days between update checks; a config built from defaults checks again one day after
        /// LastChecked.
        /// </summary>
        private readonly int _defaultFrequency = 1;
        private readonly int _defaultMaxLogFileAgeInDays = 180;
        private readonly int _defaultMaxSysLogFileAgeInDays = 30;
        #endregion

        #region Overrides
        /// <summary>
        /// Startup order matters: argument handling and the single-instance check must run before
        /// anything is written or started.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // Either call may throw CancelImmediatelyException, which ends startup before any
                // path, config or monitoring work below.
                DSGlobalStateManager.HandleCommandLineArguments(e);
    
                DSGlobalStateManager.EnsureOnlyOneInstanceIsRunning();
            }
            catch (CancelImmediatelyException)
            {
                // Returns without creating the config, starting monitoring or launching external
                // processes, so OnExit and DeleteLatexWorkingDirectory must cope with unset state.
                return;
            }


            // Kept for the update decision below, where a stored Version differing from this value
            // forces a check.
            var version = ChangesetInfoPSCM.GetAssemblyVersion();
            Logging.LogInfo($"Application started, Version: {version}");

            // Read from an embedded JSON resource; a null result is logged for both the
            // environment and the mocking line.
            var envVars = EmbeddedResources.GetFromJson<EnvironmentVariables>("BranoTor.Resources.Text.EnvironmentVariables.json");
            if (!string.IsNullOrEmpty(envVars?.EnvironmentString))
            {
                Logging.LogInfo($"Environment: {envVars.EnvironmentString}");
            }
            else
            {
                Logging.LogInfo("Could not determine environment.");
            }
            if (envVars is null)
            {
                Logging.LogInfo("Could not determine whether SN/REF are mocked.");
            }
            else
            {
                var mockingText = envVars.SnRefMocked ? "SN/REF mocked." : "SN/REF are not mocked.";
                Logging.LogInfo(mockingText);
            }

            //Set color scheme
            SiControls.SiCThemeSettings.SelectTheme(SiControls.EColorSchemes.Dark, SiControls.EControlStyle.Dot);

            // The executable directory anchors the LaTeX working folder and both LaTeX bin
            // candidates.
            _absoluteExecutablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _latexWorkingPath = Path.Combine(_absoluteExecutablePath, _relativeLatexWorkDirPath);
            _configurationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _configurationDirectoryRelativeToAppDataFolder);

            //If latex bin directory exists under install path latex bin will be stored at _latexExecutableFilePath, else if latex bin directory exists in the workspace location (for dev) it will be stored at _latexExecutableFilePath, else _latexExecutableFilePath will be null
            string installedLatexPath = Path.Combine(_absoluteExecutablePath, _relativeLatexPathInstalled);
            // Goes three levels up from the executable directory to reach a development workspace
            // layout.
            string workspaceLatexPath = Path.Combine(Path.GetFullPath(Path.Combine(_absoluteExecutablePath, @"..\..\..\")), _relativeLatexPathWorkspace);
            // The installed location wins when both exist; if neither exists _latexBinaryPath
            // stays null.
            if (Directory.Exists(installedLatexPath))
            {
                _latexBinaryPath = Path.Combine(installedLatexPath, _latexExecutableFileName);
            }
            else if (Directory.Exists(workspaceLatexPath))
            {
                _latexBinaryPath = Path.Combine(workspaceLatexPath, _latexExecutableFileName);
            }
            try
            {
                // Makes relative paths resolve against the executable directory; a failure is only
                // logged and startup continues.
                Directory.SetCurrentDirectory(_absoluteExecutablePath);
            }
            catch (Exception exception)
            {
                Logging.LogError(exception.Message);
            }

            //Prepare the configuration folder and configuration file if they don't exist
            var configurationFilePath = Path.Combine(_configurationDirectory, _configurationFileName);
            // Set only when the whole configuration directory was missing, which forces an update
            // check below.
            bool needToWriteConfig = false;
            if (!Directory.Exists(_configurationDirectory))
            {
                // Only a missing directory triggers the default config; a directory without the
                // file is handled by ReadConfig returning null.
                var createdConfigurationDirectoryInfo = Directory.CreateDirectory(_configurationDirectory);

                //Make directory hidden
                createdConfigurationDirectoryInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;

                // First-run defaults are stamped with the current time before being written.
                var configuration = CreateConfigObject();
                configuration.LastChecked = DateTime.Now;
                WriteConfig(configurationFilePath, configuration);
                needToWriteConfig = true;
            }

            // Must follow directory creation so the identity manager points at an existing folder.
            SiCIdentityManager.Instance.SetConfigurationPath(_configurationDirectory);

            // Create conf-file for ignoring keys
            var ignoreFile = Path.Combine(_configurationDirectory, _ignoreKeyFileName);
            // An existing ignore file is kept untouched; a new one holds an empty JSON array.
            if (!File.Exists(ignoreFile))
            {
                var serializedContents = JsonConvert.SerializeObject(new List<string>());
                File.WriteAllText(ignoreFile, serializedContents);
            }

            // Set configuration file for ignoring keys
            SiCToastManager.Instance.IgnoreFilePath = ignoreFile;

            // Null when the file is missing or could not be read; a type mismatch is instead
            // migrated inside ReadConfig.
            var config = ReadConfig(configurationFilePath);
            bool checkForUpdates;

            // A check is due on first run, without a readable config, after the interval or on a
            // version change; e.g. FrequencyInDays 1 and LastChecked 25 hours ago makes it due.
            if (needToWriteConfig || config == null || DateTime.Now >= config.LastChecked.AddDays(config.FrequencyInDays) || !config.Version.Equals(version))
            {
                checkForUpdates = true;
            }
            else
            {
                checkForUpdates = false;
            }


            // The fallback has LastChecked at the DateTime default, which is always earlier than
            // now.
            if (config is null)
            {
                config = CreateConfigObject();
            }

            if (checkForUpdates)
            {
                //Check for updates only if required by configuration
                DSGlobalStateManager.CheckForUpdatesAsync(config, configurationFilePath);
            }

            // Written back on every start, so a config migrated from string values is stored again
            // with typed numbers.
            WriteConfig(configurationFilePath, config);

            // InitInstance must precede every Instance use, and the log age limit is set before
            // monitoring starts so it applies from the first cycle.
            SiCServicesMonitorManager.InitInstance();
            SiCServicesMonitorManager.Instance.MaxLogFileAgeInDays = config.MaxLogFileAgeInDays;
            SiCServicesMonitorManager.Instance.StartMonitoring();
            DSGlobalStateManager.StartExternalProcesses();

            DSGpuPreferenceManager.UpdatePreferences();

            // Monitor changes on installed DS software and update it in DSCore.
            InstalledDSSoftwareService.MonitorChanges(async (_, __) =>
            {
                // GPU preferences are refreshed on every change, whatever the BrideLin login
                // state.
                DSGpuPreferenceManager.UpdatePreferences();

                // The change callback may arrive off the UI thread, so the service lookup and the
                // send are marshalled to the dispatcher; LoggedIn is the only state in which the
                // list is sent.
                await Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Only a BrideLin service of the expected concrete type in the LoggedIn state
                    // receives the updated software list.
                    if (SiCServicesMonitorManager.Instance.GetServiceByType((long)SiEServiceType.BrideLin)
                        is SiCBrideLinMonitoredService brideLinMonitoredService && brideLinMonitoredService.State == SiCBrideLinMonitoredService.Connectivity.LoggedIn)
                    {
                        await brideLinMonitoredService.UpdateAndSendSoftwareListToDSCore();
                    }
                }), DispatcherPriority.Normal);
            });

            // Archived syslogs live under CommonApplicationData; a missing folder skips the
            // cleanup entirely.
            var syslogDirectory =
                new DirectoryInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        _syslogArchiveDirectoryRelativeToAppDataFolder));
            if (syslogDirectory.Exists)
            {
                Logging.LogInfo("Cleaning old syslogs");

                var count = 0;
                var filesInDir = syslogDirectory.GetFiles();
                foreach (var file in filesInDir)
                {
                    // TimeSpan.Days truncates, so with the default 30 a file 29.9 days old is kept
                    // and one 30.0 days old is deleted.
                    if ((DateTime.UtcNow - file.LastWriteTimeUtc).Days >= config.MaxSysLogFileAgeInDays)
                    {
                        // A file that cannot be deleted is logged and skipped, and the count
                        // includes only successful deletions.
                        try
                        {
                            file.Delete();
                            count++;
                        }
                        catch (Exception exception)
                        {
                            Logging.LogError($"Unable to delete File: {file.Name}");
                            Logging.LogError(exception.Message);
                        }
                    }
                }

                // Logs the number of archived syslogs actually removed.
                Logging.LogInfo($"Deleted {count} Files");
            }

        }

        /// <summary>
        /// Shutdown undoes startup: events are dropped first, then messaging and external processes
        /// stop.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // The null-conditional accesses let this run with a null Instance, such as after the
            // early startup return.
            var brideLinMonitoredService = SiCServicesMonitorManager.Instance?
                .GetServiceByType((byte)SiEServiceType.BrideLin) as SiCBrideLinMonitoredService;

            brideLinMonitoredService?.DeregisterFromEvents();

            SiCServiceMessaging.Instance?.RequestStop();
            DSGlobalStateManager.StopExternalProcesses();
        }
        #endregion

        #region Click events
        /// <summary>
        /// The hidden MainWindow keeps the application alive and gives it a native handle before
        /// anything is shown.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //Keep the main window alive, so the wpf application doesn't shutdown when the main window is closed
            MainWindow = new MainWindow { Visibility = Visibility.Hidden };
            //Get the handle for the window, and force it to be ensured
            var wih = new WindowInteropHelper(MainWindow);
            // Creates the native window handle without showing the window.
            wih.EnsureHandle();

            // Applied once now and again on each system parameter change, because WPF can refresh
            // the cached value.
            SetMenuDropAlignment();

            SystemParameters.StaticPropertyChanged += (_, __) => { SetMenuDropAlignment(); };

            GlobalExceptionHandler.Start();
        }

        /// <summary>
        /// When Windows reports right-handed menu alignment, the private static backing field of
        /// SystemParameters is overwritten with false through reflection, so menus drop with the
        /// default alignment; this depends on the internal field name.
        /// </summary>
        private static void SetMenuDropAlignment()
        {
            if (SystemParameters.MenuDropAlignment)
            {
                var field = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
                field.SetValue(null, false);
            }
        }
        #endregion

        #region Config handling
        /// <summary>
        /// LastChecked is left at its default, so a caller must stamp it when the object is stored
        /// as a first-run config.
        /// </summary>
        private ConfigObject CreateConfigObject()
        {
            return new ConfigObject
            {
                FrequencyInDays = _defaultFrequency,
                Version = ChangesetInfoPSCM.GetAssemblyVersion(),
                MaxLogFileAgeInDays = _defaultMaxLogFileAgeInDays,
                MaxSysLogFileAgeInDays = _defaultMaxSysLogFileAgeInDays
            };
        }

        /// <summary>
        /// Writes indented JSON over the whole file; any failure is logged and swallowed, leaving
        /// the previous file as it was.
        /// </summary>
        private void WriteConfig(string path, ConfigObject config)
        {
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings()
                {
                    Formatting = Formatting.Indented
                };

                var configString = JsonConvert.SerializeObject(config, settings);
                File.WriteAllText(path, configString);
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }
        }

        /// <summary>
        /// Reads in two stages: a strict typed parse, then a lenient string-dictionary migration
        /// that fills defaults for missing or unparsable values.
        /// </summary>
        private ConfigObject ReadConfig(string path)
        {
            // A missing file yields null, which OnStartup treats as a reason to check for updates.
            if (!File.Exists(path))
            {
                return null;
            }

            ConfigObject rootObject = null;
            try
            {
                var fileContent = File.ReadAllText(path);

                // This is to ensure smooth transition (keeping potentially customized config values):
                try
                {
                    // Every ConfigObject property is Required.Always, so a missing property makes
                    // this throw rather than keep a silent default.
                    rootObject = JsonConvert.DeserializeObject<ConfigObject>(fileContent);
                }
                catch (JsonException)
                {
                    // A missing property or a value of another type leaves rootObject null, so the
                    // file is read below as strings; text that is no JSON fails there as well.
                }

                // Re-usable local function:
                int? GetIntegerFromStringDictionary(IDictionary<string, string> dictionary, string key)
                {
                    // Returns null for a missing key or a non-integer text, e.g. "30" gives 30 and
                    // "thirty" gives null.
                    if (dictionary.TryGetValue(key, out string value) && int.TryParse(value, out var returnValue))
                    {
                        return returnValue;
                    }
                    return null;
                }

                // If no rootObject has de-serialized. Try to read as Dictionary<string, string>.
                // This covers the scenario where we have old string values for numeric types.
                if (rootObject is null)
                {
                    // Defaults are assigned before parsing, so if the dictionary parse throws, the
                    // outer catch logs it and these defaults are returned instead of null.
                    rootObject = CreateConfigObject();
                    var rootObjectOriginDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);

                    // Version is copied as stored, so a changed assembly version still triggers an
                    // update check in OnStartup.
                    if (rootObjectOriginDictionary.TryGetValue(nameof(rootObject.Version), out var version))
                    {
                        rootObject.Version = version;
                    }

                    // Parsed with the current culture; an unreadable value leaves LastChecked at
                    // its default, which makes a check due.
                    if (rootObjectOriginDictionary
                            .TryGetValue(nameof(rootObject.LastChecked), out var lastCheckedString)
                        && DateTime.TryParse(lastCheckedString, out var lastChecked))
                    {
                        rootObject.LastChecked = lastChecked;
                    }

                    var frequencyInDays = GetIntegerFromStringDictionary(
                        rootObjectOriginDictionary,
                        nameof(rootObject.FrequencyInDays)
                    );

                    var maxLogFileAgeInDays = GetIntegerFromStringDictionary(
                        rootObjectOriginDictionary,
                        nameof(rootObject.MaxLogFileAgeInDays)
                    );

                    var maxSysLogFileAgeInDays = GetIntegerFromStringDictionary(
                        rootObjectOriginDictionary,
                        nameof(rootObject.MaxSysLogFileAgeInDays)
                    );



                    // Each value falls back to its default independently, e.g. a file with
                    // "FrequencyInDays": "7" and no MaxLogFileAgeInDays gives 7 and 180.
                    rootObject.FrequencyInDays = frequencyInDays != null ? frequencyInDays.GetValueOrDefault() : rootObject.FrequencyInDays;
                    rootObject.MaxLogFileAgeInDays = maxLogFileAgeInDays != null ? maxLogFileAgeInDays.GetValueOrDefault() : rootObject.MaxLogFileAgeInDays;
                    rootObject.MaxSysLogFileAgeInDays = maxSysLogFileAgeInDays != null ? maxSysLogFileAgeInDays.GetValueOrDefault() : rootObject.MaxSysLogFileAgeInDays;

                }
            }
            catch (Exception e)
            {
                Logging.LogError($"Error reading existing config file: {e.Message}");
            }

            // Null only when reading the file itself failed; parse failures after the fallback
            // started return the defaults.
            return rootObject;
        }
        #endregion

        #region PDF
        /// <summary>
        /// Shape of the stored JSON configuration; all five properties are Required.Always, so the
        /// strict parse in ReadConfig needs every one present with the right type.
        /// </summary>
        internal class ConfigObject
        {
            [JsonProperty(Required = Required.Always)]
            public int FrequencyInDays { get; set; }
            /// <summary>
            /// Applies to Version below; the blank line does not detach the attribute.
            /// </summary>
            [JsonProperty(Required = Required.Always)]

            public string Version { get; set; }

            [JsonProperty(Required = Required.Always)]
            public DateTime LastChecked { get; set; }

            [JsonProperty(Required = Required.Always)]
            public int MaxLogFileAgeInDays { get; set; }

            [JsonProperty(Required = Required.Always)]
            public int MaxSysLogFileAgeInDays { get; set; }
        }


        /// <summary>
        /// Builds a suggested file name rather than a file in the temp folder, e.g. a title "A:B"
        /// becomes "A_B-" followed by the timestamp.
        /// </summary>
        private string GetTempFileName()
        {
            string title = VelbeTraWrapper.GetStringResource("String_IDS_ApplicationName");
            //Trim invalid title characters from the filename, keeping the application name intact
            title = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));

            // The compact yyMMdd-HHmmss pattern has no separators, so the name stays valid in
            // every culture.
            return $"{title}-{DateTime.Now.ToString("yyMMdd-HHmmss")}";
        }

        /// <summary>
        /// Requires CreateTexDocument to have set _latexDocument; it renders that document to the
        /// chosen path.
        /// </summary>
        private void SaveTexToPdf()
        {
            //Create the save File Dialog
            var saveFileDialog = new SaveFileDialog()
            {
                DefaultExt = ".pdf",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = GetTempFileName()
            };

            // ShowDialog returns a nullable bool, so cancel and a null result both skip saving.
            var result = saveFileDialog.ShowDialog();
            if (result == true)
            {

                string filePath = saveFileDialog.FileName;
                string extension = Path.GetExtension(filePath);

                // The comparison ignores case, so a name typed as ".PDF" is saved as well.
                if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    _latexDocument.CreatePdf(saveFileDialog.FileName);
                }
                else //This should not occur but saveFileDialog will force .pdf on the file name if no extension given but the user can write it manually
                {
                    // Invoke blocks until the error box has been shown on the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DSMessageBoxManager.Instance.ShowError(Application.Current.MainWindow, VelbeTraWrapper.GetStringResource("String_IDS_SaveFileFail"));
                    }, DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Entry point for the PDF export; a build failure is already logged and no dialog is
        /// shown.
        /// </summary>
        public void SavePDF()
        {
            bool documentCreated = CreateTexDocument();
            if (documentCreated)
            {
                SaveTexToPdf();
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread and does nothing when no MainWindow exists.
        /// </summary>
        public void ChangePrintPDFVisibility(bool val)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

                window?.ChangePDFEnableState(val);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Builds the report layout: logo, title with version, creation date, then one table row
        /// for each service with a non-empty status.
        /// </summary>
        private bool CreateTexDocument()
        {
            try
            {
                //Copy list so it won't change at any point while printing
                List<SiCMonitoredService> monitoredServicesCopy = SiCServicesMonitorManager.Instance.MonitoredServicesList.ToList();

                // A new document each call, so pieces from an earlier export never carry over.
                _latexDocument = new LatexDocument(_latexBinaryPath, _latexWorkingPath);

                //Heading
                string title = VelbeTraWrapper.GetStringResource("String_IDS_ApplicationName");
                // The ampersand is escaped because LaTeX treats it as a table column separator.
                title = title.Replace("&", "\\&");
                string headerMonitored = VelbeTraWrapper.GetStringResource("String_IDS_Header_MonitoredFeature");
                string headerStatus = VelbeTraWrapper.GetStringResource("String_IDS_Header_Status");
                string headerReason = VelbeTraWrapper.GetStringResource("String_IDS_Header_Reason");
                string headerLimit = VelbeTraWrapper.GetStringResource("String_IDS_Header_Limit");
                string headerServices = VelbeTraWrapper.GetStringResource("String_IDS_Header_ServiceNameAndVersion");
                LatFont titleFont = new LatFont("{0}", "\\Large", "LightBlack");
                // Get the application version
                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
                // The file version from the assembly metadata, which may differ from the version
                // used for the update check.
                string version = fileVersion.FileVersion;

                //The logo is 50x50 px, and a default width of 1cm per 37.80 px. Thus in cm 50px/37.80px per cm = 1.32cm, with a margin on 1cm the safe zone is 2.32cm
                LatImage logo = new LatImage("IDI_BranoTor_PDFLogo");

                _latexDocument.Add(logo);

                //Add props
                LatText titleText = new LatText($"\\qquad \\qquad \\qquad {title} v{version}", titleFont, true, true);
                _latexDocument.Add(titleText);
                _latexDocument.AddVerticalSpace(5);
                // The title font is reused at normal size for the date, then reset before it
                // serves as the table heading font.
                titleFont.Size = "\\normalsize";
                // In a custom format "/" is the culture's date separator, so a culture using dots
                // prints dots here.
                LatText currentDateTimeText = new LatText("\\newline Date Created: " + DateTime.Now.ToString("dd/MM/yyyy-HH:mm:ss"), titleFont, true, true);
                _latexDocument.Add(currentDateTimeText);
                _latexDocument.AddVerticalSpace(20);

                titleFont.ResetFont();

                LatFont propertiesFont = new LatFont("\\textbf{{{0}}}", "\\small", "LightBlack");

                //Adding table
                string[] relativeWidths = new string[] { "2", "1.5", "5", "2", "4.5" };
                string[] heading = new string[] { headerMonitored, headerStatus, headerReason, headerLimit, headerServices };

                // Sized for every service, but rows are filled only for services with a status;
                // e.g. 6 services with 2 empty statuses leave the last 2 rows null.
                string[,] content = new string[monitoredServicesCopy.Count, heading.Length];

                int itter = 0;
                foreach (SiCMonitoredService monitorService in monitoredServicesCopy)
                {
                    if (!string.IsNullOrEmpty(monitorService.StatusString))
                    {
                        content[itter, 0] = monitorService.MonitoredFeature;
                        content[itter, 1] = monitorService.StatusString;
                        // A missing reason becomes an empty cell rather than null.
                        content[itter, 2] = monitorService.CreateReasonStringForPdfReport() ?? string.Empty;
                        content[itter, 3] = monitorService.Limit;
                        if (monitorService.ServiceVersion.IsNullOrEmpty())
                        {
                            content[itter, 4] = string.Empty;
                        }
                        else
                        {
                            // The version is chunked by SplitIntoChunks with size 20 and a space
                            // separator before being joined to the service name.
                            var serviceVersion = StringFormatting.SplitIntoChunks(monitorService.ServiceVersion, 20, " ");
                            content[itter, 4] = $"{monitorService.ServiceName} v{serviceVersion}";
                        }
                        itter++;
                    }
                }
                _latexDocument.Add(new LatTable(content, relativeWidths, heading, titleFont, propertiesFont, "Gray", true, true));

                return true;
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Removes the LaTeX working directory and the LaTeX cache; each step logs its own failure
        /// and does not stop the other.
        /// </summary>
        public void DeleteLatexWorkingDirectory()
        {
            // The path is unset when startup returned early, so it is rebuilt from the assembly
            // location.
            if (_latexWorkingPath == null)
            {
                try
                {
                    _absoluteExecutablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    _latexWorkingPath = Path.Combine(_absoluteExecutablePath, _relativeLatexWorkDirPath);
                }
                catch (Exception e)
                {
                    Logging.LogError("Cannot get latex working directory: " + e.Message + ".");
                    return;

                }
            }
            if (!Directory.Exists(_latexWorkingPath))
            {
                Logging.LogInfo("Latex working directory does not seem to exist: " + _latexWorkingPath);
            }
            else
            {
                try
                {
                    Logging.LogInfo("Deleting Latex working path: " + _latexWorkingPath);
                    // Recursive delete; a locked file aborts it and is only logged.
                    Directory.Delete(_latexWorkingPath, true);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                }
            }

            //Latex cache directory is independent of working directory and will not be deleted by removing working directory
            try
            {
                // The cache path is always rebuilt from the assembly location, independent of the
                // working path above.
                _absoluteExecutablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string latexCachePath = Path.Combine(_absoluteExecutablePath, _relativeLatexCacheDirPath);
                if (!Directory.Exists(latexCachePath))
                {
                    Logging.LogInfo("Latex cache directory does not seem to exist: " + latexCachePath);
                }
                else
                {
                    Logging.LogInfo("Deleting Latex cache path: " + latexCachePath);
                    Directory.Delete(latexCachePath, true);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Cannot remove latex cache directory: " + e.Message + ".");
            }



        }
    }
}
