/*
 * Loads translated text from embedded XML resources into per-culture lookup tables on first use,
 * then returns the text for a key under the current culture. Initialize builds every table once
 * under a lock. GetLocalizedString picks the table for the exact culture name, then the two-letter
 * language, then English, and returns the key itself when no entry matches. The two formatting
 * helpers call GetLocalizedString first and then fill positional or named placeholders.
 */
#pragma warning disable 1591

namespace Lorlara.PowerAssist.Configuration.Localization
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Resources;
    using System.Xml.Linq;
    using Lorlara.PowerAssist.Configuration.Properties;

    public static class LocalizerHelper
    {
        /// <summary>
        /// The outer key is a lowercased culture name and the inner table maps text keys to
        /// translations; it stays null until the first lookup.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> cultureDictionaries = null;
        private static Object InitializeLock = new Object();
        public const string defaultCulture = "en";

        private static void Initialize()
        {
            lock (InitializeLock)
            {
                // The check sits inside the lock so concurrent first callers build the tables only
                // once.
                if (cultureDictionaries != null) return;
                cultureDictionaries = new Dictionary<string, Dictionary<string, string>>();
                InitializeOneLanguageFile("pt-br", LocalizationResources.Translation_pt_br);
                InitializeOneLanguageFile("de", LocalizationResources.Translation_de);
                // The default culture has to be loaded, because GetLocalizedString indexes it
                // directly as its final fallback.
                InitializeOneLanguageFile(LocalizerHelper.defaultCulture, LocalizationResources.Translation_en);
                InitializeOneLanguageFile("es", LocalizationResources.Translation_es);
                InitializeOneLanguageFile("es-mx", LocalizationResources.Translation_es_mx);
                InitializeOneLanguageFile("fr", LocalizationResources.Translation_fr);
                InitializeOneLanguageFile("fr-ca", LocalizationResources.Translation_fr_ca);
                InitializeOneLanguageFile("it", LocalizationResources.Translation_it);
                InitializeOneLanguageFile("ja", LocalizationResources.Translation_ja);
                InitializeOneLanguageFile("pl", LocalizationResources.Translation_pl);
                InitializeOneLanguageFile("pt", LocalizationResources.Translation_pt);
                InitializeOneLanguageFile("ru", LocalizationResources.Translation_ru);
                InitializeOneLanguageFile("zh", LocalizationResources.Translation_zh);
            }
        }

        private static void InitializeOneLanguageFile(string cultureName, string xml)
        {
            // Each text element with a key attribute becomes one entry; a repeated key within one
            // resource makes ToDictionary throw.
            var newCultureDictionary = XElement.Parse(xml).Elements("text").Select(text => new { key = text.Attribute("key").Value, value = text.Value }).ToDictionary(i => i.key, i => i.value);
            // Names are lowercased so that lookups match whatever casing CultureInfo reports.
            cultureDictionaries.Add(cultureName.ToLower(), newCultureDictionary);
        }

        public static string GetLocalizedString(string keyName)
        {
            if (string.IsNullOrEmpty(keyName)) return string.Empty;
            Initialize();
            CultureInfo currentCulture = CultureInfo.CurrentCulture;

            Dictionary<string, string> cultureDictionary = null;    
            // For example, fr-CA matches fr-ca here, fr-BE falls through to fr, and nl falls back
            // to en.
            if (cultureDictionaries.ContainsKey(currentCulture.Name.ToLower()))
            {
                cultureDictionary = cultureDictionaries[currentCulture.Name.ToLower()];
            }
            else if (cultureDictionaries.ContainsKey(currentCulture.TwoLetterISOLanguageName.ToLower()))
            {
                cultureDictionary = cultureDictionaries[currentCulture.TwoLetterISOLanguageName.ToLower()];
            }
            else
            {
                cultureDictionary = cultureDictionaries[LocalizerHelper.defaultCulture];
            }

            // The lookup uses the trimmed key, but a miss returns the key exactly as it was
            // passed, untrimmed.
            if (cultureDictionary.ContainsKey(keyName.Trim()))
            {
                return cultureDictionary[keyName.Trim()];
            }
            else
            {
                return keyName;
            }
        }

        public static string GetLocalizedStringNumberedParms(string keyName, params object[] parms)
        {
            // If the translated text has a placeholder index beyond the arguments supplied,
            // String.Format throws a FormatException.
            return String.Format(GetLocalizedString(keyName), parms);
        }

        public static string GetLocalizedStringNamedParms(string keyName, params string[] parms)
        {
            var localized = GetLocalizedString(keyName);
            // parms alternate name and value, so ("count", "3") turns {count} into 3; an odd count
            // makes parms[i + 1] read past the end of the array.
            for (int i = 0; i < parms.Length; i += 2)
            {
                localized = localized.Replace("{" + parms[i] + "}", parms[i + 1]);
            }
            return localized;
        }
    }
}
