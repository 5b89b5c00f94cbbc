using BranoTor.Managers;
using BranoTor.MonitoredServices;
using SharedBase;
using System.Windows.Controls;
using static VelbeTra.VelbeTraWrapper;

namespace BranoTor.Controls
{
    /// <summary>
    /// Content of the device rename window: the service's SetDeviceName renames the device and
    /// closes the window on success.
    /// </summary>
    public class BrideLinRenameDialog : UserControl
    {
        public BrideLinRenameDialog(string deviceName)
        {
            var nameBox = new TextBox { Text = deviceName ?? string.Empty };
            var renameButton = new Button { Content = GetStringResource("String_IDS_BrideLinRenameWindowTitle"), IsDefault = true };
            // The service is looked up at click time, not when the dialog is built.
            renameButton.Click += async (sender, args) =>
            {
                var service = SiCServicesMonitorManager.Instance.GetServiceByType((int)SiEServiceType.BrideLin) as SiCBrideLinMonitoredService;
                if (service != null)
                {
                    // Surrounding spaces are trimmed before sending; an empty name is passed on as
                    // it is.
                    await service.SetDeviceName(nameBox.Text.Trim());
                }
            };

            var panel = new StackPanel();
            panel.Children.Add(nameBox);
            panel.Children.Add(renameButton);
            Content = panel;
        }
    }
}
