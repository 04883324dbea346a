using System.Globalization;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The interface language in use. "system" follows the Windows display language.
/// </summary>
internal static class LanguageSettings
{
    private static string _current = LanguageFiles.SystemDefault;

    public static event Action<string> LanguageChanged;

    /// <summary>
    /// The code the texts are read in: the chosen language, or the display language for "system".
    /// </summary>
    public static string CurrentCode => _current == LanguageFiles.SystemDefault ? CultureInfo.CurrentUICulture.Name : _current;

    public static string Normalize(string language) => LanguageFiles.NormalizeCode(language);

    public static void Apply(string language)
    {
        _current = Normalize(language);
        LanguageChanged?.Invoke(_current);
    }
}
