// Stand-in for SiControls.SiCThemeSettings of the maker's WPF control library (not available):
// only the members BranoTor calls. The theme is a pair of brushes in the application resources.
using System.Windows;
using System.Windows.Media;

namespace SiControls
{
    public enum EColorSchemes
    {
        Dark,
        Bright
    }

    public enum EControlStyle
    {
        Dot
    }

    public static class SiCThemeSettings
    {
        public const string BackgroundBrushKey = "SiC_Background";
        public const string ForegroundBrushKey = "SiC_Foreground";

        public static EColorSchemes ColorScheme { get; private set; }

        public static EControlStyle ControlStyle { get; private set; }

        /// <summary>
        /// Stores the selection and puts the scheme's brushes into the application resources.
        /// </summary>
        public static void SelectTheme(EColorSchemes colorScheme, EControlStyle controlStyle)
        {
            ColorScheme = colorScheme;
            ControlStyle = controlStyle;
            var dark = colorScheme == EColorSchemes.Dark;
            var resources = Application.Current?.Resources;
            if (resources != null)
            {
                resources[BackgroundBrushKey] = new SolidColorBrush(dark ? Color.FromRgb(0x2D, 0x2D, 0x30) : Colors.White);
                resources[ForegroundBrushKey] = new SolidColorBrush(dark ? Colors.White : Colors.Black);
            }
        }
    }
}
