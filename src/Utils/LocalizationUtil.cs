/*
 * Picks the UI language and swaps the matching string dictionary into the application's merged
 * resources. Configure() takes a code from the saved setting or, when none is saved, derives one
 * from the system UI culture and saves it. It then calls Configure(string), which replaces the
 * dictionary. GetString reads strings from the application resources after that. The static
 * langCode records the last code applied, so a repeated call with the same code does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace Tallenia.Utils
{
    public class LocalizationUtil
    {
        //assume default lang : en_US
        private static string langCode = "en-US";

        public static void Configure()
        {
            string language = Properties.Settings.Default.LanguageCultureString;
            if (String.IsNullOrEmpty(language))
            {
                // Maps the culture name to a resource suffix. zh-CN becomes zh-Hans, any other zh-
                // culture such as zh-TW becomes zh-Hant, and the other listed cultures reduce to
                // their two-letter language. cs-CZ, pt-BR and pt-PT keep their full names.
                // Anything unmatched, for example pt-AO, gets en.
                string systemLang = CultureInfo.CurrentUICulture.Name;
                if (systemLang.Equals(@"zh-CN"))
                {
                    language = @"zh-Hans";
                }
                else if (systemLang.StartsWith(@"zh-"))
                {
                    language = @"zh-Hant";
                }
                else if (systemLang.StartsWith("en-"))
                {
                    language = "en";
                }
                else if (systemLang.StartsWith("es-"))
                {
                    language = "es";
                }
                else if (systemLang.StartsWith("fr-"))
                {
                    language = "fr";
                }
                else if (systemLang.StartsWith("de-"))
                {
                    language = "de";
                }
                else if (systemLang.StartsWith("it-"))
                {
                    language = "it";
                }
                else if (systemLang.StartsWith("ja-"))
                {
                    language = "ja";
                }
                else if (systemLang.StartsWith("ko-"))
                {
                    language = "ko";
                }
                else if (systemLang.StartsWith("nl-"))
                {
                    language = "nl";
                }
                else if (systemLang.StartsWith("ru-"))
                {
                    language = "ru";
                }
                else if (systemLang.StartsWith("sv-"))
                {
                    language = "sv";
                }
                else if (systemLang.StartsWith("cs-CZ"))
                {
                    language = "cs-CZ";
                }
                else if (systemLang.StartsWith("pt-BR"))
                {
                    language = "pt-BR";
                }
                else if (systemLang.StartsWith("pt-PT"))
                {
                    language = "pt-PT";
                }
                else
                {
                    //如果语言没有特别设置就全部设成英文
                    language = @"en";
                }
                // Saving the result means later starts read it from the settings and skip this
                // mapping.
                Properties.Settings.Default.LanguageCultureString = language;
                Properties.Settings.Default.Save();
            }
            Configure(language);
        }

        public static void Configure(string language)
        {
            // langCode keeps the value as passed, before the en-US and zh-CN aliases below are
            // rewritten.
            if (!language.Equals(langCode))
            {
                langCode = language;
                ResourceDictionary languageDictionary = null;
                // Only the first merged dictionary whose source starts with Resources\Languages is
                // removed before the new one is added.
                foreach (ResourceDictionary dict in Application.Current.Resources.MergedDictionaries)
                {
                    if (dict.Source != null && dict.Source.OriginalString.StartsWith("Resources\\Languages"))
                    {
                        languageDictionary = dict;
                        break;
                    }
                }
                if (languageDictionary != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(languageDictionary);
                }
                languageDictionary = new ResourceDictionary();
                // If building or adding the new dictionary throws, the old one is already removed
                // and langCode already holds the new code.
                try
                {
                    if (language.Equals(@"en-US"))
                    {
                        language = @"en";
                    }
                    else if (language.Equals(@"zh-CN"))
                    {
                        language = @"zh-Hans";
                    }
                    String uriString =
                        String.Format(@"Resources\Languages\Strings.{0}.xaml", language);
                    languageDictionary.Source =
                        new Uri(uriString, UriKind.RelativeOrAbsolute);
                    Application.Current.Resources.MergedDictionaries.Add(languageDictionary);
                }
                catch
                {
                    //don't care
                }
            }
        }

        public static String GetCurrentLanguage()
        {
            return langCode;
        }

        /// <summary>
        /// Stores the code without applying it; it takes effect on the next call to Configure().
        /// </summary>
        public static void SaveLanguage(string languageCode)
        {
            Properties.Settings.Default.LanguageCultureString = languageCode;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Returns the key itself when the resource is missing, isn't a string or is empty, so an
        /// untranslated entry shows its key rather than nothing.
        /// </summary>
        public static string GetString(string key)
        {
            if (Application.Current.Resources[key] is string ret)
            {
                if (!String.IsNullOrEmpty(ret))
                {
                    return ret;
                }
            }
            return key;
        }
    }
}
