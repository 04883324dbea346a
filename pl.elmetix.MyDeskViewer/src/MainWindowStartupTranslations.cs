/*
 * Looks up localized text for four main-window startup position keys only and returns false for
 * any other key; when the requested language lacks a key, the English file is tried next.
 */
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer
{
    internal static class MainWindowStartupTranslations
    {
        public static bool TryGet(string language, string key, out string value)
        {
            value = "";
            if (key != "MainWindowStartupLocation"
                && key != "MainWindowGetCurrentLocation"
                && key != "MainWindowPositionSaved"
                && key != "MainWindowPositionInvalid")
                return false;
            return LanguageFiles.TryGet(language, key, out value) || LanguageFiles.TryGet("en", key, out value);
        }
    }
}
