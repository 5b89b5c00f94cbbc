using BranoTor.BrideLin.DataTypes;
using BranoTor.BrideLin.Services;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BranoTor.Exceptions;
using SharedBase;
using SharedUtility;
using System.Threading;
using Newtonsoft.Json;
using Evvovik.ConnectCenter.AutoUpdate.NotificationController;
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using static PlatformBridge.DSCore.DSCoreConstants;
using PlatformBridge.Logging;
using Version = System.Version;

namespace BranoTor.Managers
{
  /// <summary>
  /// This is a static class to manage global state within DS Monitor. This mainly includes
  ///   - parsing command line arguments
  ///   - checking the number of DS Monitor processes started
  ///   - checking for updates in the background
  ///   - managing child processes (BatteryService, BranoTorServer, etc)
  ///
  /// </summary>
  public static class DSGlobalStateManager
  {
    private const string _batteryServiceExecutableName = "BatteryStatusService.exe";
    private const string _branoTorServerExecutableName = "BranoTorServer.exe";
    
    private static DSExternalProcessManager ProcessManager { get; set; }
    
    private static DSCoreServerHandler ServerHandler { get; set; }
    
    /// <summary>
    /// Handles command line arguments.
    /// </summary>
    /// <param name="eventArgs">The startup event arguments.</param>
    public static void HandleCommandLineArguments(StartupEventArgs eventArgs)
    {
      var args = eventArgs.Args;
      
      if (args == null) return;
      
      // Any argument exactly equal to "-uninstall" triggers uninstall; the comparison is
      // case-sensitive.
      var uninstallRequested = !SiControls.SiCStringExtensions.IsNullOrEmpty(args.FirstOrDefault(argument => argument == "-uninstall"));
      if (uninstallRequested)
      {
        OnUninstall();
        // Thrown after Shutdown has been requested, so the caller aborts the rest of startup
        // instead of continuing normally.
        throw new CancelImmediatelyException();
      }
    }
    
    /// <summary>
    /// This method ensures that only one instance of the BranoTor application is running at a time. 
    /// </summary>
    public static void EnsureOnlyOneInstanceIsRunning()
    {
      Process currentProcess = Process.GetCurrentProcess();
      // Counts every process with the same name, including this one, so a count above 1 means
      // another copy is already running.
      int count =
        Process.GetProcesses()
          .Where(p => p.ProcessName == currentProcess.ProcessName)
          .Count();

      if (count > 1)
      {
        // Exit code 1056 marks a second-instance exit, different from the 0 used after uninstall.
        Application.Current.Shutdown(1056);
        throw new CancelImmediatelyException();
      }
    }

    /// <summary>
    /// Asynchronously checks for updates after a delay of 5 minutes.
    ///
    /// Parameters:
    /// - config: the configuration object containing the version information.
    /// - configurationFilePath: the file path to the configuration file.
    /// </summary>
    internal static async Task CheckForUpdatesAsync(App.ConfigObject config, string configurationFilePath)
    {
      if (config == null)
      {
        SharedUtility.Logging.LogError("config was null. Will not be checking for updates.");
        return;
      }

      // The five-minute delay keeps the update check off the startup path.
      await Task.Delay(new TimeSpan(0, 5, 0));
      SharedUtility.Logging.LogDebug("Checking for updates.");
      CheckForUpdates(config, configurationFilePath);
    }
    
    /// <summary>
    /// Starts external processes.
    /// </summary>
    public static void StartExternalProcesses()
    {
      // Kills stale server copies first, since the manager only knows processes it started itself
      // and a leftover copy could keep the pipe or port busy.
      DSExternalProcessManager.TerminateProcessWithOwnLifetime(_branoTorServerExecutableName, true);

      ProcessManager = new DSExternalProcessManager();
      bool branoTorServerStarted = ProcessManager.StartProcess(_branoTorServerExecutableName, null, true);

      if (branoTorServerStarted)
      {
        // The pipe handler is created only when the server process started, so ServerHandler can
        // stay null and StopExternalProcesses has to null-check it.
        ServerHandler = new DSCoreServerHandler();
        if (!ServerHandler.Start())
        {
          Logging.LogError(
            "Could not create named pipe for communication with server for communication with DS Core.");
        }
        else
        {
          Logging.LogInfo("Server for communication with DS Core started and pipe online.");
        }
      }
      else
      {
        Logging.LogError("Could not start server for communication with DS Core.");
      }

      DSExternalProcessManager.TerminateProcessWithOwnLifetime( _batteryServiceExecutableName, true);
      var batteryServiceStarted = ProcessManager.StartProcess(_batteryServiceExecutableName);
      if (!batteryServiceStarted)
      {
        Logging.LogInfo("BatteryStatusService could not be started.");
      }
    }
    
    /// <summary>
    /// Stops the external processes managed by the ProcessManager and the ServerHandler.
    /// </summary>
    public static void StopExternalProcesses()
    {
      // The server pipe is stopped before the server process itself, so the pipe is closed before
      // its peer is terminated.
      ProcessManager?.AttemptEverythingToStopProcess(_batteryServiceExecutableName);
      ServerHandler?.Stop();
      ProcessManager?.AttemptEverythingToStopProcess(_branoTorServerExecutableName);
    }
    
    /// <summary>
    /// Handles the uninstall event by performing the following tasks:
    /// 1. Terminates the external processes for the battery service and the BranoTor server.
    /// 2. Deletes the LaTeX working directory and download directory.
    /// 3. Retrieves the current directory and certificate file path and deletes the certificate file.
    /// 4. Deletes the log configuration file.
    /// 5. Uninstalls the DS Core Connector certificate.
    /// 6. Deletes the export directory registry key and GPU preference registry keys.
    /// 7. Shuts down the application.
    /// 
    /// Exceptions thrown by these operations are caught and logged; the application is shut down anyway.
    /// </summary>
    private static void OnUninstall()
    {
      try
      {
        // Uses name-based termination because uninstall runs in a fresh process whose
        // ProcessManager never started these helpers.
        DSExternalProcessManager.TerminateProcessWithOwnLifetime(_batteryServiceExecutableName,  true);
        DSExternalProcessManager.TerminateProcessWithOwnLifetime(_branoTorServerExecutableName, true);

        Logging.LogInfo("Deleting LaTeX working directory");
        (Application.Current as App)?.DeleteLatexWorkingDirectory();

        Logging.LogInfo("Deleting download directory");
        BrideLin.Services.DSCoreEndpointHandlers.OpenHandler.DeleteDownloadDirectory();

        // Stays null if the assembly location cannot be read, and then every step that needs a
        // file path inside the install directory is skipped.
        string currentDirectory = null;
        
        try
        {
          currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        catch (Exception e)
        {
          Logging.LogError("Could not determine current directory: " + e.Message);
        }
        Logging.LogInfo("Current directory: " + currentDirectory);

        if (currentDirectory != null)
        {
          var certificateFile = System.IO.Path.Combine(currentDirectory, CertificateFileName);
          try
          {
            Logging.LogInfo("Deleting certificate: " + certificateFile);
            File.Delete(certificateFile);
          }
          catch (Exception e)
          {
            Logging.LogError("Failed to delete certificate file: " + e.Message);
          }
          
          var logConfig = System.IO.Path.Combine(currentDirectory, "logconfig.xml");
          if (File.Exists(logConfig))
          {
            Logging.LogWarn("Found a log configuration. These should not be lying around.");
            try
            {
              File.Delete(logConfig);
            }
            catch (Exception e)
            {
              Logging.LogError("Could not delete log configuration: " + e.Message + ".");
            }
          }
          
          Logging.LogInfo("Uninstalling DS Core Connector certificate");
          var clientConfiguration = EmbeddedResources.GetFromJson<BrideLinClientConfiguration>(BrideLinClient.ConfigurationPath);
          if (clientConfiguration != null)
          {
            CertificateService certificateService = new CertificateService();
            var certPath = System.IO.Path.Combine(currentDirectory, clientConfiguration.CertificateFile);
            var certificate = certificateService.LoadCertificate(certPath);
            if (!certificateService.UninstallCertificate(certificate))
            {
              Logging.LogError("Could not uninstall certificate.");
            }
            else
            {
              Logging.LogInfo("DS Core Connector certificate successfully uninstalled");
            }
          }
        }
        
        Logging.LogInfo("Deleting export directory registry key");
        RegistryService.DeleteExportDirectoryForAllUsers();
        
        Logging.LogInfo("Deleting GPU Preference registry keys");
        DSGpuPreferenceManager.DeleteAllPreferences();
      }
      catch (Exception e)
      {
        Logging.LogError("Some exception caught, but shutting down anyway: " + e.Message + ".");
      }

      // Reached on both success and failure; the caller then throws CancelImmediatelyException.
      Application.Current.Shutdown(0);
    }

    /// <summary>
    /// Checks for updates for the application and notifies the update controller about the application start.
    /// Also updates the configuration with the last checked time.
    /// </summary>
    /// <param name="config">The configuration object containing the version and last checked time.</param>
    /// <param name="configurationFilePath">The file path to the configuration file.</param>
    private static void CheckForUpdates(App.ConfigObject config, string configurationFilePath)
    {
      string version = ChangesetInfoPSCM.GetAssemblyVersion();
      // The version is stored before the try block, so it is saved to the file only if the whole
      // notification succeeds.
      config.Version = version;

      IConnectCenterNotificationHelper updateController =
        ConnectCenterNotificationHelperFactory.Create();

      try
      {
        var notificationContext = new ConnectCenterNotificationContext()
        {
          ApplicationBaseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
          ApplicationName = "DS Monitor", ApplicationVersion = new Version(version), UiCultureInfo = CultureInfo.CurrentCulture, StartedAsNovaPlugin = false,
        };

        // RegionInfo built from an LCID throws for a neutral culture; the catch below then skips
        // both the notification and the config write.
        var regionInformation = new RegionInfo(CultureInfo.CurrentCulture.LCID);
        notificationContext.RegionIsoThreeLettersName = regionInformation.ThreeLetterISORegionName;
        updateController.NotifyAutoUpdateAboutApplicationStart(notificationContext);

        config.LastChecked = DateTime.Now;
        var json = JsonConvert.SerializeObject(config);
        File.WriteAllText(configurationFilePath, json);
      }
      catch (Exception e)
      {
        Logging.LogError(e.Message);
      }
    }
  }
}
