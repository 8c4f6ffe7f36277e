// Stand-in for the ModernWpfUI package (not served here), written for this project:
// the control resources App.xaml merges, holding the keys the app's XAML looks up
// (AccentButtonStyle, SystemControlHighlightAccentBrush).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModernWpf
{
    public class XamlControlsResources : ResourceDictionary
    {
        public XamlControlsResources()
        {
            SolidColorBrush accent = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7));
            accent.Freeze();
            this["SystemControlHighlightAccentBrush"] = accent;

            Style accentButton = new Style(typeof(Button));
            accentButton.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightAccentBrush")));
            accentButton.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SystemControlHighlightAccentBrush")));
            accentButton.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            this["AccentButtonStyle"] = accentButton;
        }
    }
}
