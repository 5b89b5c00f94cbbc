// Stand-in for SiControls.CustomControls.SiCModalWindow of the maker's WPF control library (not
// available): only the members BranoTor calls. Its look is in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace SiControls.CustomControls
{
    /// <summary>
    /// A window with an optional header (title and close button) around its sized content.
    /// </summary>
    public class SiCModalWindow : Window
    {
        public static readonly DependencyProperty HasHeaderProperty = DependencyProperty.Register(nameof(HasHeader), typeof(bool), typeof(SiCModalWindow), new PropertyMetadata(true));
        public static readonly DependencyProperty HasCloseButtonProperty = DependencyProperty.Register(nameof(HasCloseButton), typeof(bool), typeof(SiCModalWindow), new PropertyMetadata(true));
        public static readonly DependencyProperty ContentWidthProperty = DependencyProperty.Register(nameof(ContentWidth), typeof(double), typeof(SiCModalWindow), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register(nameof(ContentHeight), typeof(double), typeof(SiCModalWindow), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty ContentMarginProperty = DependencyProperty.Register(nameof(ContentMargin), typeof(Thickness), typeof(SiCModalWindow), new PropertyMetadata(new Thickness(8)));
        public static readonly DependencyProperty ContentPaddingProperty = DependencyProperty.Register(nameof(ContentPadding), typeof(Thickness), typeof(SiCModalWindow), new PropertyMetadata(new Thickness(8)));

        static SiCModalWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SiCModalWindow), new FrameworkPropertyMetadata(typeof(SiCModalWindow)));
        }

        public SiCModalWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
        }

        public bool HasHeader { get => (bool)GetValue(HasHeaderProperty); set => SetValue(HasHeaderProperty, value); }
        public bool HasCloseButton { get => (bool)GetValue(HasCloseButtonProperty); set => SetValue(HasCloseButtonProperty, value); }
        public double ContentWidth { get => (double)GetValue(ContentWidthProperty); set => SetValue(ContentWidthProperty, value); }
        public double ContentHeight { get => (double)GetValue(ContentHeightProperty); set => SetValue(ContentHeightProperty, value); }
        public Thickness ContentMargin { get => (Thickness)GetValue(ContentMarginProperty); set => SetValue(ContentMarginProperty, value); }
        public Thickness ContentPadding { get => (Thickness)GetValue(ContentPaddingProperty); set => SetValue(ContentPaddingProperty, value); }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_CloseButton") is ButtonBase closeButton)
            {
                closeButton.Click += (sender, e) => Close();
            }
        }
    }
}
