using BranoTor.Managers;
using BranoTor.MonitoredServices;
using SharedBase;
using System.Linq;
using System.Windows.Controls;
using static VelbeTra.VelbeTraWrapper;

namespace BranoTor.Controls
{
    /// <summary>
    /// Content of the BrideLin login window: user name, password and region, handed to the
    /// service's Login, which closes the window when it is done.
    /// </summary>
    public class BrideLinLoginDialog : UserControl
    {
        private readonly TextBox _userName = new TextBox();
        private readonly PasswordBox _password = new PasswordBox();
        private readonly ComboBox _region = new ComboBox();

        /// <summary>
        /// Switched off by the service while its login request runs.
        /// </summary>
        public bool AcceptsInput
        {
            get => IsEnabled;
            set => IsEnabled = value;
        }

        public BrideLinLoginDialog()
        {
            SiCBrideLinMonitoredService service = SiCServicesMonitorManager.Instance.GetServiceByType((int)SiEServiceType.BrideLin) as SiCBrideLinMonitoredService;
            var regions = service?.Configurations.Select(configuration => configuration.Region).ToList();
            _region.ItemsSource = regions;
            // The last region used is preselected, else the server's default.
            _region.SelectedItem = regions?.Contains(service.LastRegion) == true ? service.LastRegion : service?.DefaultRegion;

            var loginButton = new Button { Content = GetStringResource("String_IDS_BrideLinLogIn"), IsDefault = true };
            loginButton.Click += (sender, args) => service?.Login(_userName.Text, _password.Password, _region.SelectedItem as string);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = GetStringResource("String_IDS_BrideLinLoginWindowUserName") });
            panel.Children.Add(_userName);
            panel.Children.Add(new TextBlock { Text = GetStringResource("String_IDS_BrideLinLoginWindowPassword") });
            panel.Children.Add(_password);
            panel.Children.Add(new TextBlock { Text = GetStringResource("String_IDS_BrideLinLoginWindowRegion") });
            panel.Children.Add(_region);
            panel.Children.Add(loginButton);
            Content = panel;
        }
    }
}
