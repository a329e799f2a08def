// Stand-in for the IDE's WPFUtilities assembly: the skin setter and the dialog size settings that
// the wizard plug-in uses.
using System.Windows;

namespace WPFUtilities
{
    public static class ThemeHelper
    {
        /// <summary>
        /// The skin name, inherited by every element below the one it is set on.
        /// </summary>
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached("Theme", typeof(string), typeof(ThemeHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetTheme(FrameworkElement element, string skin)
        {
            element.SetValue(ThemeProperty, skin);
        }
    }
}

namespace WPFUtilities.Properties
{
    /// <summary>
    /// Sizes of the IDE's dialogs, with the IDE's defaults.
    /// </summary>
    public sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public double DialogFontSize { get; set; } = 12;

        public double ButtonsWidth { get; set; } = 90;

        public double ButtonsHeight { get; set; } = 26;
    }
}
