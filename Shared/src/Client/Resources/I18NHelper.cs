using System.Collections.Generic;
using Shared.Debug;

namespace Shared.Client.Resources
{
    /// <summary>
    /// Looks up the text of a key in the current language; English is built in and used for every other language.
    /// </summary>
    public static class I18NHelper
    {
        private const string DefaultLanguage = "en";

        private static readonly Dictionary<string, Dictionary<string, string>> Texts =
            new Dictionary<string, Dictionary<string, string>>
            {
                [DefaultLanguage] = new Dictionary<string, string>
                {
                    ["Exception.ConnectionFail"] = "The connection failed.",
                    ["Exception.InvalidCert"] = "The certificate of the server is not valid.",
                    ["Warning.SignOutAfterIdle"] = "You have been signed out because the device was idle."
                }
            };

        private static string _language = DefaultLanguage;

        public static void SetLanguageFromLocale(string locale)
        {
            var language = string.IsNullOrEmpty(locale) ? DefaultLanguage : locale.Split('-', '_')[0].ToLowerInvariant();
            _language = Texts.ContainsKey(language) ? language : DefaultLanguage;
            Log.Debug($"Locale '{locale}' uses language '{_language}'.");
        }

        public static string Localize(string key)
        {
            return Texts[_language].TryGetValue(key, out var text) ? text : key;
        }
    }
}
