// Stand-in for the ModernWpfUI package (not served here), written for this project:
// WindowHelper.UseModernWindowStyle. A window that sets it takes its background and text
// colours from the current theme's palette (see ThemeResources).
using System.Windows;
using System.Windows.Controls;

namespace ModernWpf.Controls
{
    public static class WindowHelper
    {
        public static readonly DependencyProperty UseModernWindowStyleProperty = DependencyProperty.RegisterAttached(
            "UseModernWindowStyle", typeof(bool), typeof(WindowHelper), new PropertyMetadata(false, OnUseModernWindowStyleChanged));

        public static bool GetUseModernWindowStyle(Window window)
        {
            return (bool)window.GetValue(UseModernWindowStyleProperty);
        }

        public static void SetUseModernWindowStyle(Window window, bool value)
        {
            window.SetValue(UseModernWindowStyleProperty, value);
        }

        private static void OnUseModernWindowStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Window window)
            {
                if ((bool)e.NewValue)
                {
                    window.SetResourceReference(Control.BackgroundProperty, SystemColors.WindowBrushKey);
                    window.SetResourceReference(Control.ForegroundProperty, SystemColors.WindowTextBrushKey);
                }
                else
                {
                    window.ClearValue(Control.BackgroundProperty);
                    window.ClearValue(Control.ForegroundProperty);
                }
            }
        }
    }
}
