using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Outcome of one eViewUpdateManager.CheckAndApplyAsync call.
/// </summary>
public sealed class eViewUpdateResult
{
    public eViewUpdateStatus Status { get; init; }
    public string Message { get; init; } = "";
    public int CheckedCount { get; init; }
    public int UpdatedCount { get; init; }
    public int SkippedCount { get; init; }
    public int DeletedCount { get; init; }
    public int ErrorCount { get; init; }
    public string ApplyScriptPath { get; init; } = "";
}

/// <summary>
/// Optional listeners of an update run; a null member is not called.
/// </summary>
public sealed class eViewUpdateCallbacks
{
    public Func<string, Task>? LogAsync { get; init; }
    public Action<string>? SummaryChanged { get; init; }
    public Action<IReadOnlyList<eViewUpdateFileState>>? FilesLoaded { get; init; }
    public Action<eViewUpdateFileProgress>? FileProgressChanged { get; init; }
    public Action<int, int>? TotalProgressChanged { get; init; }
    public Func<int, Task>? BeforeApplyAsync { get; init; }
}

/// <summary>
/// A manifest file beside its local copy. The Sha256 values are hex, as in the manager.
/// </summary>
public sealed class eViewUpdateFileState
{
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string LocalVersion { get; init; } = "";
    public string RemoteVersion { get; init; } = "";
    public string LocalSha256 { get; init; } = "";
    public string RemoteSha256 { get; init; } = "";
}

public sealed class eViewUpdateFileProgress
{
    public string FileName { get; init; } = "";
    public string Status { get; init; } = "";
    public double Progress { get; init; }
    public eViewUpdateProgressKind Kind { get; init; }
}

/// <summary>
/// The .NET runtime this process runs on and whether the NET9 Windows Desktop runtime is installed.
/// </summary>
public sealed class eViewDotNetRuntimeState
{
    public string RunningPlatform { get; init; } = "";
    public bool Net9DesktopRuntimeAvailable { get; init; }
    public string Net9DesktopRuntimeVersion { get; init; } = "";
    public string DesktopRuntimeError { get; init; } = "";

    public bool IsRunningOn(string platform) => string.Equals(RunningPlatform, platform, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Update type 0 is normal, 1 is beta. The settings file in the marker directory holds
/// {"version":1,"updateType":N,"installedUpdateType":M}: the user's preferred type and the type
/// actually installed. The older single-value files are read only when the settings file lacks the
/// value; the apply script deletes them.
/// </summary>
public static class eViewUpdatePreference
{
    public static string SettingsPath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewUpdateSettings.json");

    /// <summary>The preference lives in the settings file.</summary>
    public static string PreferencePath => SettingsPath;

    public static string LegacyPreferencePath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewUpdateType.txt");

    public static string SharedInstalledTypePath => Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewInstalledUpdateType.txt");

    public static string GetInstalledTypePath(string appDir) => Path.Combine(appDir ?? "", "eViewInstalledUpdateType.txt");

    /// <summary>Only 1 is beta; any other value is normal.</summary>
    public static int Normalize(int updateType) => updateType == 1 ? 1 : 0;

    public static string Name(int updateType) => Normalize(updateType) == 1 ? "beta" : "normal";

    public static int Read()
    {
        return Normalize(ReadSetting("updateType") ?? ReadNumberFile(LegacyPreferencePath) ?? 0);
    }

    /// <summary>
    /// The installed type from the settings file, else the app folder's file (when appDir is given),
    /// else the shared file, else normal.
    /// </summary>
    public static int ReadInstalled(string? appDir)
    {
        int? value = ReadSetting("installedUpdateType");
        if (value == null && !string.IsNullOrWhiteSpace(appDir))
        {
            value = ReadNumberFile(GetInstalledTypePath(appDir));
        }

        return Normalize(value ?? ReadNumberFile(SharedInstalledTypePath) ?? 0);
    }

    /// <summary>
    /// Writes the settings file as the apply script does (temporary file, then move) and removes the
    /// app folder's older installed-type file.
    /// </summary>
    public static void WriteInstalled(int updateType, string appDir)
    {
        string json = "{\"version\":1,\"updateType\":" + Read().ToString(CultureInfo.InvariantCulture) +
            ",\"installedUpdateType\":" + Normalize(updateType).ToString(CultureInfo.InvariantCulture) + "}";
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath + ".apply.tmp", json);
        File.Move(SettingsPath + ".apply.tmp", SettingsPath, true);
        File.Delete(GetInstalledTypePath(appDir));
    }

    /// <summary>
    /// Looks for Microsoft.WindowsDesktop.App 9.x beside the running runtime
    /// (…\dotnet\shared\Microsoft.NETCore.App\&lt;version&gt;\).
    /// </summary>
    public static eViewDotNetRuntimeState DetectDotNetRuntimeForUpdate()
    {
        string running = "net" + Environment.Version.Major.ToString(CultureInfo.InvariantCulture);
        string desktopDir = "";
        try
        {
            string sharedDir = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", ".."));
            desktopDir = Path.Combine(sharedDir, "Microsoft.WindowsDesktop.App");
            string? version = Directory.Exists(desktopDir)
                ? Directory.GetDirectories(desktopDir, "9.*").Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).LastOrDefault()
                : null;
            if (!string.IsNullOrEmpty(version))
            {
                return new eViewDotNetRuntimeState { RunningPlatform = running, Net9DesktopRuntimeAvailable = true, Net9DesktopRuntimeVersion = version };
            }

            return new eViewDotNetRuntimeState { RunningPlatform = running, DesktopRuntimeError = "Microsoft.WindowsDesktop.App 9.x not found in " + desktopDir };
        }
        catch (Exception ex)
        {
            return new eViewDotNetRuntimeState { RunningPlatform = running, DesktopRuntimeError = ex.Message };
        }
    }

    /// <summary>
    /// NET9 only for beta with the NET9 Desktop Runtime installed; the normal channel stays on the
    /// official NET8 build.
    /// </summary>
    public static string DeterminePreferredPlatform(int updateType, eViewDotNetRuntimeState state)
    {
        return Normalize(updateType) == 1 && state.Net9DesktopRuntimeAvailable ? "net9" : "net8";
    }

    private static int? ReadSetting(string name)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return doc.RootElement.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int number) ? number : null;
        }
        catch
        {
            return null;
        }
    }

    private static int? ReadNumberFile(string path)
    {
        try
        {
            return int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        }
        catch
        {
            return null;
        }
    }
}

public static class eViewUpdateElevation
{
    /// <summary>
    /// True for LocalSystem or an elevated administrator, which can update without asking the user;
    /// false when that cannot be told (no Windows identity).
    /// </summary>
    public static bool IsBackgroundEligible()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}

public enum eViewUpdateLeaseAcquireStatus
{
    Acquired,
    /// <summary>Another update holds the lease of this app folder.</summary>
    Busy,
    /// <summary>The lease of this app folder was taken less than recentMarkerAge ago.</summary>
    Recent,
}

public sealed class eViewUpdateLeaseAcquireResult
{
    public eViewUpdateLeaseAcquireStatus Status { get; init; }
    public IAsyncDisposable? Lease { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// One update per app folder at a time, across processes: a lock file in the marker directory,
/// named by the app folder string as given, is held open without sharing while the update runs and
/// records {"pid":N}. The file stays after release; its time is when the last update started.
/// </summary>
public sealed class eViewUpdateLease : IAsyncDisposable
{
    private readonly FileStream _stream;

    private eViewUpdateLease(FileStream stream)
    {
        _stream = stream;
    }

    private static string GetLeasePath(string appDir)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((appDir ?? "").ToLowerInvariant())))[..16].ToLowerInvariant();
        return Path.Combine(eViewUpdateManager.MarkerDirectory, "eViewUpdate-" + hash + ".lease");
    }

    public static async Task<eViewUpdateLeaseAcquireResult> TryAcquireAsync(string appDir, TimeSpan recentMarkerAge, CancellationToken cancellationToken)
    {
        string path = GetLeasePath(appDir);
        Directory.CreateDirectory(eViewUpdateManager.MarkerDirectory);
        bool existed = File.Exists(path);
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            return new eViewUpdateLeaseAcquireResult { Status = eViewUpdateLeaseAcquireStatus.Busy, Message = "Another update is running for " + appDir + ": " + ex.Message };
        }

        TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
        if (existed && age < recentMarkerAge)
        {
            await stream.DisposeAsync();
            return new eViewUpdateLeaseAcquireResult
            {
                Status = eViewUpdateLeaseAcquireStatus.Recent,
                Message = $"An update for {appDir} started {(int)age.TotalSeconds}s ago (less than {recentMarkerAge})."
            };
        }

        byte[] content = Encoding.UTF8.GetBytes("{\"pid\":" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "}");
        stream.SetLength(0);
        await stream.WriteAsync(content, cancellationToken);
        await stream.FlushAsync(cancellationToken);
        return new eViewUpdateLeaseAcquireResult { Status = eViewUpdateLeaseAcquireStatus.Acquired, Lease = new eViewUpdateLease(stream) };
    }

    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}

/// <summary>
/// Update markers (eViewUpdateManager.GetMarkerPath) hold {"pid":N} of the process that wrote them.
/// </summary>
public static class eViewUpdateMarkerGuard
{
    /// <summary>
    /// Removes the type's markers (NET8 and NET9) that a former process wrote: a marker whose owner
    /// is not running any more belongs to an older generation and must not hold back this process.
    /// </summary>
    public static async Task ClearIfRemoteGenerationIsNewerAsync(string source, int updateType)
    {
        foreach (string path in new[] { eViewUpdateManager.GetMarkerPath(updateType, "net8"), eViewUpdateManager.GetMarkerPath(updateType, "net9") })
        {
            try
            {
                if (!File.Exists(path) || IsOwnerAlive(File.ReadAllText(path)))
                {
                    continue;
                }

                File.Delete(path);
                await global::elmetix.elog.log("eViewUpdateMarkerGuard", source, "Cleared update marker of a former process: " + path, false, nameof(ClearIfRemoteGenerationIsNewerAsync));
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log("eViewUpdateMarkerGuard", source, "Update marker check failed: " + path + ", " + ex.Message, false, nameof(ClearIfRemoteGenerationIsNewerAsync));
            }
        }
    }

    private static bool IsOwnerAlive(string markerText)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(markerText);
            using Process process = Process.GetProcessById(doc.RootElement.GetProperty("pid").GetInt32());
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Checks the publisher's signature of a manifest entry. The key is a PEM SubjectPublicKeyInfo
/// (ECDSA P-256) file named by secData.updatePublicKeyPath; without a readable key every entry is
/// refused. The signature is Base64 of IEEE P1363 r||s over the UTF-8 bytes of
/// "eView-update-v1\nchannel\nupdateType\nappKind\nfileName\nversion\nsizeBytes\nsha256".
/// </summary>
public static class UpdateIntegrity
{
    public static bool VerifySignatureBase64(string signature, string channel, int updateType, string appKind, string fileName, string version, long sizeBytes, string sha256)
    {
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(global::elmetix.secData.updatePublicKeyPath));
            string text = string.Join("\n", "eView-update-v1", channel, updateType.ToString(CultureInfo.InvariantCulture), appKind, fileName, version,
                sizeBytes.ToString(CultureInfo.InvariantCulture), sha256);
            return key.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Compares two hex strings ignoring case, in time independent of where they differ.</summary>
    public static bool FixedTimeEqualsHex(string left, string right)
    {
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes((left ?? "").Trim().ToLowerInvariant()),
            Encoding.ASCII.GetBytes((right ?? "").Trim().ToLowerInvariant()));
    }
}
