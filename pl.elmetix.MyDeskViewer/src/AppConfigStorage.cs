using System.IO;
using System.Text.Json;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The app's own small settings (language, accent colour) in a JSON file under
/// %LocalAppData%\elmetix.pl\MyDeskViewer.
/// </summary>
internal static class AppConfigStorage
{
    private static readonly object Sync = new();

    private static string ConfigFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "elmetix.pl",
            "MyDeskViewer",
            "app-config.json");

    public static void SetLanguage(string language) => Set("Language", language);

    public static bool TryGetLanguage(out string language) => TryGet("Language", out language);

    public static void SetAccentColor(string color) => Set("AccentColor", color);

    public static bool TryGetAccentColor(out string color) => TryGet("AccentColor", out color);

    /// <summary>
    /// A missing file reads as empty; a damaged one throws, and the callers' catches decide.
    /// </summary>
    private static Dictionary<string, string> Read() =>
        File.Exists(ConfigFilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ConfigFilePath)) ?? new()
            : new();

    private static bool TryGet(string key, out string value)
    {
        lock (Sync)
        {
            return Read().TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value);
        }
    }

    private static void Set(string key, string value)
    {
        lock (Sync)
        {
            var values = Read();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(values));
        }
    }
}
