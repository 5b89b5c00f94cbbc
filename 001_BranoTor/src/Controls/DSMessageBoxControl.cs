/*
 * Defines a message-box control whose content comes entirely from dependency properties: title,
 * message, icon, a progress value with its maximum and description, an optional named command, and
 * a cancel flag. It has no behaviour of its own. The static constructor makes a theme style keyed
 * by this type supply the visuals, and those visuals bind to these properties.
 */
using SiControls.Commands;
using System.Windows;
using System.Windows.Controls;

namespace BranoTor.Controls
{
    public class DSMessageBoxControl : Control
    {
        /// <summary>
        /// Invalid is the enum's zero value, so default(Icons) is Invalid, while IconProperty
        /// defaults to Default.
        /// </summary>
        public enum Icons
        {
            Invalid,
            Default,
            Info,
            Warning,
            Error,
            Delete,
            Wait
        }

        public DSMessageBoxControl()
        {
        }

        #region Dependency Properties
        /// <summary>
        /// Each registered name matches its CLR wrapper, because XAML and bindings set the value
        /// through the dependency property by that name and skip the wrapper. The string properties
        /// default to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(DSMessageBoxControl), new PropertyMetadata(string.Empty));
        public string Title { 
            get => (string)GetValue(TitleProperty); 
            set => SetValue(TitleProperty, value);
        }

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(DSMessageBoxControl), new PropertyMetadata(string.Empty));
        public string Message { 
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(Icons), typeof(DSMessageBoxControl), new PropertyMetadata(Icons.Default));
        public Icons Icon { 
            get => (Icons) GetValue(IconProperty); 
            set => SetValue(IconProperty, value);
        }

        static DSMessageBoxControl()
        {
            // Without this override the control would keep the base Control default style key and
            // get no template of its own to render.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DSMessageBoxControl), new FrameworkPropertyMetadata(typeof(DSMessageBoxControl)));
        }

        /// <summary>
        /// Progress and MaxProgress both start at 0, and no coercion here keeps Progress within
        /// 0..MaxProgress.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(DSMessageBoxControl), new PropertyMetadata(0));
        public int Progress { get => (int)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

        public static readonly DependencyProperty MaxProgressProperty = DependencyProperty.Register("MaxProgress", typeof(int), typeof(DSMessageBoxControl), new PropertyMetadata(0));
        public int MaxProgress { get => (int)GetValue(MaxProgressProperty); set => SetValue(MaxProgressProperty, value); }

        public static readonly DependencyProperty ProgressDescriptionProperty = DependencyProperty.Register("ProgressDescription", typeof(string), typeof(DSMessageBoxControl), new PropertyMetadata(string.Empty));
        public string ProgressDescription { get => (string)GetValue(ProgressDescriptionProperty); set => SetValue(ProgressDescriptionProperty, value); }

        public static readonly DependencyProperty CanProgressProperty = DependencyProperty.Register("CanProgress", typeof(bool), typeof(DSMessageBoxControl), new PropertyMetadata(false));
        public bool CanProgress { get => (bool)GetValue(CanProgressProperty); set => SetValue(CanProgressProperty, value); }

        public static readonly DependencyProperty CommandNameProperty = DependencyProperty.Register("CommandName", typeof(string), typeof(DSMessageBoxControl), new PropertyMetadata(string.Empty));
        public string CommandName { get => (string)GetValue(CommandNameProperty); set => SetValue(CommandNameProperty, value); }

        /// <summary>
        /// Defaults to null, so no command is attached until one is set; CommandName is a separate
        /// string and is not checked against it here.
        /// </summary>
        public static readonly DependencyProperty CommandActionProperty = DependencyProperty.Register("CommandAction", typeof(SiCRelayCommand), typeof(DSMessageBoxControl), new PropertyMetadata(null));
        public SiCRelayCommand CommandAction { get => (SiCRelayCommand)GetValue(CommandActionProperty); set => SetValue(CommandActionProperty, value); }

        /// <summary>
        /// Starts true, unlike CanProgress, so a box is cancellable unless a caller sets this to
        /// false.
        /// </summary>
        public static readonly DependencyProperty CancellableProperty = DependencyProperty.Register("Cancellable", typeof(bool), typeof(DSMessageBoxControl), new PropertyMetadata(true));
        public bool Cancellable { get => (bool)GetValue(CancellableProperty); set => SetValue(CancellableProperty, value); }
        #endregion
    }
}
