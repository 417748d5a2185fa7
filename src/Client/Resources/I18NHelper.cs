namespace Shared.Client.Resources;

/// <summary>
/// Looks up texts by key in the current language. Only English texts exist, so every locale falls
/// back to them; an unknown key is returned as it is.
/// </summary>
public static class I18NHelper
{
    private const string DefaultLanguage = "en";

    private static readonly Dictionary<string, Dictionary<string, string>> _texts = new()
    {
        [DefaultLanguage] = new Dictionary<string, string>
        {
            ["Warning.SignOutAfterIdle"] = "You were signed out because you were inactive."
        }
    };

    private static string _language = DefaultLanguage;

    /// <summary>
    /// Picks the language of a locale such as "sv-SE" or "en_US", if its texts exist.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        var language = (locale ?? "").Split('-', '_')[0].ToLowerInvariant();
        _language = _texts.ContainsKey(language) ? language : DefaultLanguage;
    }

    public static string Localize(string key)
    {
        if (_texts[_language].TryGetValue(key, out var text) || _texts[DefaultLanguage].TryGetValue(key, out text))
            return text;
        return key;
    }
}
