/*
 * Loads the add-on's translations, embedded as a CSV resource, into the game's Localization
 * through a Harmony postfix on SetupLanguage. Each language name is mapped to one of seven
 * supported column names. Get registers again when the Localization instance it last registered
 * with has been replaced. Dispose destroys the catalog asset so that the next registration
 * rebuilds it.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class ModText
    {
        /// <summary>
        /// The catalog is built from the resource once and reused for every language switch.
        /// </summary>
        private static TextAsset catalog;
        private static Localization registered;
        internal static string Language { get; private set; } = "English";

        [HarmonyPostfix]
        private static void Register(Localization __instance, string language)
        {
            // Unity's bool conversion also treats a destroyed asset as absent.
            if (!catalog)
            {
                using (var reader = new StreamReader(typeof(ModText).Assembly.GetManifestResourceStream(
                    "ManualStationPull.Translations.csv")))
                    catalog = new TextAsset(reader.ReadToEnd())
                    {
                        name = "ManualStationPull.Translations",
                        hideFlags = HideFlags.HideAndDontSave
                    };
            }
            Language = ResolveLanguage(language);
            __instance.LoadCSV(catalog, Language);
            registered = __instance;
        }

        /// <summary>
        /// Exact column names pass unchanged. Any other name is trimmed, lowercased, has '_' turned
        /// into '-', and is matched on its first segment. For example, "zh_TW" becomes "zh-tw",
        /// matches "zh", ends with "-tw", and resolves to Chinese_Trad. Unknown and null names
        /// resolve to English.
        /// </summary>
        private static string ResolveLanguage(string name)
        {
            switch (name)
            {
                case "English": case "Spanish": case "Russian":
                case "Chinese": case "French": case "German": case "Chinese_Trad":
                    return name;
            }
            var language = (name ?? "").Trim().Replace('_', '-').ToLowerInvariant();
            switch (language.Split('-')[0])
            {
                case "fr": case "french": case "français": case "francais": return "French";
                case "de": case "german": case "deutsch": return "German";
                case "es": case "spanish": case "español": return "Spanish";
                case "ru": case "russian": case "русский": return "Russian";
                case "zh": case "chinese":
                    return language.Contains("hant") || language.Contains("trad") || language.EndsWith("-tw") || language.EndsWith("-hk") || language.EndsWith("-mo") ? "Chinese_Trad" : "Chinese";
                default: return "English";
            }
        }

        internal static string Get(string key, params string[] values)
        {
            var localization = Localization.instance;
            // Registering again here covers a Localization instance that has been replaced since
            // the last SetupLanguage.
            if (!ReferenceEquals(registered, localization))
                Register(localization, localization.GetSelectedLanguage());
            return localization.Localize(key, values);
        }

        internal static void Dispose()
        {
            if (catalog) Object.Destroy(catalog);
            catalog = null;
            // Clearing registered forces the next Get to register again.
            registered = null;
        }
    }
}
