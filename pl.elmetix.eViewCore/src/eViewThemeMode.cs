/*
 * Normalizes theme-mode strings to system, light or dark and clamps the mouse-speed percentage. It
 * also declares the data shapes for machine aliases, server-assigned friendly IDs, alias lookups,
 * and mouse-speed reads and updates.
 */
using System;

namespace pl.elmetix.eViewCore;

public static class EViewThemeMode
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";

    public static bool TryNormalize(string? mode, out string normalized)
    {
        // Input is trimmed and lowercased first, so " Dark " matches dark, and null is treated
        // like an empty string.
        switch ((mode ?? "").Trim().ToLowerInvariant())
        {
            // Empty input and the synonyms default, auto and automatic all count as a valid choice
            // of system.
            case System: case "default": case "auto": case "automatic": case "":
                normalized = System; return true;
            case Light:
                normalized = Light; return true;
            case Dark:
                normalized = Dark; return true;
            default:
                // An unknown value still sets normalized to system but returns false, so a caller
                // can tell a fallback from a real choice.
                normalized = System; return false;
        }
    }

    /// <summary>
    /// Returns only one of the three constants, whatever the input.
    /// </summary>
    public static string Normalize(string? mode) => TryNormalize(mode, out var normalized) ? normalized : System;
}

// ---- Alias (custom ID) tunelu ----

/// <summary>Żądanie ustawienia/wyczyszczenia aliasu — wywoływane przez desktop.</summary>
public sealed class EViewApiMachineAliasRequest
{
    public string MachineId { get; set; } = "";
    public string MachineSecret { get; set; } = "";
    public string Alias { get; set; } = "";
}

public sealed class EViewApiMachineAliasResponse : IEViewApiMachineAccessResponse
{
    public bool Ok { get; set; }
    public bool Available { get; set; }
    public string Code { get; set; } = "";
    public string Error { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string Alias { get; set; } = "";
}

/// <summary>Żądanie przydzielenia przyjaznego ID z serwera.</summary>
public sealed class EViewApiFriendlyMachineIdRequest
{
    public string MachineId { get; set; } = "";
    public string MachineSecret { get; set; } = "";
    public string Language { get; set; } = "";
}

public sealed class EViewApiFriendlyMachineIdResponse
{
    public bool Ok { get; set; }
    public bool Created { get; set; }
    public string Code { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string FriendlyId { get; set; } = "";
    public string Language { get; set; } = "";
}

/// <summary>Żądanie wyszukania aliasu.</summary>
public sealed class EViewApiAliasLookupRequest
{
    public string Alias { get; set; } = "";
}

public sealed class EViewApiAliasLookupResponse
{
    public bool Ok { get; set; }
    public bool Found { get; set; }
    public bool Online { get; set; }
    public string Alias { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
}

/// <summary>
/// Globalne ustawienie szybkości zdalnego kursora (w procentach). Brak wartości = <see cref="EViewMouseSpeed.DefaultPercent"/>.
/// </summary>
public static class EViewMouseSpeed
{
    public const int DefaultPercent = 100;
    public const int MinPercent = 50;
    public const int MaxPercent = 150;

    /// <summary>
    /// Values outside 50 to 150 snap to the nearer bound, e.g. 200 becomes 150 and 0 becomes 50.
    /// </summary>
    public static int Normalize(int value) => Math.Clamp(value, MinPercent, MaxPercent);
}

public sealed class EViewApiMouseSpeedResponse
{
    public bool Ok { get; set; }
    public string MachineId { get; set; } = "";
    /// <summary>
    /// A new instance reports 100 until SpeedPercent is set; no clamping happens here.
    /// </summary>
    public int SpeedPercent { get; set; } = EViewMouseSpeed.DefaultPercent;
}

public sealed class EViewApiMouseSpeedUpdateRequest
{
    public int SpeedPercent { get; set; } = EViewMouseSpeed.DefaultPercent;
}
