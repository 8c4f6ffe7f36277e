// Stand-in for the ModernWpfUI package (not served here), written for this project:
// ThemeManager.Current.ApplicationTheme, which ThemeUtil sets. Setting it swaps the Light/Dark
// palette inside every ThemeResources dictionary, so DynamicResource users follow the theme.
using System;
using System.Collections.Generic;

namespace ModernWpf
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public class ThemeManager
    {
        private static readonly List<WeakReference<ThemeResources>> themeDictionaries = new List<WeakReference<ThemeResources>>();

        private ApplicationTheme applicationTheme = ApplicationTheme.Light;

        public static ThemeManager Current { get; } = new ThemeManager();

        public ApplicationTheme ApplicationTheme
        {
            get { return applicationTheme; }
            set
            {
                applicationTheme = value;
                themeDictionaries.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (WeakReference<ThemeResources> reference in themeDictionaries.ToArray())
                {
                    if (reference.TryGetTarget(out ThemeResources dictionary))
                    {
                        dictionary.Apply(value);
                    }
                }
            }
        }

        internal static void Register(ThemeResources dictionary)
        {
            themeDictionaries.Add(new WeakReference<ThemeResources>(dictionary));
        }
    }
}
