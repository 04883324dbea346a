using System.Windows;
using System.Windows.Media;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The accent colour (saved in AppConfigStorage, shown through the ThemeAccentBrush resource) and
/// the Theme*Brush resources of App.xaml.
/// </summary>
internal static class ThemeManager
{
    public const string DefaultAccentColor = "#1FA64A";

    public static event EventHandler ThemeChanged;

    public static string CurrentAccentColor { get; private set; } = DefaultAccentColor;

    /// <summary>
    /// Accepts #RRGGBB (the # may be left out) and gives it in upper case, e.g. "1fa64a" becomes
    /// "#1FA64A".
    /// </summary>
    public static bool TryNormalizeAccentColor(string value, out string normalized)
    {
        var hex = (value ?? "").Trim().TrimStart('#');
        normalized = hex.Length == 6 && hex.All(Uri.IsHexDigit) ? "#" + hex.ToUpperInvariant() : "";
        return normalized.Length > 0;
    }

    /// <summary>
    /// Saves first, so a colour that cannot be saved is not shown either.
    /// </summary>
    public static void SetAccentColor(string color)
    {
        if (!TryNormalizeAccentColor(color, out var normalized))
            throw new ArgumentException("Not a #RRGGBB colour.", nameof(color));
        AppConfigStorage.SetAccentColor(normalized);
        ApplyAccentColor(normalized);
    }

    /// <summary>
    /// At start: the saved colour, or the default when none is saved or it cannot be read.
    /// </summary>
    public static void LoadAccentColor()
    {
        string saved = "";
        try { AppConfigStorage.TryGetAccentColor(out saved); } catch { }
        ApplyAccentColor(TryNormalizeAccentColor(saved, out var normalized) ? normalized : DefaultAccentColor);
    }

    public static Brush GetBrush(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;

    private static void ApplyAccentColor(string color)
    {
        CurrentAccentColor = color;
        Application.Current.Resources["ThemeAccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }
}
