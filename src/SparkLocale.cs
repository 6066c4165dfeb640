/*
 * Holds the current UI language code as static state. The code is read from PlayerPrefs before the
 * first scene loads and written back on every SetLang call. Normalize maps any input onto one of
 * the five codes in ValidLangs and falls back to "en".
 */
using UnityEngine;

/// <summary>UI language: English (default), Russian, Ukrainian, Spanish, Chinese.</summary>
public static class SparkLocale
{
    public const string LangKey = "spark_lang";

    public static string Lang => _lang;
    /// <summary>
    /// Only Chinese gets a region tag, and every other code is passed through unchanged.
    /// </summary>
    public static string HtmlLang => _lang == "zh" ? "zh-CN" : _lang;

    public static readonly string[] ValidLangs = { "en", "ru", "ua", "es", "zh" };
    static string _lang = "en";

    /// <summary>Standalone hangar scene: apply stored language without calling JS first.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() => SetLang(PlayerPrefs.GetString(LangKey, "en"));

    public static string Normalize(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return "en";
        string s = raw.Trim().ToLowerInvariant();
        for (int i = 0; i < ValidLangs.Length; i++)
        {
            if (ValidLangs[i] == s)
                return s;
        }
        // "uk" and "uk-ua", after trimming and lower-casing, map to the list's "ua".
        if (s == "uk" || s == "uk-ua")
            return "ua";
        // Any code starting with "zh", such as "zh-tw", becomes "zh".
        if (s.StartsWith("zh"))
            return "zh";
        return "en";
    }

    public static void SetLang(string raw)
    {
        _lang = Normalize(raw);
        PlayerPrefs.SetString(LangKey, _lang);
        PlayerPrefs.Save();
    }

    /// <summary>Fallback only; full catalogs stay in flight.html I18N + link.html.</summary>
    public static string T(string key, string fallback = "")
    {
        // No catalog is consulted here, so a non-empty fallback always wins and otherwise the key
        // itself is returned.
        if (!string.IsNullOrEmpty(fallback))
            return fallback;
        return key;
    }
}
