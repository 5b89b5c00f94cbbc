/*
 * View model for the main window and its tray commands. Show, hide, minimize and exit act on
 * Application.Current.MainWindow, and two static commands forward PDF export and the reset of
 * ignored notifications. It also tracks the screen's DPI scale: HandleDpiChange only records new
 * factors, and HandleDragMoveStopped applies them to EffectiveWidth and EffectiveHeight, raising
 * PropertyChanged so that bound sizes update. The window's code-behind calls these two methods on
 * DpiChanged and MouseUp, so a resize happens only after a recorded change.
 */
using BranoTor.Toast;
using SiControls.Commands;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace BranoTor.ViewModels
{
    public class SiCWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Base size, which HandleDragMoveStopped divides by the DPI factors.
        /// </summary>
        private const double _defaultWidth = 820d;
        private const double _defaultHeight = 820d;

        private double _effectiveWidth = _defaultWidth;
        private double _effectiveHeight = _defaultHeight;
        /// <summary>
        /// The handlers are static, so these commands need no instance state and can be created in
        /// the initializer.
        /// </summary>
        public SiCRelayCommand SaveToPDFCommand { get; } = new SiCRelayCommand(DoSaveToPDFCommand);
        public SiCRelayCommand ResetIgnoresCommand { get; } = new SiCRelayCommand(DoResetIgnoresCommand);

        private SiCRelayCommand _showWindowCommand;
        private SiCRelayCommand _exitCommand;
        private SiCRelayCommand _hideWindowCommand;
        private SiCRelayCommand _minimizeWindowCommand;
        /// <summary>
        /// Set after the first Show; later show requests only change Visibility, because the window
        /// has already been shown once.
        /// </summary>
        private bool WindowShown { get; set; }
        public SiCRelayCommand ShowWindowCommand
        {
            get
            {
                if (_showWindowCommand == null)
                {
                    // Created lazily on first access and cached, like the other window commands.
                    _showWindowCommand = new SiCRelayCommand(param => this.DoShowWindowCommand(param), param => this.CanDoShowWindowCommand(param));
                }
                return _showWindowCommand;
            }
        }

        private void DoShowWindowCommand(object obj)
        {
            var window = global::System.Windows.Application.Current.MainWindow;
            // The first request opens the window with Show; later ones make the hidden window
            // visible again. Both paths end by activating it.
            if(WindowShown){
				window.Visibility = Visibility.Visible;
			}else{
				window.Show();
				WindowShown = true;
			}
			window.Activate();
		}
        private bool CanDoShowWindowCommand(object obj)
        {
            // Enabled only while the main window is not the active window.
            return !global::System.Windows.Application.Current.MainWindow.IsActive;
        }

        public SiCRelayCommand ExitCommand
        {
            get
            {
                if (_exitCommand == null)
                {
                    _exitCommand = new SiCRelayCommand(param => this.DoExitCommand(param));
                }
                return _exitCommand;
            }
        }

        private void DoExitCommand(object obj)
        {
            // Shuts down the whole application, not just the window.
            global::System.Windows.Application.Current.Shutdown();
        }

        public SiCRelayCommand HideWindowCommand
        {
            get
            {
                if (_hideWindowCommand == null)
                {
                    _hideWindowCommand = new SiCRelayCommand(param => this.DoHideWindowCommand(param), param => this.CanDoHideWindowCommand(param));
                }
                return _hideWindowCommand;
            }
        }

        private void DoHideWindowCommand(object obj)
        {
			// Hidden rather than closed, so the window and its state survive until the next show
			// command.
			global::System.Windows.Application.Current.MainWindow.Visibility = Visibility.Hidden;
			SharedUtility.Logging.LogInfo("GUI Closed");
        }
        private bool CanDoHideWindowCommand(object obj)
        {
            // Enabled only while the window is visible.
            return global::System.Windows.Application.Current.MainWindow.IsVisible;
        }

        public SiCRelayCommand MinimizeWindowCommand
        {
            get
            {
                if (_minimizeWindowCommand == null)
                {
                    _minimizeWindowCommand = new SiCRelayCommand(param => this.DoMinimizeWindowCommand(param), param => this.CanMinimizeWindowCommand(param));
                }
                return _minimizeWindowCommand;
            }
        }

        private void DoMinimizeWindowCommand(object obj)
        {
			global::System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
		}
		private bool CanMinimizeWindowCommand(object obj)
        {
            // Needs the window to be visible and not already minimized.
            return global::System.Windows.Application.Current.MainWindow.IsVisible && (global::System.Windows.Application.Current.MainWindow.WindowState != WindowState.Minimized);
        }

        /// <summary>
        /// Does nothing if the current application is not an App.
        /// </summary>
        private static void DoSaveToPDFCommand(object d)
        {
            (global::System.Windows.Application.Current as App)?.SavePDF();
        }

        private static void DoResetIgnoresCommand(object d)
        {
            SiCToastManager.Instance.ResetIgnoredNotifications();
        }

        /// <summary>
        /// Set when new DPI factors arrive and cleared once the size has been recomputed on
        /// mouse-up.
        /// </summary>
        private bool DpiFactorsUpdated { get; set; }
        /// <summary>
        /// Starts at (1, 1), meaning 100 percent scaling.
        /// </summary>
        private Point DpiFactors { get; set; } = new Point(1,1);
        public double EffectiveWidth 
        { 
            get 
            { 
                return _effectiveWidth; 
            }
            set 
            { 
                // Setting an equal value raises no PropertyChanged.
                if (_effectiveWidth != value)
                {
                    _effectiveWidth = value;
                    OnPropertyChanged(nameof(EffectiveWidth));
                }
            }
        }
        public double EffectiveHeight
        {
            get 
            { 
                return _effectiveHeight; 
            }
            set 
            { 
                if (_effectiveHeight != value)
                {
                    _effectiveHeight = value;
                    OnPropertyChanged(nameof(EffectiveHeight));
                }
            }
        }
        public void HandleDpiChange(Visual view)
        {
            Point dpiFactors = CalculateHostScreenDpiFactors(view);

            // Point equality compares both X and Y, so a change on either axis counts as a change.
            if (dpiFactors == DpiFactors)
            {
                // Nothing more to do in a no-change scenario
                return;
            }

            DpiFactors = dpiFactors;
            DpiFactorsUpdated = true;
        }

        public void HandleDragMoveStopped()
        {
            if (!DpiFactorsUpdated)
            {
                return;
            }

            // For example, at 150 percent scaling DpiFactors is (1.5, 1.5), giving 820 / 1.5 ≈
            // 546.67 for both width and height; back at 100 percent, both return to 820.
            EffectiveWidth = _defaultWidth / DpiFactors.X;
            EffectiveHeight = _defaultHeight / DpiFactors.Y;
            DpiFactorsUpdated = false;
        }

        private static Point CalculateHostScreenDpiFactors(Visual visual)
        {
            if (visual == null)
            {
                return new Point(1, 1);
            }

            var source = PresentationSource.FromVisual(visual);

            // M11 and M22 of TransformToDevice are the horizontal and vertical scale to device
            // pixels; a missing source or composition target falls back to 1.0.
            double xScale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double yScale = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

            return new Point(xScale, yScale);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
