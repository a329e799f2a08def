// Stand-in for the IDE's Utilities.WPF assembly: the visual tree helper and the user's font choice
// that the wizard plug-in uses.
using System.Windows;
using System.Windows.Media;

namespace Utilities.WPF
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T, walking the visual tree and, where it ends, the logical
        /// tree; null when there is none.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child;
            while ((parent = (parent is Visual ? VisualTreeHelper.GetParent(parent) : null) ?? LogicalTreeHelper.GetParent(parent)) != null)
            {
                if (parent is T found)
                    return found;
            }
            return null;
        }
    }

    /// <summary>
    /// The font the user chose for the IDE's dialogs; unset until the IDE sets it.
    /// </summary>
    public static class FontStyleHelper
    {
        public static double customFontSize { get; set; }

        public static FontFamily customFontFamily { get; set; }

        public static bool hasCustomFontSize => customFontSize > 0;

        public static bool hasCustomFontFamily => customFontFamily != null;
    }
}
