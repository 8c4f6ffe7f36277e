// Stand-in for the ModernWpfUI package (not served here), written for this project:
// the theme dictionary App.xaml merges. It holds the palette of the current ApplicationTheme
// (Dark overrides the system colours the stock WPF control styles read) and, when App.xaml
// gives them, the app's own "Light"/"Dark" entries of ThemeDictionaries.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModernWpf
{
    public class ThemeResources : ResourceDictionary, ISupportInitialize
    {
        private ResourceDictionary palette;
        private ResourceDictionary appDictionary;

        public ThemeResources()
        {
            ThemeManager.Register(this);
            Apply(ThemeManager.Current.ApplicationTheme);
        }

        /// <summary>The app's own theme brushes, keyed "Light" and "Dark".</summary>
        public ResourceDictionary ThemeDictionaries { get; } = new ResourceDictionary();

        void ISupportInitialize.BeginInit()
        {
            BeginInit();
        }

        void ISupportInitialize.EndInit()
        {
            EndInit();
            Apply(ThemeManager.Current.ApplicationTheme);
        }

        internal void Apply(ApplicationTheme theme)
        {
            if (palette != null)
            {
                MergedDictionaries.Remove(palette);
            }
            if (appDictionary != null)
            {
                MergedDictionaries.Remove(appDictionary);
            }

            palette = theme == ApplicationTheme.Dark ? CreateDarkPalette() : new ResourceDictionary();
            MergedDictionaries.Add(palette);

            appDictionary = ThemeDictionaries[theme.ToString()] as ResourceDictionary;
            if (appDictionary != null)
            {
                MergedDictionaries.Add(appDictionary);
            }
        }

        private static ResourceDictionary CreateDarkPalette()
        {
            ResourceDictionary dark = new ResourceDictionary();
            dark[SystemColors.WindowBrushKey] = Frozen(Color.FromRgb(0x20, 0x20, 0x20));
            dark[SystemColors.ControlBrushKey] = Frozen(Color.FromRgb(0x2B, 0x2B, 0x2B));
            dark[SystemColors.WindowTextBrushKey] = Frozen(Colors.White);
            dark[SystemColors.ControlTextBrushKey] = Frozen(Colors.White);

            Style button = new Style(typeof(Button));
            button.Setters.Add(new Setter(Control.BackgroundProperty, Frozen(Color.FromRgb(0x3A, 0x3A, 0x3A))));
            button.Setters.Add(new Setter(Control.BorderBrushProperty, Frozen(Color.FromRgb(0x5A, 0x5A, 0x5A))));
            dark[typeof(Button)] = button;
            return dark;
        }

        private static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
