using System.Globalization;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// Texts of the current language (LanguageSettings) from the shipped language files; a key missing
/// there falls back to English and then to the key itself.
/// </summary>
internal static class Localization
{
    public static string Get(string key) => LanguageFiles.Get(LanguageSettings.CurrentCode, key);

    public static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
