/*
 * Shows one monitored service as a list row with an info popup. Pressing the info toggle refreshes
 * the service's last-update text, opens the popup and starts a one-second timer that keeps
 * refreshing it on the UI thread. A mouse press or focus loss in the main window, or a wheel turn
 * over its service list, closes the popup and stops the timer. Handlers are wired in
 * OnApplyTemplate, removed on Unloaded and wired again on the next Loaded.
 */
using BranoTor.MonitoredServices;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace BranoTor.Controls
{
    [TemplatePart(Name = TemplatePartInfoIcon, Type = typeof(Button))]
    [TemplatePart(Name = TemplatePartPopup, Type = typeof(Popup))]
    [TemplatePart(Name = TemplatePartElements, Type = typeof(ListBox))]
    public class DSServiceControl : ListBoxItem
    {
        private const string TemplatePartInfoIcon = "PART_InfoButton";
        private const string TemplatePartPopup = "PART_Popup";
        private const string TemplatePartElements = "PART_Elements";
        private const string TemplatePartPopupButton = "PART_PopupButton";

        private ToggleButton? _infoButton;
        private Popup? _popup;
        private Button? _popupButton;
        private ListBox? _elements;
        private Timer? _updateTimer;
        /// <summary>
        /// True from Unloaded until OnApplyTemplate runs again.
        /// </summary>
        private bool _isUnwired;

        public DSServiceControl()
        {
            // Unloaded unwires the handlers and Loaded wires them again, so a row that is unloaded
            // and loaded again without its template being reapplied keeps its popup working.
            Loaded += DSServiceControl_Loaded;
            Unloaded += DSServiceControl_Unloaded;
        }

        /// <summary>
        /// OnApplyTemplate wires the handlers, so only a load that follows an Unloaded wires them
        /// again.
        /// </summary>
        private void DSServiceControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isUnwired)
            {
                OnApplyTemplate();
            }
        }

        private void DSServiceControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Every row subscribes to the shared main window, so an unloaded row must drop these
            // handlers or that window keeps it alive and keeps calling it.
            _isUnwired = true;
            var window = Application.Current?.MainWindow;
            if (window != null)
            {
                window.PreviewMouseDown -= OnPopUpCloseEventCondition;
                window.LostKeyboardFocus -= OnPopUpCloseEventCondition;
                if (window is MainWindow mainWindow)
                {
                    mainWindow.ServiceListBox.PreviewMouseWheel -= OnPopUpCloseEventCondition;
                }
            }
            if (_infoButton != null)
            {
                _infoButton.Click -= InfoButton_Click;
            }
            if (_elements != null)
            {
                _elements.PreviewMouseWheel -= HandlePreviewMouseWheel;
            }
            if (_popupButton != null)
            {
                _popupButton.PreviewMouseLeftButtonDown -= PopupButton_PreviewMouseLeftButtonDown;
            }
            if (_updateTimer != null)
            {
                _updateTimer.Stop();
                _updateTimer.Elapsed -= OnUpdateTimerElapsed;
            }
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Marking the wheel handled stops the inner list from scrolling itself. It is then
                // raised again as a bubbling MouseWheel event on the sender's logical parent so an
                // outer scroll area moves instead. It is dropped if that parent is null or not a
                // UIElement.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };
                if (((Control)sender)?.Parent is UIElement parent)
                    parent.RaiseEvent(eventArg);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Only a ToggleButton in the info slot is picked up; any other type leaves _infoButton
            // null and no Click handler is attached.
            _infoButton = GetTemplateChild(TemplatePartInfoIcon) as ToggleButton;
            _popup = GetTemplateChild(TemplatePartPopup) as Popup;
            _elements = GetTemplateChild(TemplatePartElements) as ListBox;
            _popupButton = GetTemplateChild(TemplatePartPopupButton) as Button;
            // A new timer is made on every call, including the calls from Loaded after an
            // Unloaded, where the previous timer was stopped and unhooked.
            _updateTimer = new Timer(1000);
            _updateTimer.Elapsed += OnUpdateTimerElapsed;
            _isUnwired = false;

            var window = Application.Current?.MainWindow;
            if (window != null)
            {
                window.PreviewMouseDown += OnPopUpCloseEventCondition;
                window.LostKeyboardFocus += OnPopUpCloseEventCondition;
                if (window is MainWindow mainWindow)
                {
                    mainWindow.ServiceListBox.PreviewMouseWheel += OnPopUpCloseEventCondition;
                }
            }

            if (_infoButton != null)
            {
                _infoButton.Click += InfoButton_Click;
            }
            if (_elements != null)
            {
                _elements.PreviewMouseWheel += HandlePreviewMouseWheel;
            }

            if (_popupButton != null)
            {
                _popupButton.PreviewMouseLeftButtonDown += PopupButton_PreviewMouseLeftButtonDown;
            }
        }

        private void OnUpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the refresh is queued
            // to the control's dispatcher because DataContext and the bound text belong to the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(UpdateLastUpdatedText));
        }

        public void UpdateLastUpdatedText()
        {
            // A DataContext of another type throws InvalidCastException here, while null is passed
            // over by the null-conditional call.
            var service = (SiCMonitoredService)DataContext;
            service?.UpdateLastUpdateText();
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_popup != null)
            {
                UpdateLastUpdatedText();
                _popup.IsOpen = true;
                if (_updateTimer != null)
                {
                    _updateTimer.Start();
                }
            }
        }

        private void PopupButton_PreviewMouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // Runs on the press, before the button's own click handling, and expects the
            // DataContext to be a SiCMonitoredService; the command gets null as its parameter.
            var service = (SiCMonitoredService)DataContext;
            service.PopupCommandAction.Execute(null);
        }

        /// <summary>
        /// One handler serves the mouse-down, focus-loss and wheel events because each argument
        /// type derives from EventArgs. LostKeyboardFocus bubbles, so focus moving between elements
        /// inside the window also closes the popup. Every row listens to the same window, so one
        /// press closes the popups of all rows.
        /// </summary>
        private void OnPopUpCloseEventCondition(object sender, EventArgs e)
        {
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
            if (_infoButton != null)
            {
                _infoButton.IsChecked = false;
            }
            if (_updateTimer != null)
            {
                _updateTimer.Stop();
            }
        }
    }
}
