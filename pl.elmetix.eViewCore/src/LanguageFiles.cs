/*
 * Serves translated strings from JSON language files embedded in this assembly, addressed by
 * normalized language codes. A requested code is normalized, then shortened one subtag at a time
 * until an embedded file matches. Lookups fall back to English and finally to the key itself. Each
 * language's file is parsed on first use and kept in a shared cache under a lock. The
 * Maui-specific lookup adds key remapping and composed texts, and a lazily built table maps
 * English text back to its Maui key.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace pl.elmetix.eViewCore;

public static class LanguageFiles
{
    public const string SystemDefault = "system";
    public const string English = "en";

    private const string ResourcePrefix = "EViewCore.Languages.";
    private const string ResourceSuffix = ".json";

    private static readonly object Sync = new();
    private static readonly Assembly ResourceAssembly = typeof(LanguageFiles).Assembly;
    /// <summary>
    /// Initialized before AvailableCodes by textual order, which BuildAvailableCodes relies on;
    /// keys are normalized codes, values are full resource names.
    /// </summary>
    private static readonly Dictionary<string, string> ManifestResources = BuildManifestResourceMap();
    private static readonly IReadOnlyList<string> AvailableCodes = BuildAvailableCodes();
    private static readonly Dictionary<string, Dictionary<string, string>> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Deferred because building it calls GetMaui, which loads the English file; the default Lazy
    /// mode builds it once even under concurrent access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> MauiEnglishKeys = new(BuildMauiEnglishKeys);

    public static IReadOnlyList<string> GetAvailableCodes()
    {
        return AvailableCodes;
    }

    public static string NormalizeCode(string? language)
    {
        // Example: " PT_br " becomes "pt-br"; an empty, null or whitespace input yields
        // SystemDefault.
        var code = (language ?? "").Trim().Replace('_', '-').ToLowerInvariant();
        if (code is "" or SystemDefault or "default" or "auto")
            return SystemDefault;

        var separator = code.IndexOf('-');
        var baseCode = separator < 0 ? code : code[..separator];
        // Only the base subtag is remapped, so "no-NO" normalizes to "nb-no".
        baseCode = baseCode switch
        {
            "jp" => "ja",
            "iw" => "he",
            "in" => "id",
            "tl" => "fil",
            "no" => "nb",
            _ => baseCode
        };
        return separator < 0 ? baseCode : baseCode + code[separator..];
    }

    public static bool HasExact(string? language)
    {
        return ManifestResources.ContainsKey(NormalizeCode(language));
    }

    public static string ResolveAvailableCode(string? language, bool fallbackToEnglish)
    {
        var normalized = NormalizeCode(language);
        if (normalized == SystemDefault)
            return fallbackToEnglish ? English : SystemDefault;

        var current = normalized;
        // Example: "zh-hant-tw" tries "zh-hant-tw", then "zh-hant", then "zh"; a separator at
        // index zero or none stops the trimming.
        while (current.Length > 0)
        {
            if (ManifestResources.ContainsKey(current))
                return current;
            var separator = current.LastIndexOf('-');
            if (separator <= 0)
                break;
            current = current[..separator];
        }

        // Without English fallback an unmatched code is returned normalized, which TryGet then
        // rejects because no resource exists for it.
        return fallbackToEnglish ? English : normalized;
    }

    public static string GetNativeName(string? language)
    {
        var code = ResolveAvailableCode(language, false);
        // The catalog name wins over the culture's own; codes unknown to CultureInfo are shown as
        // the code itself.
        if (LanguageCatalog.NativeNames.TryGetValue(code, out var nativeName))
            return nativeName;
        try
        {
            var culture = CultureInfo.GetCultureInfo(code);
            return string.IsNullOrWhiteSpace(culture.NativeName) ? code : culture.NativeName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    public static bool TryGet(string? language, string key, out string value)
    {
        value = "";
        var code = ResolveAvailableCode(language, false);
        if (code == SystemDefault || !ManifestResources.ContainsKey(code))
            return false;
        var dictionary = GetOrLoad(code);
        // Empty or whitespace values count as missing, so callers fall through to English.
        if (!dictionary.TryGetValue(key, out var found) || string.IsNullOrWhiteSpace(found))
            return false;
        value = found;
        return true;
    }

    public static string Get(string? language, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "";
        // With English fallback enabled, SystemDefault resolves to English here, so TryGet never
        // sees SystemDefault.
        var code = ResolveAvailableCode(language, true);
        if (TryGet(code, key, out var value))
            return value;
        return TryGet(English, key, out value) ? value : key;
    }

    public static string GetMaui(string? language, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "";

        var code = ResolveAvailableCode(language, true);
        var lookupKey = key == "CustomId" ? "CustomIdLabel" : key;
        var prefixed = "Maui." + lookupKey;
        // The prefix choice is decided by the English file and then applied to the target language
        // too.
        if (TryGet(English, prefixed, out _))
            lookupKey = prefixed;

        if (TryGet(code, lookupKey, out var value))
            return value;
        // The fallback catalog is indexed by the caller's original key, not the remapped one.
        if (LanguageCatalog.MauiFallbackKeys.TryGetValue(key, out var fallback) && TryGet(code, fallback, out value))
            return value;
        if (key == "MachineNoPasswordApproval" &&
            TryGet(code, "AccessWithoutPasswordApprovalStatus", out var approvalTemplate))
        {
            try
            {
                // Fills the template's placeholders with the localized Allow and Cancel words; a
                // template with an invalid placeholder falls through to the English lookup.
                return string.Format(CultureInfo.CurrentCulture, approvalTemplate, Get(code, "Allow"), Get(code, "Cancel"));
            }
            catch (FormatException)
            {
            }
        }

        return TryGet(English, lookupKey, out value) ? value : key;
    }

    public static string? FindMauiKeyByEnglish(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return MauiEnglishKeys.Value.TryGetValue(text, out var key) ? key : null;
    }

    private static Dictionary<string, string> BuildMauiEnglishKeys()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in LanguageCatalog.MauiKeys)
        {
            // A key missing from English comes back as the key itself, so it maps to its own name.
            var value = GetMaui(English, key);
            if (!string.IsNullOrWhiteSpace(value))
                result.TryAdd(value, key);
        }
        return result;
    }

    private static Dictionary<string, string> GetOrLoad(string code)
    {
        lock (Sync)
        {
            // The cache compares codes case-insensitively, and the lock ensures each file is
            // parsed at most once.
            if (Cache.TryGetValue(code, out var existing))
                return existing;

            var loaded = Load(code);
            Cache[code] = loaded;
            return loaded;
        }
    }

    private static Dictionary<string, string> Load(string code)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!ManifestResources.TryGetValue(code, out var resourceName))
                return result;
            using var file = ResourceAssembly.GetManifestResourceStream(resourceName)
                             ?? throw new InvalidOperationException("Embedded language resource not found: " + resourceName);
            using var document = JsonDocument.Parse(file);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                    result[property.Name] = property.Value.GetString() ?? "";
            }
        }
        catch (Exception)
        {
            // A missing or malformed resource yields an empty dictionary, which GetOrLoad caches,
            // so every lookup for that code falls back.
            result.Clear();
        }
        return result;
    }

    private static Dictionary<string, string> BuildManifestResourceMap()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in ResourceAssembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
                continue;
            // Example: "EViewCore.Languages.pt_BR.json" gives "pt_BR", normalized to "pt-br"; when
            // two names normalize alike, the first one seen is kept.
            var code = name[ResourcePrefix.Length..^ResourceSuffix.Length];
            code = NormalizeCode(code);
            if (code != SystemDefault)
                result.TryAdd(code, name);
        }
        return result;
    }

    private static IReadOnlyList<string> BuildAvailableCodes()
    {
        var preferred = new[]
        {
            English, "pl", "ja", "fr", "de", "ru", "uk", "cs", "ar", "it", "es",
            "pt", "zh", "he", "da", "fi", "sk", "tr", "is", "ga"
        };
        var result = new List<string>();
        foreach (var code in preferred)
        {
            if (ManifestResources.ContainsKey(code))
                result.Add(code);
        }
        // Preferred codes keep their listed order, and the remaining embedded codes follow
        // alphabetically.
        result.AddRange(ManifestResources.Keys
            .Where(code => !result.Contains(code, StringComparer.OrdinalIgnoreCase))
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase));
        return result.AsReadOnly();
    }
}
