/*
 * Toast variant that can be dismissed or muted: its template may offer an ignore button, an ignore
 * check box and a remind-me-later choice. A toast with neither an ignore button nor a combo box
 * closes on any left click. The ignore button closes the toast once and then unhooks itself.
 * Changing the remind-me-later selection also closes the toast. CommandAction closes the toast and
 * then hands it to the command handler of its CorrespondingService, if there is one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BranoTor.MonitoredServices;

namespace BranoTor.Toast
{
    [TemplatePart(Name = "PART_IgnoreButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_IgnoreCheckBox", Type = typeof(CheckBox))]
    class SiCIgnorableToast : SiCToast
    {

        #region Dependency Properties
        /// <summary>
        /// Plain property, not a dependency property; the ignore check box is made visible only
        /// when this is non-empty.
        /// </summary>
        public string IgnoreKey { get; set; }

        public int SelectedRemindMeLaterIndex
        {
            get => (int)GetValue(SelectedRemindMeLaterIndexProperty);
            set => SetValue(SelectedRemindMeLaterIndexProperty, value);
        }
        /// <summary>
        /// Defaults to -1, so the first real selection counts as a change and triggers the close
        /// callback.
        /// </summary>
        public static readonly DependencyProperty SelectedRemindMeLaterIndexProperty =
    DependencyProperty.Register("SelectedRemindMeLaterIndex", typeof(int), typeof(SiCToast),
        new FrameworkPropertyMetadata(-1, new PropertyChangedCallback(SelectedRemindMeLaterIndexPropertyChanged)));

        /// <summary>
        /// Any change of the selected index closes the toast, whatever value was chosen.
        /// </summary>
        private static void SelectedRemindMeLaterIndexPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var toast = sender as SiCToast;
            toast.Close();
        }


        public bool HasIgnoreButton
        {
            get => (bool)GetValue(HasIgnoreButtonProperty);
            set => SetValue(HasIgnoreButtonProperty, value);
        }
        public static readonly DependencyProperty HasIgnoreButtonProperty =
            DependencyProperty.Register("HasIgnoreButton", typeof(bool), typeof(SiCToast),
                new FrameworkPropertyMetadata(false));

        public bool HasIgnoreComboBox
        {
            get => (bool)GetValue(HasIgnoreComboBoxProperty);
            set => SetValue(HasIgnoreComboBoxProperty, value);
        }
        public static readonly DependencyProperty HasIgnoreComboBoxProperty =
            DependencyProperty.Register("HasIgnoreComboBox", typeof(bool), typeof(SiCToast),
                new FrameworkPropertyMetadata(false));


        public string IgnoreText
        {
            get => (string)GetValue(IgnoreTextProperty);
            set => SetValue(IgnoreTextProperty, value);
        }
        public static readonly DependencyProperty IgnoreTextProperty =
            DependencyProperty.Register("IgnoreText", typeof(string), typeof(SiCToast),
                new FrameworkPropertyMetadata(string.Empty));

        public bool IgnoreThisMessage
        {
            get => (bool)GetValue(IgnoreThisMessageProperty);
            set => SetValue(IgnoreThisMessageProperty, value);
        }
        /// <summary>
        /// This class only stores the flag; nothing here reads it.
        /// </summary>
        public static readonly DependencyProperty IgnoreThisMessageProperty =
            DependencyProperty.Register("IgnoreThisMessage", typeof(bool), typeof(SiCToast), new FrameworkPropertyMetadata(false));
        #endregion

        #region Command Handling

        private SiControls.Commands.SiCRelayCommand _commandAction;

        /// <summary>
        /// Created on first access and then reused, so bindings always see the same command
        /// instance.
        /// </summary>
        public SiControls.Commands.SiCRelayCommand CommandAction
        {
            get
            {
                if (_commandAction == null)
                {
                    _commandAction = new SiControls.Commands.SiCRelayCommand(ExecuteCommandAction, CanExecuteCommandAction);
                }
                return _commandAction;
            }
        }
        protected virtual void ExecuteCommandAction(object parameter)
        {
            // Closing comes first, so the toast is already marked IsClosing when the service
            // handler runs with this toast as its argument.
            Close();
            if (CorrespondingService?.CommandAction != null)
                CorrespondingService.CommandAction.ExecuteHandler(this);
        }


        protected bool CanExecuteCommandAction(object parameter)
        {
            // Always executable, so the bound control is never disabled by this command.
            return true;
        }

        #endregion

        static SiCIgnorableToast()
        {
            // Points the default style key at this type, so WPF looks up the SiCIgnorableToast
            // style rather than the base style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SiCIgnorableToast), new FrameworkPropertyMetadata(typeof(SiCIgnorableToast)));
        }

        #region Overrides

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Without ignore controls, the whole toast acts as a close surface. With either
            // control present, a click on the body leaves the toast open.
            if (!HasIgnoreButton && !HasIgnoreComboBox)
            {
                MouseLeftButtonDown += new MouseButtonEventHandler(
                    (sender, args) =>
                    {
                        (sender as SiCToast)?.Close();
                    });
            }

            // Looking for other parts
            var ignoreButton = GetTemplateChild("PART_IgnoreButton") as Button;
            if (ignoreButton != null)
            {
                ignoreButton.Click += OnCloseButtonOnClick;
            }

            var ignoreCheckBox = GetTemplateChild("PART_IgnoreCheckBox") as CheckBox;
            // Both conditions must hold; otherwise the check box keeps whatever visibility its
            // template gives it.
            if (ignoreCheckBox != null && !string.IsNullOrEmpty(IgnoreKey))
            {
                ignoreCheckBox.Visibility = Visibility.Visible;
            }
        }

        private void OnCloseButtonOnClick(object sender, RoutedEventArgs args)
        {
            var button = sender as Button;
            if (button != null)
            {
                // Unsubscribing first means a second click cannot queue another close; Close also
                // ignores repeat calls through IsClosing.
                button.Click -= OnCloseButtonOnClick;
                Close();
            }
        }

        #endregion
    }
}
