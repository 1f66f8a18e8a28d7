// Stand-in for R2API's LanguageAPI: adds tokens to the game's language table. A token added without
// a language is the English (fallback) text.
namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.Set(key, value, "en");
        public static void Add(string key, string value, string language) => RoR2.Language.Set(key, value, language);
    }
}
