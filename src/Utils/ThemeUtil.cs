/*
 * Applies the saved light or dark theme through ModernWpf's ThemeManager and remembers the last
 * style applied.
 */
using System.Windows;
using static ModernWpf.ThemeManager;

namespace Tallenia.Utils
{
    public class ThemeUtil
    {
        /// <summary>
        /// Starts as Auto, so Configure(Auto) on a fresh start changes nothing.
        /// </summary>
        private static ThemeStyle currentTheme = ThemeStyle.Auto;

        public static void Configure()
        {
            Configure((ThemeStyle)Properties.Settings.Default.Theme);
        }

        public static void Configure(ThemeStyle theme)
        {
            if(theme != currentTheme)
            {
                // Only Dark and Light set an application theme. Any other style, Auto included,
                // just updates currentTheme and leaves ApplicationTheme as it was.
                if (theme == ThemeStyle.Dark)
                {
                    ModernWpf.ThemeManager.Current.ApplicationTheme = ModernWpf.ApplicationTheme.Dark;
                }
                else if (theme == ThemeStyle.Light)
                {
                    ModernWpf.ThemeManager.Current.ApplicationTheme = ModernWpf.ApplicationTheme.Light;
                }
                currentTheme = theme;
            }
        }

        public static ThemeStyle GetCurrentTheme()
        {
            return currentTheme;
        }

        public static void SaveTheme(ThemeStyle themeStyle)
        {
            Properties.Settings.Default.Theme = (int)themeStyle;
            Properties.Settings.Default.Save();
        }
    }
}
