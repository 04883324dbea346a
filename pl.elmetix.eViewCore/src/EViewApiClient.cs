/*
 * Holds request and response shapes for remote-debug and survey calls, and EViewAppType.
 * EViewAppType classifies the running process once, when its static fields initialize, and exposes
 * that type with a per-process random run ID as a capabilities string.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace pl.elmetix.eViewCore;

public sealed class EViewApiRemoteDebugRequest
{
    public string MachineId { get; set; } = "";
    public bool Enabled { get; set; }
}

public sealed class EViewApiSurveyRequest
{
    public int SurvId { get; set; }
    public int Value1 { get; set; }
    public string? MachineId { get; set; }
}

public sealed class EViewApiSurveyResponse
{
    public bool Ok { get; set; }
    public bool Saved { get; set; }
}


/// <summary>
/// Typ aplikacji (linux, macos, ios, exe, android, freebsd, msix, server).
/// Wykrywany wg platformy procesu; na Windows rozróżnia pakiet MSIX od zwykłego exe.
/// </summary>
public static class EViewAppType
{
    /// <summary>Losowy identyfikator tego uruchomienia procesu.</summary>
    public static readonly string RunId = Guid.NewGuid().ToString("N");

    /// <summary>Typ aplikacji bieżącego procesu.</summary>
    public static readonly string Current = DetectCurrent();

    /// <summary>Znaczniki: MDV_RUN_ z identyfikatorem uruchomienia i MDV_TYPE_ z typem aplikacji.</summary>
    public static string Capabilities => "MDV_RUN_" + RunId + " MDV_TYPE_" + Current.ToUpperInvariant();

    public static string Normalize(string? value)
    {
        var t = (value ?? "").Trim().ToLowerInvariant();
        // Anything outside the eight accepted names, including windows and unknown, becomes an
        // empty string.
        return t is "linux" or "macos" or "ios" or "exe" or "android" or "freebsd" or "msix" or "server" ? t : "";
    }

    public static string DetectOs()
    {
        // Mac Catalyst and macOS are tested before iOS, so a Catalyst process reports macos.
        if (OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsIOS()) return "ios";
        if (OperatingSystem.IsAndroid()) return "android";
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsFreeBSD()) return "freebsd";
        if (OperatingSystem.IsLinux()) return "linux";
        return "unknown";
    }

    private static string DetectCurrent()
    {
        var os = DetectOs();
        // Off Windows the OS name is the type, except that an unrecognised OS yields an empty
        // string.
        if (os != "windows") return Normalize(os);
        try
        {
            var len = 0;
            // A zero-length buffer is passed only to learn whether the process has a package
            // identity. A return of 0, or of 122 with a positive length written back, is taken as
            // msix; anything else is exe.
            var rc = GetCurrentPackageFullName(ref len, new StringBuilder(1));
            return rc == 0 || (rc == 122 && len > 0) ? "msix" : "exe";
        }
        catch (DllNotFoundException) { return "exe"; }
        catch (EntryPointNotFoundException) { return "exe"; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);
}
