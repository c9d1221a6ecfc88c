using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mafi;
using Mafi.Localization;

namespace TrainCapacityTweaks {

    internal static class ModTranslation {

        // Translations loaded for the current language: English -> translated text
        private static readonly Dictionary<string, string> s_translations = new Dictionary<string, string>();
        private static bool s_initialized;

        /// <summary>
        /// Loads translations once from the mod's root directory path.
        /// </summary>
        public static void Initialize(string modRootPath) {
            // The flag is set before any file work, so a missing file or a parse failure is never
            // retried. Later calls keep whatever was loaded, possibly nothing.
            if (s_initialized) return;
            s_initialized = true;
            try {
                string cultureId = LocalizationManager.CurrentLangInfo.CultureInfoId;
                // Only the first two letters of the culture id pick the file, so "zh-CN" and
                // "zh-TW" both read zh.json. An id shorter than two characters falls back to
                // en.json.
                string langCode = cultureId.Length >= 2 ? cultureId.Substring(0, 2) : "en";
                string translationsDir = Path.Combine(modRootPath, "translations");
                string mainFile = Path.Combine(translationsDir, langCode + ".json");
                if (!File.Exists(mainFile))
                    mainFile = Path.Combine(translationsDir, "en.json");

                if (File.Exists(mainFile)) {
                    s_translations.Clear();
                    string json = File.ReadAllText(mainFile);
                    Dictionary<string, string> loaded = ParseJson(json);
                    // Entries are added one by one, so a key repeated in the file keeps its last
                    // value.
                    s_translations.AddRange(loaded);
                    foreach (var kv in loaded)
                        LocalizationManager.CreateAlreadyLocalizedStr(kv.Key, kv.Value);
                } else {
                    Log.Warning($"[TrainCapacityTweaks] Translation file not found: {mainFile}");
                }
            } catch (Exception ex) {
                Log.Warning($"[TrainCapacityTweaks] Failed to load translations: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the translated string for the current game language.
        /// Falls back to English if no translation found.
        /// </summary>
        public static string Get(string englishText) {
            // If Get runs before Initialize, the assembly's own directory is used as the mod root.
            // That root is then fixed for good, because Initialize returns early afterwards.
            if (!s_initialized) {
                // Derive mod root from the assembly location
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Initialize(assemblyDir);
            }
            string cultureId = LocalizationManager.CurrentLangInfo.CultureInfoId;
            // Translations are only served when the language starts with "zh". For other languages
            // the loaded file still registers its strings with the localization manager, but this
            // method returns the English text.
            if (cultureId.StartsWith("zh")) {
                if (s_translations.TryGetValue(englishText, out string zh))
                    return zh;
            }
            return englishText;
        }

        /// <summary>
        /// Returns a LocStrFormatted with the translated string.
        /// </summary>
        public static LocStrFormatted Loc(string text) => new LocStrFormatted(Get(text));

        /// <summary>
        /// Returns the translated string without wrapping it in LocStrFormatted.
        /// </summary>
        public static string LocStr(string text) => Get(text);

        /// <summary>
        /// Returns a LocStrFormatted with formatted translated string.
        /// Falls back to untranslated template if formatting the translated
        /// format string fails.
        /// </summary>
        public static LocStrFormatted LocFmt(string template, params object[] args) {
            return new LocStrFormatted(GetFmt(template, args));
        }

        /// <summary>
        /// Returns the translated format string, with fallback to untranslated
        /// template if formatting fails.
        /// </summary>
        public static string GetFmt(string template, params object[] args) {
            string translated = Get(template);
            try {
                // A translated template can have placeholders that don't match args. In that case
                // the English template is formatted instead, and an exception from that second
                // attempt reaches the caller.
                return string.Format(translated, args);
            } catch {
                return string.Format(template, args);
            }
        }

        /// <summary>
        /// Returns the translated string for the given key.
        /// </summary>
        public static string Tr(string key) => Get(key);

        private static Dictionary<string, string> ParseJson(string json) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            var matches = System.Text.RegularExpressions.Regex.Matches(
                json,
                @"""((?:[^""\\]|\\.)*)""\s*:\s*""((?:[^""\\]|\\.)*)""");
            foreach (System.Text.RegularExpressions.Match m in matches) {
                string key = Unescape(m.Groups[1].Value);
                string value = Unescape(m.Groups[2].Value);
                result[key] = value;
            }
            return result;
        }

        private static string Unescape(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s, @"\\([""\\nt])", m =>
                m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);

        private static void AddRange(this Dictionary<string, string> dict, Dictionary<string, string> other) {
            foreach (var kv in other) dict[kv.Key] = kv.Value;
        }
    }
}
