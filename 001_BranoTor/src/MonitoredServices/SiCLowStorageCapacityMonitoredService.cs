/*
 * Monitored service for low storage capacity. It enables its command and sets a localized toast
 * label. After each status update it collects drive names from the element descriptions. Running
 * its command brings up the main window and opens a free-disk-space dialog. It keeps that dialog
 * so a second one is not opened while it is visible, and CloseDialogWindow closes it.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Windows;
using VelbeTra;
using SiControls.CustomControls;
using BranoTor.Controls;
using SharedUtility;
using SharedBase;

namespace BranoTor.MonitoredServices
{
    public class SiCLowStorageCapacityMonitoredService : SiCMonitoredService
    {

        /// <summary>
        /// Kept out of the JSON form; it is built locally from the element descriptions.
        /// </summary>
        [JsonIgnore]
        public List<string> DriveNames { get; private set; }

        [JsonIgnore]
        public SiCModalWindow DialogWindow { get; private set; }

        public SiCLowStorageCapacityMonitoredService()
            : base((int)SiEServiceType.LowStorageCapacity)
        {
            this.DriveNames = new List<string>();
            this.HasCommand = true;
            this.ToastCommandName = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_LowStorageCapacityCommand");
        }

        public override void UpdateStatus(SiCMonitoredService newServiceStatus)
        {
            // The base call runs first, so MonitoredElements already holds the new elements when
            // they are scanned.
            base.UpdateStatus(newServiceStatus);

            foreach (var monitoredElement in MonitoredElements)
            {
                // The text before the first colon is the drive name, e.g. "C: 3 GB free" gives
                // "C". Descriptions without a colon are skipped. No code here removes names, so
                // drives seen in earlier updates stay in the list.
                var driveDescription = monitoredElement.Description.Split(':');

                if(driveDescription.Length > 1 && !this.DriveNames.Contains(driveDescription[0]))
                {
                    this.DriveNames.Add(driveDescription[0]);
                }
            }
        }

        protected override void ExecuteCommandAction(object parameter)
        {
            Logging.LogInfo("Executing Command for " + ServiceName + " (FreeDiskSpaceDialog)");

            // A hidden main window is shown again before the dialog is created.
            if (!Application.Current.MainWindow.IsVisible) Application.Current.MainWindow.Show();

            // A dialog that is still open is kept, so a repeated call opens no second one.
            if (this.DialogWindow != null && this.DialogWindow.IsVisible)
                return;
            // A new dialog replaces the reference to any earlier one that is no longer visible.
            this.DialogWindow = new SiCModalWindow()
            {
                Title = VelbeTra.VelbeTraWrapper.GetStringResource("String_IDS_FreeDiskSpaceDialogTitle").ToUpper(),
                Content = new DSFreeDiskSpaceDialog(),
                Width = 1100,
                Height = 1000,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            this.DialogWindow.Show();
        }
        /// <summary>
        /// Closes the dialog, whether or not it has the focus, and clears the reference.
        /// </summary>
        public void CloseDialogWindow()
        {
            // The null check makes repeated calls do nothing once the dialog has been closed here.
            if(this.DialogWindow != null)
            {
                this.DialogWindow.Close();
                this.DialogWindow = null;
            }
        }
    }
}
