/*
 * The static constructor loads the embedded translations CSV once. The GetTranslation extension
 * looks up a category and key in the dictionary for the integration's current language, holding a
 * lock. The lock serializes lookups that share the single loaded TranslationDictList.
 */
using Zennorio.Translation3;

using System.Reflection;

namespace Zennorio.Updater2
{
    internal static class Translations
    {
        private static readonly object syncLock = new object();

        static Translations()
        {
            var me = typeof(Translations).Assembly;

            using (var stream = me.GetManifestResourceStream("Zennorio.Updater2.translations.csv"))
            {
                AllTranslations = TranslationDictList.LoadFromCSV(stream);
            }
        }

        public static TranslationDictList AllTranslations { get; }

        internal static string GetTranslation(this IUpdaterIntegration updaterIntegration, string category, string key)
        {
            lock (syncLock)
            {
                var language = updaterIntegration.CurrentLanguage;
                var dict = AllTranslations.GetDict(language, true);

                return dict[category, key, true];
            }
        }
    }
}
