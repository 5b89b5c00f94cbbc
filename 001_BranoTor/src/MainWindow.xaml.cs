/*
 * Hosts the tray-backed main window. At construction it picks a light or dark icon from the
 * Windows theme setting, fills the version and environment labels, and wires focus, drag, DPI and
 * list events. Each time the window is activated it rereads the services and re-sorts the list
 * through ServiceComparer, which puts higher Status first and lower Sequence next. A
 * window-procedure hook turns WM_DEVICECHANGE messages into the static UsbDevicesChanged event.
 * DPI changes go to the SiCWindowViewModel in DataContext, which applies them only when the mouse
 * button is released after a drag.
 */
using BranoTor.Managers;
using BranoTor.MonitoredServices;
using BranoTor.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SharedUtility;

namespace BranoTor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// HKCU key whose SystemUsesLightTheme value decides between the bright and the dark icon.
        /// </summary>
        private readonly string _themesRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        /// <summary>
        /// Static, so subscribers need no reference to the window; it is raised from the static
        /// window procedure with the numeric event code as sender.
        /// </summary>
        public static event EventHandler<UsbDeviceChangedEventArgs> UsbDevicesChanged;

        /// <summary>
        /// Stays null until ServiceListBox has loaded and the ServiceViewSource resource yields a
        /// ListCollectionView; until then the refresh in GotFocusHandler is skipped.
        /// </summary>
        private ListCollectionView _servicesView = null;
        public MainWindow()
        {
            InitializeComponent();

            var productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            // Sets the theme icon on TaskbarIcon before the tray icon is forced into existence
            // below.
            checkForDarkMode();
            // The window starts hidden and is never shown, so the tray icon is created here.
            TaskbarIcon.ForceCreate(false);

            // Activation of the window, not keyboard focus, is what triggers the service reread.
            Activated += GotFocusHandler;

            Loaded += MainWindow_Loaded;
            // The view model only records the new DPI factors here; the size is recomputed on the
            // next mouse-up, so it does not jump while the window is dragged between monitors.
            DpiChanged += OnDpiChanged;

            PART_CopyRights.Text = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).LegalCopyright;
            PART_Version.Text = $"v{productVersion}";

           PART_HeaderGrid.MouseDown += HeaderGrid_MouseDown;
            MouseUp += OnMouseUp;

            ServiceListBox.Loaded += ServiceListBox_Loaded;

            // If the resource is missing, envVar is null and both labels fall back to empty text.
            var envVar = EmbeddedResources.GetFromJson<EnvironmentVariables>("BranoTor.Resources.Text.EnvironmentVariables.json");
            PART_Environment.Text = envVar?.EnvironmentString ?? string.Empty;
            PART_SnRefMocked.Text = envVar?.SnRefMocked == true ? "SN/REF mocked" : string.Empty;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // The hook needs a native window handle, which exists only once the source is
            // initialized, so it cannot be added in the constructor.
            HwndSource.FromHwnd(handle).AddHook(WindowProcedure);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string locale = Thread.CurrentThread.CurrentUICulture.Name;
            Logging.LogInfo("GUI Opened, Locale is " + locale);
        }

        private void OnDpiChanged(object sender, EventArgs e)
        {
            (DataContext as SiCWindowViewModel)?.HandleDpiChange(this);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as SiCWindowViewModel)?.HandleDragMoveStopped();
        }

        private void ServiceListBox_Loaded(object sender, RoutedEventArgs e)
        {
            var viewSource = TryFindResource("ServiceViewSource") as CollectionViewSource;
            if (viewSource != null)
            {
                var listCollectionView = viewSource.View as ListCollectionView;
                if (listCollectionView != null)
                {
                    _servicesView = listCollectionView;
                    // Assigning CustomSort makes the view sort in memory with ServiceComparer, and
                    // every later Refresh applies that sort again.
                    _servicesView.CustomSort = new ServiceComparer();
                }
            }
        }

        private void checkForDarkMode()
        {
            using (RegistryKey personalizeKey = Registry.CurrentUser.OpenSubKey(_themesRegistryPath))
            {
                bool usesLightTheme = false;
                if (personalizeKey != null)
                {
                    object systemUsesThemeValue = personalizeKey.GetValue("SystemUsesLightTheme");
                    // A missing key or value, or any value other than 1, leaves the dark icon
                    // selected.
                    if (systemUsesThemeValue != null && (int)systemUsesThemeValue == 1)
                    {
                        usesLightTheme = true;
                    }
                }
                if (usesLightTheme)
                {
                    setIcons("DSMON_Bright");
                }
                else
                {
                    setIcons("DSMON_Dark");
                }
            }
        }

        private void setIcons(string iconName)
        {
            // Pack URI into the application's Resources folder; for example "DSMON_Dark" becomes
            // /Resources/DSMON_Dark.ico. The same resource feeds the window icon and, through a
            // System.Drawing Icon read from the stream, the tray icon.
            Uri iconUri = new Uri("pack://application:,,,/Resources/" + iconName + ".ico");
            Icon = BitmapFrame.Create(iconUri);
            using (Stream iconStream = System.Windows.Application.GetResourceStream(iconUri).Stream)
            {
                if (iconStream != null && iconStream.CanRead)
                {
                    TaskbarIcon.Icon = new Icon(iconStream);
                }
            }
        }

        private async void GotFocusHandler(object sender, EventArgs e)
        {
            // Awaited on the UI thread, so the Refresh below runs only after the reread and
            // re-sorts services whose Status may have changed.
            await SiCServicesMonitorManager.Instance.ReadServices();
            _servicesView?.Refresh();
        }

        /// <summary>
        /// Implements moving the window by dragging the header grid
        /// </summary>
        private void HeaderGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// handled is never set and zero is returned, so WPF goes on processing every message,
        /// device changes included.
        /// </summary>
        private static IntPtr WindowProcedure(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_DEVICECHANGE = 0x0219;
            if (message == WM_DEVICECHANGE)
            {
                int deviceNotificationEvent = wParam.ToInt32();
                // Only wParam codes defined in WmDeviceChangeEvents are forwarded; any other code
                // is dropped.
                if (Enum.IsDefined(typeof(WmDeviceChangeEvents), deviceNotificationEvent))
                {
                    UsbDevicesChanged?.Invoke(deviceNotificationEvent, new UsbDeviceChangedEventArgs(deviceNotificationEvent));
                }
            }
            return IntPtr.Zero;
        }

        public void ChangePDFEnableState(bool val)
        {
           // Queued on the window's dispatcher so that callers on any thread can use it. false
           // disables the PDF button and shows a wait cursor; true restores both.
           Dispatcher.BeginInvoke(new Action(() =>
                {
                    PrintPDF.IsEnabled = val;
                Cursor = val ? Cursors.Arrow : Cursors.Wait;
            }), System.Windows.Threading.DispatcherPriority.Normal, null);
        }
    }



    /// <summary>
    /// Sort order for the service list: descending Status, then ascending Sequence. For Status 2
    /// against Status 1, Compare returns -1, so the Status 2 service is listed first; at equal
    /// Status, Sequence 3 sorts before Sequence 5.
    /// </summary>
    public class ServiceComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            var service1 = x as SiCMonitoredService;
            var service2 = y as SiCMonitoredService;

            if (service1 != null && service2 != null) 
            {
                if (service1.Status > service2.Status)
                    return -1;

                if (service1.Status < service2.Status)
                    return 1;

                if (service1.Sequence < service2.Sequence)
                    return -1;

                if (service1.Sequence > service2.Sequence)
                    return 1;
            }


            // Reached when Status and Sequence are both equal, or when either item is not a
            // SiCMonitoredService; such pairs are treated as equal.
            return 0;
        }
    }

    /**
     * Helper class for handling UsbChangedEvent. Enables casting of windows events to c# type events
     */
    public class UsbDeviceChangedEventArgs
    {
        /// <summary>
        /// The raw WM_DEVICECHANGE wParam value, as passed on by WindowProcedure.
        /// </summary>
        public int EventType { get; set; }

        public UsbDeviceChangedEventArgs(int type)
        {
            EventType = type;
        }
    }
}
