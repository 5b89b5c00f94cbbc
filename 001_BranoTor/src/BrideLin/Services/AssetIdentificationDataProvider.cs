using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using SharedBase;
using SharedUtility;

namespace BranoTor.BrideLin.Services
{
    /// <summary>
    /// Gathers asset identification data.
    /// </summary>
    public class AssetIdentificationDataProvider : IAssetIdentificationDataProvider
    {
        #region Dll Imports
        // GetElectronicSerialNumberOfPrimescan and GetOmnicamIdentifiers exported by BaseUtility.dll.
        [DllImport("BaseUtility.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElectronicSerialNumberOfPrimescan();
        [DllImport("BaseUtility.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetOmnicamIdentifiers();
        #endregion

        #region Protected Properties
        private bool RegisteredToEvents { get; set; }
        protected IDictionary<string, string> SourceData { get; set; }
        protected IDictionary<string, string> MotherboardData { get; set; }
        protected IDictionary<string, string> HardDiskData { get; set; }
        protected IDictionary<string, string> MonitorData { get; set; }
        protected IDictionary<string, string> NetworkAdapterData { get; set; }
        protected IDictionary<string, string> ScanDeviceData { get; set; }
        #endregion

        #region Public Events
        public event EventHandler<AssetIdentificationDataChangedEventArgs> OnAssetIdentificationDataChanged;
        #endregion

        #region Public Methods
        /// <summary>
        /// Gathers all asset identification data.
        /// </summary>
        /// <returns>A map containing all gathered asset identification data.</returns>
        public IDictionary<string, string> GetAssetIdentificationData()
        {
            // The following data *should* not change anymore, i.e. it is 'static' - at least since the app has been updated.
            SourceData = SourceData ?? GetSourceData();
            MotherboardData = MotherboardData ?? GetMotherboardData();
            HardDiskData = HardDiskData ?? GetHardDiskData();
            // The following data can be 'dynamic'.
            MonitorData = MonitorData ?? GetMonitorData();
            NetworkAdapterData = NetworkAdapterData ?? GetNetworkAdapterData();
            ScanDeviceData = ScanDeviceData ?? GetScanDeviceData();
            return ConcatenateAllStoredData();
        }

        /// <summary>
        /// Compares two sets of asset identification data, returning true if data has changed; otherwise false.
        /// </summary>
        /// <param name="oldData">Previous data.</param>
        /// <param name="newData">Recent data.</param>
        /// <returns>True if there was a change; otherwise false.</returns>
        public bool HasDataChanged(IDictionary<string, string> oldData, IDictionary<string, string> newData)
        {
            // Count() on a null map throws NullReferenceException; it is turned into
            // ArgumentNullException naming whichever side is null.
            try
            {
                // If the number of data has changed, there was certainly a change.
                if (oldData.Count() != newData.Count()) { return true; }
            }
            catch (NullReferenceException e)
            {
                Logging.LogError(e.Message);
                if (oldData == null) { throw new ArgumentNullException("oldData"); }
                else { throw new ArgumentNullException("newData");}
            }

            // At this point, both amounts of data are equal. Now we check if the old data has the same keys as the new data.
            bool hasAllKeys = true;
            // Counts are equal here, so every old key being found in the new keys means the two
            // key sets are the same.
            foreach (string keyOld in oldData.Keys)
            {
                bool hasKey = false;
                foreach (string keyNew in newData.Keys)
                {
                    if (keyOld == keyNew)
                    {
                        hasKey = true;
                        break;
                    }
                }
                if (!hasKey)
                {
                    hasAllKeys = false;
                    break;
                }
            }
            if (!hasAllKeys) { return true; }

            // At this point, all keys exist in both collections, so we can compare the actual values.
            bool equals = true;
            // All keys are shared at this point, so the KeyNotFoundException handler below is not
            // expected to run.
            foreach (string id in oldData.Keys)
            {
                try
                {
                    if (oldData[id] != newData[id])
                    {
                        equals = false;
                        break;
                    }
                }
                catch (KeyNotFoundException e)
                {
                    Logging.LogError(e.Message);
                }
            }
            // Values are compared as strings with ordinal equality; a differing value for any key
            // means a change.
            return !equals;
        }

        public void RegisterForSystemEvents()
        {
            // Guards against adding the handlers twice, which would make each change be handled
            // twice.
            if (RegisteredToEvents)
            {
                Logging.LogWarn("Already registered to events!");
                return;
            }
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            // A static event; without deregistering, it keeps this instance reachable.
            MainWindow.UsbDevicesChanged += OnUsbDevicesChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkStatusChanged;
            RegisteredToEvents = true;
        }

        public void DeregisterFromSystemEvents()
        {
            if (!RegisteredToEvents)
            {
                Logging.LogWarn("Not registered to any events!");
                return;
            }
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            MainWindow.UsbDevicesChanged -= OnUsbDevicesChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkStatusChanged;
            RegisteredToEvents = false;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Runs whenever display settings change.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Empty object.</param>
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // Runs off the SystemEvents thread because the WMI queries can take time.
            Task.Factory.StartNew(HandleDisplaySettingsChanged);
        }

        /// <summary>
        /// Runs whenever the USB devices change, i.e. a USB is inserted or removed.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Event arguments holding the event type (VolumeArrival or VolumeRemoval) and the changed drives.</param>
        private void OnUsbDevicesChanged(object sender, UsbDeviceChangedEventArgs e)
        {
            Logging.LogInfo("Status of USB devices changed.");
            // Handled on a pool task so the event raiser is not blocked by the native scanner
            // queries.
            Task.Factory.StartNew(HandlePotentialCameraChange);
        }

        /// <summary>
        /// Runs whenever the network address (MAC) changes for some reason.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Empty event.</param>
        private void OnNetworkStatusChanged(object sender, EventArgs e)
        {
            Logging.LogInfo("Network status changed.");
            // A network address change also rechecks the scanner, since the legacy path reports a
            // scanner MAC.
            Task.Factory.StartNew(HandlePotentialCameraChange);
        }

        private void HandleDisplaySettingsChanged()
        {
            IDictionary<string, string> monitorData = GetMonitorData();
            // An unset cache compares as empty, so any monitor data found then counts as a change.
            bool hasChanged = HasDataChanged(MonitorData ?? new Dictionary<string, string>(), monitorData);
            if (!hasChanged)
            {
                Logging.LogInfo("Irrelevant change made to the display settings.");
                return;
            }
            // The old snapshot must be taken before MonitorData is replaced; both snapshots then
            // differ only in the monitor keys.
            IDictionary<string, string> oldData = GetAssetIdentificationData();
            MonitorData = monitorData;
            // This second call rebuilds the full map from the cached parts, so only MonitorData
            // has been fetched anew.
            IDictionary<string, string> newData = GetAssetIdentificationData();
            AssetIdentificationDataChangedEventArgs eventArgs = new AssetIdentificationDataChangedEventArgs {OldData = oldData, NewData = newData};
            OnAssetIdentificationDataChanged?.Invoke(this, eventArgs);
        }

        private void HandlePotentialCameraChange()
        {
            IDictionary<string, string> scanDeviceData = GetScanDeviceData();
            // An unset cache compares as empty, so a scanner found at that point counts as a
            // change.
            bool hasChanged = HasDataChanged(ScanDeviceData ?? new Dictionary<string, string>(), scanDeviceData);
            if (!hasChanged)
            {
                Logging.LogInfo("No changes made regarding scan devices.");
                return;
            }
            // Same order as for monitors: snapshot first, then swap ScanDeviceData, then snapshot
            // again.
            IDictionary<string, string> oldData = GetAssetIdentificationData();
            ScanDeviceData = scanDeviceData;
            IDictionary<string, string> newData = GetAssetIdentificationData();
            AssetIdentificationDataChangedEventArgs eventArgs = new AssetIdentificationDataChangedEventArgs {OldData= oldData, NewData = newData};
            OnAssetIdentificationDataChanged?.Invoke(this, eventArgs);
        }
        #endregion

        #region Methods (Managed Functions)
        /// <summary>
        /// Retrieves source data (source name and version).
        /// </summary>
        /// <returns>A map containing the source data.</returns>
        private static IDictionary<string, string> GetSourceData()
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            string version;
            try
            {
                version = ChangesetInfoPSCM.GetAssemblyVersion();
            }
            catch (Exception e)
            {
                Logging.LogError($"Failed to retrieve version string. Exception {e}");
                // Used as the version when the assembly version cannot be read, so the key is
                // always present.
                version = "1.0.5.0";
            }
            retVal.Add("source_version", version);
            retVal.Add("source_name", "DS Monitor");
            return retVal;
        }

        /// <summary>
        /// Retrieves motherboard data (id, name, uuid).
        /// </summary>
        /// <returns>A map containing the mainboard data.</returns>
        private static IDictionary<string, string> GetMotherboardData()
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            // Leaves out keys whose value is null or empty, so the number of mainboard keys can
            // vary from machine to machine.
            void AddIfNotNullOrEmpty(IDictionary<string, string> map, string key, string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    Logging.LogError($"Failed to retrieve {key}.");
                    return;
                }
                map[key] = value;
            }
            AddIfNotNullOrEmpty(retVal, "mb_id", WMICInfoProvider.GetIdentifyingNumber());
            AddIfNotNullOrEmpty(retVal, "mb_name", WMICInfoProvider.GetName());
            AddIfNotNullOrEmpty(retVal, "mb_vendor", WMICInfoProvider.GetVendor());
            AddIfNotNullOrEmpty(retVal, "mb_version", WMICInfoProvider.GetVersion());
            AddIfNotNullOrEmpty(retVal, "mb_uuid", WMICInfoProvider.GetUUID());
            return retVal;
        }

        /// <summary>
        /// Gathers all hard disk data (partition uuid, image version).
        /// </summary>
        /// <returns>A map containing all gathered disk data.</returns>
        private static IDictionary<string, string> GetHardDiskData()
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            string volumeUuid = GetVolumeUuid();
            if (!string.IsNullOrEmpty(volumeUuid))
            {
                retVal["hdd_part_uuid"] = volumeUuid;
            }

            string imageVersion = GetImageVersion();
            if (!string.IsNullOrEmpty(imageVersion))
            {
                retVal["hdd_image"] = imageVersion;
            }

            return retVal;
        }

        /// <summary>
        /// Retrieves volume UUID for the Windows volume (C:).
        /// </summary>
        /// <returns>Volume UUID as a string without the curly braces.</returns>
        private static string GetVolumeUuid()
        {
            string uuid;
            using (ManagedWmiProvider wmiProvider = new ManagedWmiProvider())
            {
                uuid = wmiProvider.GetVolumeUuidFromFixedHardDisk('C');
                if (string.IsNullOrEmpty(uuid))
                {
                    Logging.LogError("Could not get volume UUID for volume C:");
                    return null;
                }
            }

            // Without both braces the split below could not isolate the UUID.
            if (!uuid.Contains('{') || !uuid.Contains('}'))
            {
                Logging.LogError("Volume UUID has unexpected format.");
                return null;
            }

            // Example: "x{abc}y" splits into "x", "abc", "y"; only one brace pair gives 3 parts,
            // and the middle part is returned without braces.
            string[] segments = uuid.Split(new[] { '{', '}' });
            if (segments.Length != 3)
            {
                Logging.LogError("Volume UUID has unexpected format.");
                return null;
            }

            return segments[1];
        }

        /// <summary>
        /// Retrieves the image version (only the first line of "C:\\Imageversion.txt").
        /// </summary>
        /// <returns>The image version string.</returns>
        private static string GetImageVersion()
        {
            if (!File.Exists("C:\\Imageversion.txt"))
            {
                Logging.LogInfo("C:\\Imageversion.txt does not exist.");
                return null;
            }
            // We only need the first line.
            string imageVersion = null;
            try
            {
                // ReadLines reads lazily, so the break stops after the first line without loading
                // the whole file.
                foreach (string line in File.ReadLines("C:\\Imageversion.txt"))
                {
                    imageVersion = line;
                    break;
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return null;
            }
            if (string.IsNullOrEmpty(imageVersion))
            {
                Logging.LogError("The first line in C:\\Imageversion.txt is empty.");
                return null;
            }
            return imageVersion;
        }

        /// <summary>
        /// Retrieves monitor data (names, serial numbers, vendors).
        /// </summary>
        /// <returns>A map containing all gathered monitor data.</returns>
        private static IDictionary<string, string> GetMonitorData()
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            using (ManagedWmiProvider wmiProvider = new ManagedWmiProvider())
            {
                bool success = wmiProvider.GatherMonitorInformation();
                // When gathering fails, an empty map is returned; compared to cached data with
                // keys, this counts as a change.
                if (!success)
                {
                    Logging.LogError("Failed to retrieve information on monitors.");
                    return retVal;
                }

                string monitorNames = wmiProvider.GetMonitorNames();
                if (!string.IsNullOrEmpty(monitorNames))
                {
                    retVal["disp_name"] = monitorNames;
                }

                string monitorSerialNumbers = wmiProvider.GetMonitorSerialNumbers();
                if (!string.IsNullOrEmpty(monitorSerialNumbers))
                {
                    retVal["disp_sn"] = monitorSerialNumbers;
                }
                
                string monitorVendors = wmiProvider.GetMonitorVendors();
                if (!string.IsNullOrEmpty(monitorVendors))
                {
                    retVal["disp_vendor"] = monitorVendors;
                }
            }

            return retVal;
        }
        
        /// <summary>
        /// Retrieves network adapter data (MAC addresses of all network adapters).
        /// </summary>
        /// <returns>A map containing all PCI network adapter MAC addresses.</returns>
        private static IDictionary<string, string> GetNetworkAdapterData()
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            using (ManagedWmiProvider wmiProvider = new ManagedWmiProvider())
            {
                string pciNetworkAdaptersMacAddresses = wmiProvider.GetPciNetworkAdaptersMacAddresses();
                if (!string.IsNullOrEmpty(pciNetworkAdaptersMacAddresses))
                {
                    retVal["nic_mac"] = pciNetworkAdaptersMacAddresses;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Retrieves scan device data (in particular: electronic serial number (ph-ESN) of Primescan, Imlorix and Apollo).
        /// </summary>
        /// <returns>A map containing the gathered scan device data.</returns>
        private IDictionary<string, string> GetScanDeviceData()
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            bool success = false;
            try
            {
                // The native call may throw, for example when the DLL or an export is missing;
                // that is logged and the legacy path is tried.
                string primescanElectronicSerialNumber = GetElectronicSerialNumberOfPrimescan();
                if (!string.IsNullOrEmpty(primescanElectronicSerialNumber))
                {
                    retVal["cam_el_sn"] = primescanElectronicSerialNumber;
                    success = true;
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
            }
            if (!success)
            {
                // If the previous call failed try to get scanner id via legacy method.
                try
                {
                    string omnicamId = GetOmnicamIdentifiers();
                    if (!string.IsNullOrEmpty(omnicamId))
                    {
                        // The legacy value is expected to hold two comma-separated parts, MAC
                        // first and serial number second; any other count adds nothing.
                        string[] parts = omnicamId.Split(',');
                        if (parts.Length == 2)
                        {
                            retVal["cam_el_mac"] = parts[0];
                            retVal["cam_el_sn"] = parts[1];
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                }
            }
            
            return retVal;
        }

        /// <summary>
        /// Concatenates *all* gathered data into one map and returns it.
        /// </summary>
        /// <returns>A map containing *all* the data.</returns>
        private IDictionary<string, string> ConcatenateAllStoredData()
        {
            // Guards against calling before GetAssetIdentificationData has filled the maps; an
            // empty map is returned instead of throwing.
            if (MotherboardData == null || HardDiskData == null || MonitorData == null)
            {
                Logging.LogError("Attempted to concatenate data despite not having loaded it.");
                return new Dictionary<string, string>();
            }
            // Keys can repeat across the maps, so grouping keeps the first value seen, in the
            // concat order: source, mainboard, disk, monitor, network, scanner. Example: if both
            // mainboard and scanner data held "x", the mainboard value wins. NetworkAdapterData
            // and ScanDeviceData are not checked here and must already be non-null.
            return SourceData.Concat(MotherboardData).Concat(HardDiskData).Concat(MonitorData).Concat(NetworkAdapterData).Concat(ScanDeviceData).GroupBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.First().Value);
        }
        #endregion

        #region ManagedWmiProvider Class
        /// <summary>
        /// A class supposed to hold a native WMI Provider, in order to not repeatedly initialise WMI.
        /// </summary>
        private class ManagedWmiProvider : IDisposable
        {
            private IntPtr _nativeWmiProvider;
            private bool _disposed;

            [DllImport("WmiWrapper.dll")]
            private static extern IntPtr CreateWmiProvider(bool runningInClr);

            [DllImport("WmiWrapper.dll")]
            private static extern void DisposeWmiProvider(IntPtr wmiProvider);

            [DllImport("WmiWrapper.dll")]
            [return: MarshalAs(UnmanagedType.BStr)]
            private static extern string GetVolumeUuidFromFixedHardDisk(IntPtr wmiProvider,
                char driveLetter); // Returns null if something went wrong.

            [DllImport("WmiWrapper.dll")]
            private static extern bool GatherMonitorInformation(IntPtr wmiProvider);

            [DllImport("WmiWrapper.dll")]
            [return: MarshalAs(UnmanagedType.BStr)]
            private static extern string GetMonitorStatuses(IntPtr wmiProvider); // Returns null if something went wrong.

            [DllImport("WmiWrapper.dll")]
            [return: MarshalAs(UnmanagedType.BStr)]
            private static extern string GetMonitorNames(IntPtr wmiProvider); // Returns null if something went wrong.

            [DllImport("WmiWrapper.dll")]
            [return: MarshalAs(UnmanagedType.BStr)]
            private static extern string GetMonitorSerialNumbers(IntPtr wmiProvider); // Returns null if something went wrong.

            [DllImport("WmiWrapper.dll")]
            [return: MarshalAs(UnmanagedType.BStr)]
            private static extern string GetMonitorVendors(IntPtr wmiProvider); // Returns null if something went wrong.

            /// <summary>
            /// Returns MAC addresses of all attached PCI network adapters (separated by comma). For VM, this will usually mean
            /// that a USB network adapter will not be included in the results.
            /// </summary>
            [DllImport("WmiWrapper.dll")]
            [return: MarshalAs(UnmanagedType.BStr)]
            private static extern string GetPciNetworkAdaptersMacAddresses(IntPtr wmiProvider);

            /// <summary>
            /// Constructs a new ManagedWmiProvider.
            /// </summary>
            public ManagedWmiProvider()
            {
                //  if running in the CLR, then the appropriate bool is set to true to init COM appropriately
                try
                {
                    // Passes true so the native side sets up COM for a CLR caller. If this throws,
                    // the pointer stays IntPtr.Zero and later calls pass that on.
                    _nativeWmiProvider = CreateWmiProvider(true);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                }
            }

            /// <see cref="GetVolumeUuidFromFixedHardDisk"/>
            public string GetVolumeUuidFromFixedHardDisk(char driveLetter)
            {
                try
                {
                    return GetVolumeUuidFromFixedHardDisk(_nativeWmiProvider, driveLetter);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return null;
                }
            }

            public bool GatherMonitorInformation()
            {
                try
                {
                    return GatherMonitorInformation(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return false;
                }
            }

            public string GetMonitorStatuses()
            {
                try
                {
                    return GetMonitorStatuses(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return null;
                }
            }

            public string GetMonitorNames()
            {
                try
                {
                    return GetMonitorNames(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return null;
                }
            }

            public string GetMonitorSerialNumbers()
            {
                try
                {
                    return GetMonitorSerialNumbers(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return null;
                }
            }

            public string GetMonitorVendors()
            {
                try
                {
                    return GetMonitorVendors(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return null;
                }
            }

            public string GetPciNetworkAdaptersMacAddresses()
            {
                try
                {
                    return GetPciNetworkAdaptersMacAddresses(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                    return null;
                }
            }

            // Use C#~ destructor syntax for finalization code.
            // This destructor will run only if the Dispose method 
            // does not get called.
            ~ManagedWmiProvider()
            {
                // Do not re-create Dispose clean-up code here. 
                // Calling Dispose(false) is optimal in terms of 
                // readability and maintainability.
                Dispose(false);
            }

            // Implement IDisposable.
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            // IDisposable instances may not be disposed by clients so it is important to 
            // invoke Dispose in the destructor to clean up resources.
            protected virtual void Dispose(bool disposing)
            {
                // Makes Dispose idempotent, whether it is reached from Dispose() or from the
                // finalizer.
                if (_disposed) { return; }

                // Free all native resources held by our native WMI provider.
                try
                {
                    DisposeWmiProvider(_nativeWmiProvider);
                }
                catch (Exception e)
                {
                    Logging.LogError(e.Message);
                }
                // Zeroed so the handle is not used again once it is freed.
                _nativeWmiProvider = IntPtr.Zero;
                
                _disposed = true;
            }
        }
        #endregion
    }
}
