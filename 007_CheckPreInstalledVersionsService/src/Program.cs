/*
 * Entry point that either runs the service or acts as a console control tool. With no arguments it
 * hands a CheckPreInstalledVersionsService instance to the Service Control Manager; otherwise it
 * matches the first argument against fixed switches. Install and uninstall go through
 * ManagedInstallerClass.InstallHelper, which runs the assembly's RunInstaller installers such as
 * ProjectInstaller, and both also handle the configuration file. Start and stop use
 * ServiceController on the same service name and wait up to ten seconds for the target state.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using VelbeTra;
using SharedBase;
using SharedUtility;


namespace CheckPreInstalledVersionsService
{
    internal static class Program
    {
        /// <summary>
        /// Shared with ProjectInstaller, which registers the service under this name, so
        /// IsInstalled and ServiceController look up exactly what the installer created.
        /// </summary>
        public static readonly string ServiceName = "CheckPreInstalledVersionsService";
        /// <summary>
        /// Built once when the class is initialised, inserting the executable's friendly name and
        /// the assembly version.
        /// </summary>
        private static readonly string _helpMessage = $"\nThis service is monitoring if betas/RCs are installed, " +
        $"which are older than the release software or the latest test version of the different Valtara Evvovik applications.\n " +
        $"\nUsage examples:\n\n" +
        $"\t{AppDomain.CurrentDomain.FriendlyName} -h \n" +
        $"\t{AppDomain.CurrentDomain.FriendlyName} -install \n\n" +
        $"Parameters (alphabetically): \n\n" +
        $"\t-h\t\tDisplay this help message \n" +
        $"\t-install\tInstalls the service \n" +
        $"\t-uninstall\tUninstalls the service \n" +
        $"\t-start\t\tStarts the service \n" +
        $"\t-stop\t\tStops the service \n\n" +
        $"{Assembly.GetExecutingAssembly().GetName().Name}, version {Assembly.GetExecutingAssembly().GetName().Version.ToString()}";

        /// <summary>
        /// Switches are matched exactly and case-sensitively by the switch in Main, so "-H" or
        /// "/install" fall through to the invalid parameters message.
        /// </summary>
        private const string _helpCommand = "-h";
        private const string _installCommand = "-install";
        private const string _uninstallCommand = "-uninstall";
        private const string _startCommand = "-start";
        private const string _stopCommand = "-stop";

        private static bool IsInstalled()
        {
            // Scans every registered service and compares names with ordinal, case-sensitive
            // string equality.
            ServiceController ctrl = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceName);
            return ctrl != null;
        }

        private static void StartService()
        {
            // Checked first because reading Status of a ServiceController for an unknown service
            // throws InvalidOperationException.
            if (!IsInstalled())
            {
                Console.WriteLine("Error: Could not open service");
                return;
            }

            using (ServiceController installedService = new ServiceController(ServiceName))
            {
                // Any state other than Running, including pending states, leads to a Start call.
                if (installedService.Status != ServiceControllerStatus.Running)
                {
                    Console.WriteLine("Starting Service...");
                    installedService.Start();

                    try
                    {
                        // After ten seconds WaitForStatus throws TimeoutException; that failure
                        // goes to Logging, not to the console.
                        installedService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        Console.WriteLine("Service was successfully started");
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        Logging.LogError("Failed to start service");
                    }
                }
                else
                {
                    Console.WriteLine("Error: Service is already running");
                }
            }
        }

        private static void StopService()
        {
            if (!IsInstalled())
            {
                Console.WriteLine("Error: Could not open service");
                return;
            }

            using (ServiceController installedService = new ServiceController(ServiceName))
            {
                if (installedService.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Stopping Service...");
                    installedService.Stop();

                    // A timeout here throws System.ServiceProcess.TimeoutException; it is caught, so
                    // the status check below reports the failure.
                    try
                    {
                        installedService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }

                    // Status holds the value from the last refresh done by WaitForStatus, so after
                    // a timeout it shows the state seen at that moment.
                    if (installedService.Status == ServiceControllerStatus.Stopped)
                    {
                        Console.WriteLine("Service was successfully stopped");
                    }
                    else
                    {
                        Console.WriteLine("Failed to stop service");
                    }
                }
                else
                {
                    Console.WriteLine("Error: Service is already stopped");
                }
            }
        }

        private static void InstallService()
        {
            if (!IsInstalled())
            {
                // Passing only the assembly path makes InstallHelper install the service; the
                // configuration file is prepared only after registration returns.
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                CheckPreInstalledVersionsService.PrepareConfigFile(true);
            }
            else
            {
                Console.WriteLine("Error: Service is already installed");
            }
        }

        private static void UninstallService()
        {
            if (IsInstalled())
            {
                // The "/u" switch makes InstallHelper run the installers' uninstall step for this
                // assembly.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
            }
            else
            {
                Console.WriteLine("Error: Service is not installed");
            }

            // Runs even when the service was not installed, so a left-over configuration file is
            // still removed; the folder itself is kept and any delete error is only logged.
            int type = (int)SiEServiceType.CheckPreInstalledVersions;
            string configFile = CommonResources.GetConfigurationFilePath(type);
            string configFolder = CommonResources.GetConfigurationFolderPath(type);

            try
            {
                if (Directory.Exists(configFolder))
                {
                    if (File.Exists(configFile))
                    {
                        File.Delete(configFile);
                    }
                }
            }
            catch (Exception)
            {
                Logging.LogError($"Error deleting the config file");
            }
        }

        private static void Main(string[] args)
        {
            // No arguments is the path used when the Service Control Manager launches the
            // executable; ServiceBase.Run blocks until the service stops.
            if (args.Length == 0)
            {
                ServiceBase[] serviceToRun = new ServiceBase[]
                {
                                                new CheckPreInstalledVersionsService()
                };
                ServiceBase.Run(serviceToRun);
                return;
            }

            // Only args[0] is inspected; any further arguments are ignored.
            switch (args[0])
            {
                case _installCommand:
                    if (!IsInstalled())
                    {
                        InstallService();
                    }
                    else
                    {
                        Console.WriteLine("Error: Service is already installed");
                    }
                    break;

                case _uninstallCommand:
                    UninstallService();
                    break;

                case _stopCommand:
                    StopService();
                    break;

                case _startCommand:
                    StartService();
                    break;

                case _helpCommand:
                    Console.WriteLine(_helpMessage);
                    break;
                default:
                    Console.WriteLine("Error: Invalid parameters, try '-h' for help");
                    break;
            }
        }
    }
}
