/*
 * Switches the UI language at run time. Setting Language loads the localization dictionary named
 * after the new culture and swaps it in for the old one among the merged resources, then raises
 * LanguageChanged with the application as sender.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Launcher
{
    public partial class App : Application
    {
        private const string c_LangDictPrefix = "Resources/Localization/lang.";

        private static CultureInfo s_Language;

        public static List<CultureInfo> Languages { get; } = new List<CultureInfo> { new CultureInfo("en-US"), new CultureInfo("ru-RU") };

        public static event EventHandler LanguageChanged;

        public static CultureInfo Language
        {
            get
            {
                return s_Language;
            }
            set
            {
                s_Language = value;

                var dictionaries = Current.Resources.MergedDictionaries;
                // For ru-RU the source becomes Resources/Localization/lang.ru-RU.xaml. Setting
                // Source loads it at this point, so a missing file throws before the old
                // dictionary is removed or the event fires.
                var langDict = new ResourceDictionary { Source = new Uri(c_LangDictPrefix + value.Name + ".xaml", UriKind.Relative) };
                var oldDict = dictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.StartsWith(c_LangDictPrefix));
                if (oldDict != null)
                    dictionaries.Remove(oldDict);
                dictionaries.Add(langDict);

                LanguageChanged?.Invoke(Current, EventArgs.Empty);
            }
        }
    }
}
