using System.Text.Json;

namespace elmetix;

/// <summary>
/// The one settings file of the product, elmetix.settings.json beside the executable (or the file
/// that the environment variable ELMETIX_SETTINGS names), read once. A missing file or key gives
/// the default that the caller passes.
/// </summary>
public static class settingsFile
{
    public const string FileName = "elmetix.settings.json";

    private static readonly Lazy<Dictionary<string, JsonElement>> Values = new(Load);

    public static string PathInUse =>
        Environment.GetEnvironmentVariable("ELMETIX_SETTINGS") is { Length: > 0 } path ? path : Path.Combine(AppContext.BaseDirectory, FileName);

    public static string Get(string key, string fallback) =>
        Values.Value.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : fallback;

    public static int Get(string key, int fallback) =>
        Values.Value.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) ? number : fallback;

    private static Dictionary<string, JsonElement> Load()
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(PathInUse));
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
