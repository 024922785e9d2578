// Stand-in for LocalizationManager's Localizer, the library that mods embed to give their
// translations (embedded translations/<Language>.yml files) to the game's Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

        public static event Action OnLocalizationComplete;

        // Reads the calling plugin's translations, one file a language.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            foreach (string resource in plugin.GetManifestResourceNames().Where(name => name.Contains("translations.") && name.EndsWith(".yml")))
            {
                string language = Path.GetExtension(Path.GetFileNameWithoutExtension(resource)).TrimStart('.');
                using StreamReader reader = new StreamReader(plugin.GetManifestResourceStream(resource));
                Languages[language] = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader);
            }
        }

        // Gives the words now, and again whenever the game changes its language.
        public static void LoadLocalizationLater(Localization localization)
        {
            Localization.OnLanguageChange += () => Give(localization);
            Give(localization);
        }

        // English first, so that a word missing in the selected language stays readable.
        private static void Give(Localization localization)
        {
            foreach (string language in new[] { "English", localization.GetSelectedLanguage() })
            {
                if (!Languages.TryGetValue(language, out Dictionary<string, string> words)) continue;
                foreach (KeyValuePair<string, string> word in words) localization.AddWord(word.Key, word.Value);
            }
            OnLocalizationComplete?.Invoke();
        }
    }
}
