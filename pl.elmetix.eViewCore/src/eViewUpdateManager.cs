/*
 * Brings an installed application directory up to date from a signed HTTPS update manifest. Newer
 * or differing files are downloaded beside their targets, and the swap is handed to a generated
 * batch script that stops the processes, moves the files into place, writes the settings file and
 * restarts the service. The public CheckAndApplyAsync overloads lead to one entry point that
 * validates the directory, checks write access and takes an update lease before RunCoreAsync does
 * the manifest work. RunCoreAsync keeps only manifest entries whose signature verifies and whose
 * kind and name fit this installation, and deletes every other top-level file and folder before
 * staging and checking downloads against their SHA-256. Log text goes to the shared log and to
 * optional callbacks; UI callback exceptions are swallowed so a faulty handler cannot stop a run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace pl.elmetix.eViewCore;

public static class eViewUpdateManager
{
    /// <summary>
    /// First argument of every shared-log call in this class, identifying the writer.
    /// </summary>
    private static readonly string ElogPrefix = "eViewUpdateManager.cs";
    /// <summary>
    /// Read from the 64-bit view of HKEY_LOCAL_MACHINE for its InstallerPath value, which cleanup
    /// keeps when that path lies inside the app directory.
    /// </summary>
    private const string InstallRegistrySubKey = @"SOFTWARE\elmetix.pl\eView";
    /// <summary>
    /// Part of the signed data passed to VerifySignatureBase64, so a different value here makes
    /// every manifest signature fail and no file is ever allowed.
    /// </summary>
    private const string UpdateChannel = "stable";
    private const string ServiceName = "MyDeskViewerSvc";
    /// <summary>
    /// These two names double as the app kinds returned by GetAppUpdateKind, matched against
    /// manifest AppKind values and against file base names.
    /// </summary>
    private const string SenderProcessName = "MyDeskViewer";
    private const string ServiceProcessName = "MyDeskViewerSvc";

    /// <summary>
    /// Under CommonApplicationData, so every user and the service see the same folder; it also
    /// serves as the settings folder when the settings path has no directory part.
    /// </summary>
    public static string MarkerDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "elmetix.pl", "eView");

    /// <summary>
    /// The file name GetMarkerPath picks for a non-beta, non-NET9 run.
    /// </summary>
    public static string MarkerPath { get; } = Path.Combine(MarkerDirectory, "eViewUpdate.tmp");

    /// <summary>
    /// Default window handed to eViewUpdateLease.TryAcquireAsync; a Recent answer from the lease
    /// turns into SkippedRecent.
    /// </summary>
    private static readonly TimeSpan RecentMarkerAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Runs the normal channel (type 0) with the default recent-marker window.
    /// </summary>
    public static Task<eViewUpdateResult> CheckAndApplyAsync(
        string appDir,
        string source,
        eViewUpdateCallbacks? callbacks = null,
        CancellationToken cancellationToken = default)
    {
        return CheckAndApplyAsync(appDir, source, 0, callbacks, cancellationToken);
    }

    /// <summary>
    /// Same as the full overload with RecentMarkerAge as the lease window.
    /// </summary>
    public static Task<eViewUpdateResult> CheckAndApplyAsync(
        string appDir,
        string source,
        int updateType,
        eViewUpdateCallbacks? callbacks = null,
        CancellationToken cancellationToken = default)
    {
        return CheckAndApplyAsync(appDir, source, updateType, RecentMarkerAge, callbacks, cancellationToken);
    }

    /// <summary>
    /// Gates run in a fixed order (directory valid, directory writable, lease free) and each
    /// failure returns a Skipped status instead of throwing; exceptions from RunCoreAsync, such as
    /// a download failure, hash mismatch or cancellation, are not caught here.
    /// </summary>
    public static async Task<eViewUpdateResult> CheckAndApplyAsync(
        string appDir,
        string source,
        int updateType,
        TimeSpan recentMarkerAge,
        eViewUpdateCallbacks? callbacks = null,
        CancellationToken cancellationToken = default)
    {
        // Every later step, including marker and manifest choice, uses this normalized type rather
        // than the raw argument.
        int requestedUpdateType = eViewUpdatePreference.Normalize(updateType);

        // Checked before anything touches the disk, so an invalid directory neither probes, clears
        // a marker nor takes a lease.
        if (!TryNormalizeAppDirectory(appDir, out string normalizedAppDir, out string appDirError))
        {
            await LogAsync(callbacks, source, "Update skipped because app directory is invalid. " + appDirError);
            return new eViewUpdateResult
            {
                Status = eViewUpdateStatus.SkippedInvalidAppDir,
                Message = "Update skipped. Original app directory is invalid: " + appDirError
            };
        }

        eViewDotNetRuntimeState runtimeState = eViewUpdatePreference.DetectDotNetRuntimeForUpdate();
        string preferredPlatform = eViewUpdatePreference.DeterminePreferredPlatform(requestedUpdateType, runtimeState);
        // The marker depends on both channel and platform, so the skip paths below clear only the
        // marker matching this run.
        string markerPath = GetMarkerPath(requestedUpdateType, preferredPlatform);
        // These branches only log; the run continues either way and RunCoreAsync still asks for a
        // NET9 manifest when the preferred platform is net9.
        if (preferredPlatform != "net9")
        {
            await LogAsync(
                callbacks,
                source,
                $"Official NET8 update remains in use. selectedUpdateType={requestedUpdateType}, runningPlatform={runtimeState.RunningPlatform}, desktopRuntimeError={runtimeState.DesktopRuntimeError}");
        }
        else if (!runtimeState.IsRunningOn(preferredPlatform))
        {
            await LogAsync(
                callbacks,
                source,
                $"NET9 manifest selected and .NET Desktop Runtime is available, but the currently running eView process is {runtimeState.RunningPlatform}. Current process will apply NET9 preference, then the update is downloaded as elevated/system task by the next eView process.");
        }

        // Here the eligibility result changes only which message is logged.
        bool canRequestElevation = eViewUpdateElevation.IsBackgroundEligible();
        if (canRequestElevation)
        {
            await LogAsync(callbacks, source, "NET9 synchronization will be dispatched to an elevated helper if the current move update finds another eView instance.");
        }
        else
        {
            await LogAsync(callbacks, source, "Interactive NET9 synchronization cannot start from this user. It remains blocked until a future SYSTEM maintenance task can safely relaunch eView with the updated shell.");
        }

        // Write access is probed before the lease is taken, so a process without rights gives up
        // without holding the lease.
        var probe = await ProbeDirectoryWriteAccessAsync(normalizedAppDir, source, callbacks, cancellationToken);
        if (!probe.Success)
        {
            // The marker for this channel and platform is removed, and the reason is recorded in
            // the log.
            await ClearMarkerAsync(markerPath, source, "serviceNotYetElevated", callbacks);
            return new eViewUpdateResult
            {
                Status = eViewUpdateStatus.SkippedNotWritable,
                Message = probe.Message
            };
        }

        // A Busy status or a missing lease object both mean this run must not proceed; the lease
        // status also separates a recent run from a concurrent one.
        var lease = await eViewUpdateLease.TryAcquireAsync(appDir, recentMarkerAge, cancellationToken);
        if (lease.Status == eViewUpdateLeaseAcquireStatus.Busy || lease.Lease == null)
        {
            string reason = lease.Message;
            await LogAsync(callbacks, source, $"Update skipped. {reason}");
            await ClearMarkerAsync(markerPath, source, "leaseBusy", callbacks);
            return new eViewUpdateResult
            {
                Status = lease.Status == eViewUpdateLeaseAcquireStatus.Recent ? eViewUpdateStatus.SkippedRecent : eViewUpdateStatus.SkippedBusy,
                Message = reason
            };
        }

        // await using releases the lease when RunCoreAsync returns or throws, which is before the
        // launched apply script has finished moving files.
        await using (lease.Lease)
        {
            return await RunCoreAsync(
                normalizedAppDir,
                source,
                requestedUpdateType,
                preferredPlatform,
                runtimeState,
                callbacks,
                cancellationToken);
        }
    }

    public static string GetMarkerPath(int updateType)
    {
        // Assumes the NET8 platform, so it can never return one of the net9 marker names.
        return GetMarkerPath(updateType, "net8");
    }

    /// <summary>
    /// Picks one of four names from channel and platform; for example type 1 with platform " NET9 "
    /// is trimmed, matches case-insensitively and gives eViewUpdate-beta-net9.tmp, while a blank or
    /// any other platform string gives a non-net9 name.
    /// </summary>
    public static string GetMarkerPath(int updateType, string platform)
    {
        bool beta = eViewUpdatePreference.Normalize(updateType) == 1;
        string normalized = string.IsNullOrWhiteSpace(platform) ? "net8" : platform.Trim();
        string fileName = string.Equals(normalized, "net9", StringComparison.OrdinalIgnoreCase)
            ? (beta ? "eViewUpdate-beta-net9.tmp" : "eViewUpdate-net9.tmp")
            : (beta ? "eViewUpdate-beta.tmp" : "eViewUpdate.tmp");
        return Path.Combine(MarkerDirectory, fileName);
    }

    /// <summary>
    /// Produces an absolute path without trailing separators, so "C:\App\" and "C:\App" compare and
    /// combine the same way later; the error text becomes part of the skip message.
    /// </summary>
    private static bool TryNormalizeAppDirectory(string appDir, out string normalizedAppDir, out string error)
    {
        normalizedAppDir = "";
        error = "";

        if (string.IsNullOrWhiteSpace(appDir))
        {
            error = "Original app directory is empty.";
            return false;
        }

        try
        {
            // GetFullPath throws on malformed input such as illegal characters; that exception is
            // turned into the error text below.
            normalizedAppDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            error = "Original app directory is invalid: " + ex.Message;
            return false;
        }

        if (!Directory.Exists(normalizedAppDir))
        {
            error = "Original app directory not found: " + normalizedAppDir;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tests real write permission by creating and deleting a file, which catches ACL and read-only
    /// cases that a simple directory check would miss.
    /// </summary>
    private static async Task<eViewDirectoryWriteProbeResult> ProbeDirectoryWriteAccessAsync(
        string appDir,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        // The process id in the name keeps two processes probing the same folder at once from
        // touching each other's file.
        string probePath = Path.Combine(appDir, ".eViewUpdateWriteProbe-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp");

        try
        {
            string probeText = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "|" + source;
            await File.WriteAllTextAsync(probePath, probeText, Encoding.UTF8, cancellationToken);
            File.Delete(probePath);
            return new eViewDirectoryWriteProbeResult { Success = true };
        }
        catch (Exception ex)
        {
            // Best-effort removal when the write succeeded but the delete failed; any error here
            // is ignored so the original failure is the one reported.
            try { if (File.Exists(probePath)) File.Delete(probePath); } catch { }

            // This text is also returned as the result message, so the caller sees the same
            // explanation as the log.
            string message = "Update skipped because this process cannot write to the application directory. " +
                $"appDir={appDir}, process={Environment.ProcessPath}, user={Environment.UserName}, error={ex.Message}. MyDeskViewerSvc will retry the update as LocalSystem.";

            await LogAsync(callbacks, source, message);
            return new eViewDirectoryWriteProbeResult { Success = false, Message = message };
        }
    }

    /// <summary>
    /// Fetches and filters the manifest, compares it with the local files, cleans the folder,
    /// stages downloads and launches the apply script; it returns NoRemoteFiles, Completed when
    /// nothing needed replacing, or ApplyStarted.
    /// </summary>
    private static async Task<eViewUpdateResult> RunCoreAsync(
        string appDir,
        string source,
        int updateType,
        string preferredPlatform,
        eViewDotNetRuntimeState runtimeState,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        NotifySummary(callbacks, "Connecting to secure update API...");

        await LogAsync(
            callbacks,
            source,
            $"Starting update check through HTTPS API. appDir={appDir}, updateType={updateType} ({eViewUpdatePreference.Name(updateType)}), runningPlatform={runtimeState.RunningPlatform}, net9DesktopAvailable={runtimeState.Net9DesktopRuntimeAvailable}, net9DesktopVersion={runtimeState.Net9DesktopRuntimeVersion}, preferredPlatform={preferredPlatform}, marker={GetMarkerPath(updateType, preferredPlatform)}");

        // The kind decides which manifest entries this installation accepts in
        // IsRemoteAllowedForKind and in cleanup.
        string appKind = GetAppUpdateKind(appDir);
        // One client serves all manifest requests in this method and is disposed when the method
        // ends; staging opens its own.
        using var apiClient = new api();
        int selectedUpdateType = updateType;
        // Any preferred value other than net9 (case-insensitive) is treated as net8.
        string selectedPlatform = string.Equals(preferredPlatform, "net9", StringComparison.OrdinalIgnoreCase) ? "net9" : "net8";
        EViewApiUpdateManifestResponse manifest = new();
        List<eViewRemoteUpdateFile> remoteFiles = new();
        List<eViewRemoteUpdateFile> allowedRemoteFiles = new();

        // At most two passes: a net9 pass that can fall back to net8 once, or a single net8 pass
        // that always breaks at the end, so a beta run makes at most four manifest requests.
        for (int platformAttempt = 0; platformAttempt < 2; platformAttempt++)
        {
            // Reset on each pass because a beta comparison in the previous pass may have switched
            // it to the normal channel.
            selectedUpdateType = updateType;
            var requestedManifest = await apiClient.GetUpdateManifestAsync(appKind, updateType, selectedPlatform, cancellationToken);
            // A server that answers a net9 request with another platform is not trusted for NET9;
            // the loop retries as net8.
            if (selectedPlatform == "net9" && !string.Equals(requestedManifest.Platform, "net9", StringComparison.OrdinalIgnoreCase))
            {
                await LogAsync(
                    callbacks,
                    source,
                    "Server did not confirm NET9 manifest support (returned platform=" + requestedManifest.Platform + "). Falling back to NET8.");
                selectedPlatform = "net8";
                continue;
            }

            manifest = requestedManifest;
            // For a beta request, the normal manifest of the same platform is fetched too, so that
            // a newer normal release can win.
            if (updateType == 1)
            {
                var normalManifest = await apiClient.GetUpdateManifestAsync(appKind, 0, selectedPlatform, cancellationToken);
                string betaVersion = ResolveManifestReleaseVersion(requestedManifest, appKind, 1);
                string normalVersion = ResolveManifestReleaseVersion(normalManifest, appKind, 0);

                // Example: normal 2.4.0 and beta 2.3.9 picks the normal package; equal versions or
                // an unparsable normal version keep beta; an unparsable beta with a parsable
                // normal picks normal.
                if (IsStrictlyNewerVersion(normalVersion, betaVersion))
                {
                    // Only this run's package changes to normal; the stored preference stays beta
                    // and the script records installedUpdateType 0.
                    selectedUpdateType = 0;
                    manifest = normalManifest;
                    await LogAsync(callbacks, source, $"Normal channel is newer than beta. Using normal package while preserving the user's Beta preference. platform={selectedPlatform}, normalVersion={normalVersion}, betaVersion={betaVersion}");
                    NotifySummary(callbacks, $"Normal update {normalVersion} is newer than beta {betaVersion}. Using normal update.");
                }
                else
                {
                    selectedUpdateType = 1;
                    manifest = requestedManifest;
                    await LogAsync(callbacks, source, $"Beta channel remains selected. platform={selectedPlatform}, normalVersion={normalVersion}, betaVersion={betaVersion}");
                }
            }

            // A file is kept only if its UpdateType equals the chosen channel and its signature
            // verifies over channel, type, kind, name, version, size and hash, so changing any of
            // these fields on the server without re-signing drops the file.
            remoteFiles = manifest.Files
                .Select(x => new eViewRemoteUpdateFile
                {
                    Id = x.Id,
                    Kind = x.AppKind,
                    FileName = x.FileName,
                    Version = x.Version,
                    Sha256 = x.Sha256,
                    SizeBytes = x.SizeBytes,
                    Signature = x.Signature,
                    UpdateType = x.UpdateType
                })
                .Where(x => x.UpdateType == selectedUpdateType && UpdateIntegrity.VerifySignatureBase64(
                    x.Signature,
                    UpdateChannel,
                    selectedUpdateType,
                    x.Kind,
                    x.FileName,
                    x.Version,
                    x.SizeBytes,
                    x.Sha256))
                .ToList();

            // Sorting by name case-insensitively gives a stable order for checks, staging and the
            // lines of the apply script.
            allowedRemoteFiles = remoteFiles
                .Where(x => IsRemoteAllowedForKind(x, appKind))
                .OrderBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A net8 pass always ends the loop, even with no files, so the fallback cannot repeat.
            if (allowedRemoteFiles.Count > 0 || selectedPlatform == "net8")
            {
                break;
            }

            await LogAsync(callbacks, source, $"No authenticated {selectedPlatform.ToUpperInvariant()} update files are available for selected update type {selectedUpdateType}. Falling back to NET8 for safety.");
            selectedPlatform = "net8";
        }

        await LogAsync(
            callbacks,
            source,
            $"Remote files loaded: {remoteFiles.Count}, allowed for this installation: {allowedRemoteFiles.Count}, kind={appKind}, requestedUpdateType={updateType}, selectedUpdateType={selectedUpdateType}, selectedPlatform={selectedPlatform}, manifestPlatform={manifest.Platform}, normalVersion={manifest.NormalVersion}, betaVersion={manifest.BetaVersion}");

        // Returning here matters: BuildAllowedLocalFileNames always adds at least one installer
        // name, so cleanup's own empty-list guard would never trigger and almost every local file
        // would be deleted.
        if (allowedRemoteFiles.Count == 0)
        {
            await LogAsync(callbacks, source, "No allowed remote files found. Cleanup skipped for safety.");
            NotifySummary(callbacks, "No authenticated update files available.");

            return new eViewUpdateResult
            {
                Status = eViewUpdateStatus.NoRemoteFiles,
                Message = "No allowed remote files found. Cleanup skipped for safety."
            };
        }

        // The snapshot hashes every top-level file, but only its count is used, in the log.
        var beforeLocalFiles = BuildLocalFileSnapshot(appDir);
        await LogAsync(callbacks, source, $"Initial local file snapshot: {beforeLocalFiles.Count} files.");

        // Gives the UI the before-update state of each allowed file.
        var beforeFiles = BuildFileStates(appDir, allowedRemoteFiles);
        NotifyFilesLoaded(callbacks, beforeFiles);

        List<eViewRemoteUpdateFile> filesToUpdate = new();
        int checkedCount = 0;
        int skippedCount = 0;

        foreach (var remote in allowedRemoteFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            checkedCount++;

            string localPath = Path.Combine(appDir, remote.FileName);
            // A missing file gives "missing" for version and hash; IsUpdateNeeded returns true for
            // it before either is compared.
            string localVersion = File.Exists(localPath) ? GetLocalFileVersion(localPath) : "missing";
            string localSha256 = File.Exists(localPath) ? GetFileSha256(localPath) : "missing";
            bool needsUpdate = IsUpdateNeeded(localPath, localVersion, localSha256, remote);

            await LogAsync(
                callbacks,
                source,
                $"Check: [{remote.Kind}] {remote.FileName}, localVer={localVersion}, remoteVer={remote.Version}, localMd5={ShortHash(localSha256)}, remoteMd5={ShortHash(remote.Sha256)}, update={needsUpdate}");

            if (needsUpdate)
            {
                filesToUpdate.Add(remote);
            }
            else
            {
                skippedCount++;
            }

            // Files needing an update show 30 percent here and are raised to 100 only after
            // staging.
            NotifyFileProgress(callbacks, new eViewUpdateFileProgress
            {
                FileName = remote.FileName,
                Status = needsUpdate ? "Update needed" : "OK, skipped",
                Progress = needsUpdate ? 30 : 100,
                Kind = needsUpdate ? eViewUpdateProgressKind.UpdateNeeded : eViewUpdateProgressKind.Success
            });

            NotifyTotalProgress(callbacks, checkedCount, allowedRemoteFiles.Count);
        }

        // Cleanup runs before staging; afterwards the staged copies, whose names are not on the
        // allowed list, would themselves be deleted. It also runs when nothing needs updating.
        var cleanupResult = await CleanupUnrelatedLocalFilesAsync(appDir, allowedRemoteFiles, appKind, source, callbacks, cancellationToken);
        await LogAsync(callbacks, source,
            $"Cleanup done. deleted={cleanupResult.DeletedCount}, kept={cleanupResult.KeptCount}, errors={cleanupResult.ErrorCount}");

        if (filesToUpdate.Count == 0)
        {
            // The installed type is recorded only after a clean pass, so a folder with files that
            // could not be removed is not confirmed as matching the package.
            if (cleanupResult.ErrorCount == 0)
            {
                eViewUpdatePreference.WriteInstalled(selectedUpdateType, appDir);
                await LogAsync(callbacks, source, $"Installed update type confirmed from matching package: {selectedUpdateType} ({eViewUpdatePreference.Name(selectedUpdateType)}).");
            }

            string smallText = $"Done. Checked: {checkedCount}, Updated: 0, Skipped: {skippedCount}, Deleted: {cleanupResult.DeletedCount}, Errors: {cleanupResult.ErrorCount}";
            NotifySummary(callbacks, smallText);
            await LogAsync(callbacks, source, smallText);

            return new eViewUpdateResult
            {
                Status = eViewUpdateStatus.Completed,
                Message = smallText,
                CheckedCount = checkedCount,
                SkippedCount = skippedCount,
                DeletedCount = cleanupResult.DeletedCount,
                ErrorCount = cleanupResult.ErrorCount
            };
        }

        NotifySummary(callbacks, "Staging update files...");
        // A failed download or hash mismatch throws out of RunCoreAsync, so no script is written;
        // staged copies already written stay beside their targets until the next staging or
        // cleanup removes them.
        await StageBatchUpdateAsync(appDir, filesToUpdate, source, callbacks, cancellationToken);

        foreach (var remote in filesToUpdate)
        {
            NotifyFileProgress(callbacks, new eViewUpdateFileProgress
            {
                FileName = remote.FileName,
                Status = "Staged",
                Progress = 100,
                Kind = eViewUpdateProgressKind.Success
            });
        }

        // The installed type written by the script is the one actually staged, which can differ
        // from the requested type after the beta-versus-normal comparison.
        string applyScript = await CreateApplyScriptAsync(appDir, filesToUpdate, selectedUpdateType, source, callbacks, cancellationToken);
        await LogAsync(callbacks, source, "Apply script created: " + applyScript);

        string applySummary = $"Staged {filesToUpdate.Count} file(s). Restarting MyDeskViewerSvc/MyDeskViewer...";
        NotifySummary(callbacks, applySummary);

        // Called after the script file exists and before it starts, with the number of staged
        // files; a throwing handler is only logged and the launch goes ahead.
        if (callbacks?.BeforeApplyAsync != null)
        {
            try
            {
                await callbacks.BeforeApplyAsync(filesToUpdate.Count);
            }
            catch (Exception ex)
            {
                await LogAsync(callbacks, source, "BeforeApply callback error: " + ex.Message);
            }
        }

        // The script is not awaited; it sleeps two seconds before stopping processes, which leaves
        // this method time to log and return.
        LaunchApplyScript(applyScript, source);
        await LogAsync(callbacks, source, "Apply script launched.");

        return new eViewUpdateResult
        {
            Status = eViewUpdateStatus.ApplyStarted,
            Message = applySummary,
            CheckedCount = checkedCount,
            UpdatedCount = filesToUpdate.Count,
            SkippedCount = skippedCount,
            DeletedCount = cleanupResult.DeletedCount,
            ErrorCount = cleanupResult.ErrorCount,
            ApplyScriptPath = applyScript
        };
    }

    /// <summary>
    /// Builds the per-file local/remote state list the UI receives; a missing local file appears
    /// with "missing" in both local fields.
    /// </summary>
    private static List<eViewUpdateFileState> BuildFileStates(string appDir, IEnumerable<eViewRemoteUpdateFile> allowedRemoteFiles)
    {
        var result = new List<eViewUpdateFileState>();

        foreach (var remote in allowedRemoteFiles)
        {
            string localPath = Path.Combine(appDir, remote.FileName);
            string localVersion = File.Exists(localPath) ? GetLocalFileVersion(localPath) : "missing";
            string localSha256 = File.Exists(localPath) ? GetFileSha256(localPath) : "missing";

            result.Add(new eViewUpdateFileState
            {
                FileName = remote.FileName,
                FilePath = localPath,
                LocalVersion = localVersion,
                RemoteVersion = remote.Version,
                LocalSha256 = localSha256,
                RemoteSha256 = remote.Sha256
            });
        }

        return result;
    }

    /// <summary>
    /// Downloads each file to its staged path beside the target and checks it against the manifest
    /// SHA-256; the first failure throws and leaves later files unstaged.
    /// </summary>
    private static async Task StageBatchUpdateAsync(
        string appDir,
        IEnumerable<eViewRemoteUpdateFile> filesToUpdate,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        using var apiClient = new api();

        foreach (var remote in filesToUpdate)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only the bare file name is used, so the staged file always lands directly in appDir.
            string fileName = Path.GetFileName(remote.FileName);
            string finalPath = Path.Combine(appDir, fileName);
            string tmpPath = GetStagedPath(finalPath);

            // A staged copy left by an earlier run is removed before the new bytes are written.
            if (File.Exists(tmpPath))
            {
                File.Delete(tmpPath);
            }

            // The download call receives the file id and the expected hash from the signed
            // manifest entry.
            var bytes = await apiClient.DownloadUpdateFileAsync(remote.Id, remote.Sha256, cancellationToken);
            await File.WriteAllBytesAsync(tmpPath, bytes, cancellationToken);

            if (!File.Exists(tmpPath))
            {
                throw new FileNotFoundException("Staged update file was not created.", tmpPath);
            }

            // A blank manifest hash skips this check; since the hash is part of the signed data, a
            // blank value can only come from a signed entry.
            if (!string.IsNullOrWhiteSpace(remote.Sha256))
            {
                string actualSha256 = GetFileSha256(tmpPath);
                // Compared in fixed time as hex; a mismatch throws and aborts the whole run before
                // the apply script is created.
                if (!UpdateIntegrity.FixedTimeEqualsHex(actualSha256, remote.Sha256))
                {
                    throw new InvalidDataException($"Staged SHA-256 mismatch for {fileName}. manifest={remote.Sha256}, TMP={actualSha256}");
                }
            }

            await LogAsync(callbacks, source, $"Staged: [{remote.Kind}] {fileName}, sha256={ShortHash(remote.Sha256)}");
        }
    }

    /// <summary>
    /// Writes a batch script that stops the processes, swaps each staged file in with a .bak copy
    /// of the old one, writes the settings JSON only if every swap succeeded, restarts the service
    /// and deletes itself.
    /// </summary>
    private static async Task<string> CreateApplyScriptAsync(
        string appDir,
        IEnumerable<eViewRemoteUpdateFile> filesToUpdate,
        int updateType,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        // A new folder with a random name for each script, made by this process, so no other user
        // can have made the folder or the script first.
        string scriptDir = Directory.CreateTempSubdirectory("MyDeskViewerUpd").FullName;
        // Local time in the name only helps identify the file; uniqueness comes from the random
        // folder above.
        string scriptPath = Path.Combine(scriptDir, "apply-eview-update-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".cmd");

        var script = new StringBuilder();
        script.AppendLine("@echo off");
        script.AppendLine("setlocal EnableExtensions");
        script.AppendLine("echo eView update apply started %date% %time%");
        // The first two-second wait gives the launching process time to finish before the service
        // is stopped and both executables are force-killed.
        script.AppendLine("timeout /t 2 /nobreak >nul");
        script.AppendLine("sc stop \"MyDeskViewerSvc\" >nul 2>nul");
        script.AppendLine("taskkill /f /im \"MyDeskViewer.exe\" >nul 2>nul");
        script.AppendLine("taskkill /f /im \"MyDeskViewerSvc.exe\" >nul 2>nul");
        script.AppendLine("timeout /t 2 /nobreak >nul");
        // APPLY_FAILED collects failures from every file; only the settings steps check it.
        script.AppendLine("set \"APPLY_FAILED=0\"");

        foreach (var remote in filesToUpdate)
        {
            string fileName = Path.GetFileName(remote.FileName);
            string finalPath = Path.Combine(appDir, fileName);
            string stagedPath = GetStagedPath(finalPath);
            // The previous .bak is removed first, the current file becomes the new .bak and the
            // staged file is moved in; .bak files remain after a successful run, and earlier files
            // stay replaced when a later one fails.
            string backupPath = finalPath + ".bak";

            script.AppendLine("echo Applying " + EscapeCmdText(fileName));
            script.AppendLine("if exist \"" + backupPath + "\" del /f /q \"" + backupPath + "\" >nul 2>nul");
            script.AppendLine("if exist \"" + finalPath + "\" move /y \"" + finalPath + "\" \"" + backupPath + "\" >nul");
            script.AppendLine("move /y \"" + stagedPath + "\" \"" + finalPath + "\" >nul");
            // Checks the exit status of the move just above; the following existence test catches
            // a move that reported success but left no file.
            script.AppendLine("if errorlevel 1 set \"APPLY_FAILED=1\"");
            script.AppendLine("if not exist \"" + finalPath + "\" set \"APPLY_FAILED=1\"");
        }

        // The preference is read when the script is built; example: a beta preference with a newer
        // normal package gives {"version":1,"updateType":1,"installedUpdateType":0}, assuming Read
        // returns 1.
        int preferredUpdateType = eViewUpdatePreference.Read();
        int installedUpdateType = eViewUpdatePreference.Normalize(updateType);
        string settingsPath = eViewUpdatePreference.SettingsPath;
        // A settings path with no directory part falls back to the shared marker folder.
        string settingsDir = Path.GetDirectoryName(settingsPath) ?? MarkerDirectory;
        string settingsTmpPath = settingsPath + ".apply.tmp";
        string settingsJson = "{\"version\":1,\"updateType\":" + preferredUpdateType.ToString(CultureInfo.InvariantCulture) +
            ",\"installedUpdateType\":" + installedUpdateType.ToString(CultureInfo.InvariantCulture) + "}";
        string installedTypePath = eViewUpdatePreference.GetInstalledTypePath(appDir);
        string sharedInstalledTypePath = eViewUpdatePreference.SharedInstalledTypePath;
        string legacyPreferencePath = eViewUpdatePreference.LegacyPreferencePath;

        // Every settings step is guarded by APPLY_FAILED, so a failed file swap leaves the old
        // settings untouched.
        script.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if not exist \"" + settingsDir + "\" mkdir \"" + settingsDir + "\" >nul 2>nul");
        // The JSON goes to a temporary file first and is then moved over the real one, so a reader
        // never sees a half-written settings file.
        script.AppendLine("if \"%APPLY_FAILED%\"==\"0\" >\"" + settingsTmpPath + "\" echo " + settingsJson);
        script.AppendLine("if \"%APPLY_FAILED%\"==\"0\" move /y \"" + settingsTmpPath + "\" \"" + settingsPath + "\" >nul");
        script.AppendLine("if errorlevel 1 set \"APPLY_FAILED=1\"");
        // The per-app, shared installed-type and legacy preference files are removed only after
        // the settings move has succeeded.
        script.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if exist \"" + installedTypePath + "\" del /f /q \"" + installedTypePath + "\" >nul 2>nul");
        script.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if exist \"" + sharedInstalledTypePath + "\" del /f /q \"" + sharedInstalledTypePath + "\" >nul 2>nul");
        script.AppendLine("if \"%APPLY_FAILED%\"==\"0\" if exist \"" + legacyPreferencePath + "\" del /f /q \"" + legacyPreferencePath + "\" >nul 2>nul");
        script.AppendLine("timeout /t 1 /nobreak >nul");
        // The service is started whether or not the swap failed.
        script.AppendLine("sc start \"MyDeskViewerSvc\" >nul 2>nul");
        script.AppendLine("echo eView update apply finished %date% %time%");
        // %~f0 is the script's own full path, so the script deletes itself; its random folder
        // stays behind.
        script.AppendLine("del /f /q \"%~f0\" >nul 2>nul");

        await File.WriteAllTextAsync(scriptPath, script.ToString(), Encoding.ASCII, cancellationToken);
        await LogAsync(callbacks, source, "Apply script written: " + scriptPath);
        return scriptPath;
    }

    /// <summary>
    /// Starts the script hidden under cmd.exe without waiting; cmd strips the outer pair of quotes,
    /// so a path with spaces survives, e.g. /c ""C:\T\x.cmd"".
    /// </summary>
    private static void LaunchApplyScript(string scriptPath, string source)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"\"" + scriptPath + "\"\"",
            WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? Path.GetTempPath(),
            UseShellExecute = false,
            CreateNoWindow = true
        });
        global::elmetix.elog.log(ElogPrefix, source, "Apply script process started.", false, "LaunchApplyScript");
    }

    /// <summary>
    /// Example: app.dll is staged as app.dll.MyDeskViewerUpd.tmp; IsForbiddenFileName rejects .tmp
    /// names, so a staged name can never be a manifest entry.
    /// </summary>
    private static string GetStagedPath(string finalPath)
    {
        return finalPath + ".MyDeskViewerUpd.tmp";
    }

    /// <summary>
    /// Caret-escapes &amp;, |, &lt; and &gt; for the echo lines only; "a&amp;b.dll" becomes
    /// "a^&amp;b.dll". Paths inside quotes are not passed through it.
    /// </summary>
    private static string EscapeCmdText(string text)
    {
        return (text ?? "").Replace("&", "^&").Replace("|", "^|").Replace(">", "^>").Replace("<", "^<");
    }

    /// <summary>
    /// Decides replacement in steps: missing file yes; both versions parse and remote is lower no,
    /// even if the hash differs; remote higher yes; otherwise a differing manifest hash decides,
    /// and without a hash the text comparison in IsRemoteNewer does.
    /// </summary>
    private static bool IsUpdateNeeded(string localPath, string localVersion, string localSha256, eViewRemoteUpdateFile remote)
    {
        if (remote == null)
        {
            return false;
        }

        if (!File.Exists(localPath))
        {
            return true;
        }

        if (TryGetVersionNumber(remote.Version, out Version remoteVersion) &&
            TryGetVersionNumber(localVersion, out Version localVersionNumber))
        {
            // Refusing lower remote versions keeps a locally newer build from being downgraded.
            if (remoteVersion < localVersionNumber)
            {
                return false;
            }

            if (remoteVersion > localVersionNumber)
            {
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(remote.Sha256))
        {
            // The file exists at this point, so localSha256 is a real hash or "" after a read
            // error, and "" never matches, forcing an update.
            return !UpdateIntegrity.FixedTimeEqualsHex(localSha256 ?? "", remote.Sha256);
        }

        return IsRemoteNewer(localVersion, remote.Version);
    }

    /// <summary>
    /// Decides the installation kind in order: sender executable in the folder, then service
    /// executable, then the running process name, then a folder named like the service, else the
    /// sender kind; a folder holding both executables counts as the sender kind.
    /// </summary>
    private static string GetAppUpdateKind(string appDir)
    {
        string normalizedAppDir;
        try
        {
            normalizedAppDir = Path.GetFullPath(appDir ?? "").TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // GetFullPath failed, so the raw text is used and later file checks simply find
            // nothing.
            normalizedAppDir = appDir ?? "";
        }

        if (!string.IsNullOrWhiteSpace(normalizedAppDir) &&
            File.Exists(Path.Combine(normalizedAppDir, "MyDeskViewer.exe")))
        {
            return SenderProcessName;
        }

        if (!string.IsNullOrWhiteSpace(normalizedAppDir) &&
            File.Exists(Path.Combine(normalizedAppDir, "MyDeskViewerSvc.exe")))
        {
            return ServiceProcessName;
        }

        string currentProcessName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (currentProcessName.Equals(SenderProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return SenderProcessName;
        }

        if (currentProcessName.Equals(ServiceProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return ServiceProcessName;
        }

        string folderName = "";
        try
        {
            folderName = new DirectoryInfo(normalizedAppDir).Name;
        }
        catch
        {
        }

        if (folderName.Equals(ServiceProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return ServiceProcessName;
        }

        return SenderProcessName;
    }

    /// <summary>
    /// Allows files with a supported name under three rules: kind "app" only for .dll files, the
    /// installation's own kind for its project files, and the service kind for service project
    /// files in any installation; every other kind is rejected.
    /// </summary>
    private static bool IsRemoteAllowedForKind(eViewRemoteUpdateFile remote, string appKind)
    {
        string remoteKind = (remote.Kind ?? "").Trim();
        string fileName = Path.GetFileName(remote.FileName ?? "");

        if (!IsSupportedFileName(fileName))
        {
            return false;
        }

        if (remoteKind.Equals("app", StringComparison.OrdinalIgnoreCase))
        {
            return IsSharedFile(fileName);
        }

        if (remoteKind.Equals(appKind, StringComparison.OrdinalIgnoreCase))
        {
            return IsProjectFileForKind(fileName, appKind);
        }

        if (remoteKind.Equals(ServiceProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return IsProjectFileForKind(fileName, ServiceProcessName);
        }

        return false;
    }

    /// <summary>
    /// Example with kind X: X.exe (base X) and X.Core.dll (base X.Core) pass, while XY.dll fails
    /// because its base neither equals X nor starts with "X.".
    /// </summary>
    private static bool IsProjectFileForKind(string fileName, string appKind)
    {
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        appKind = (appKind ?? "").Trim();

        if (string.IsNullOrWhiteSpace(baseName) || string.IsNullOrWhiteSpace(appKind))
        {
            return false;
        }

        return baseName.Equals(appKind, StringComparison.OrdinalIgnoreCase)
            || baseName.StartsWith(appKind + ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared files are recognised only by the .dll extension.
    /// </summary>
    private static bool IsSharedFile(string fileName)
    {
        fileName = Path.GetFileName(fileName);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        return fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After the forbidden-name filter, only .exe, .dll, .json and .config files are accepted.
    /// </summary>
    private static bool IsSupportedFileName(string fileName)
    {
        fileName = Path.GetFileName(fileName);

        if (IsForbiddenFileName(fileName))
        {
            return false;
        }

        string ext = Path.GetExtension(fileName).ToLowerInvariant();

        return ext == ".exe" ||
               ext == ".dll" ||
               ext == ".json" ||
               ext == ".config";
    }

    /// <summary>
    /// Rejects blank names, names containing BROKN, BROKEN or ".new.", build outputs and staged or
    /// backup copies (.tmp, .bak); project.assets.json and .dgspec.json files are refused even
    /// though .json is otherwise accepted.
    /// </summary>
    private static bool IsForbiddenFileName(string fileName)
    {
        fileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(fileName)) return true;
        if (fileName.Contains("BROKN", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.Contains("BROKEN", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.Contains(".new.", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.Equals("project.assets.json", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.EndsWith(".dgspec.json", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Deletes every top-level file not in the allowed set and every top-level subdirectory with
    /// its contents; per-item errors are counted and logged, and cancellation throws between items.
    /// </summary>
    private static async Task<eViewCleanupResult> CleanupUnrelatedLocalFilesAsync(
        string appDir,
        IEnumerable<eViewRemoteUpdateFile> allowedRemoteFiles,
        string appKind,
        string source,
        eViewUpdateCallbacks? callbacks,
        CancellationToken cancellationToken)
    {
        var result = new eViewCleanupResult();

        if (string.IsNullOrWhiteSpace(appDir) || !Directory.Exists(appDir))
        {
            return result;
        }

        string fullAppDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var allowedNames = BuildAllowedLocalFileNames(allowedRemoteFiles, appKind, fullAppDir);

        // Kept as a guard, though the allowed set built here always holds at least one installer
        // name.
        if (allowedNames.Count == 0)
        {
            await LogAsync(callbacks, source, "Cleanup skipped because allowed file list is empty.");
            return result;
        }

        foreach (string filePath in Directory.GetFiles(fullAppDir, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string fileName = Path.GetFileName(filePath);

            if (allowedNames.Contains(fileName))
            {
                result.KeptCount++;
                continue;
            }

            try
            {
                var info = new FileInfo(filePath);
                // The hash is computed only for the log line.
                string sha256 = info.Exists ? GetFileSha256(filePath) : "";

                await LogAsync(
                    callbacks,
                    source,
                    $"Cleanup deleting unrelated file: {fileName}, size={info.Length}, md5={ShortHash(sha256)}");

                File.Delete(filePath);

                // A delete that did not throw but left the file in place is counted as an error,
                // not a deletion.
                if (File.Exists(filePath))
                {
                    result.ErrorCount++;
                    await LogAsync(callbacks, source, "Cleanup delete failed, file still exists: " + fileName);
                }
                else
                {
                    result.DeletedCount++;
                }
            }
            catch (Exception ex)
            {
                result.ErrorCount++;
                await LogAsync(callbacks, source, "Cleanup delete error for " + fileName + ": " + ex.Message);
            }
        }

        // The allowed set holds only file names, so every subdirectory is removed regardless of
        // name; each one adds one to DeletedCount.
        foreach (string dirPath in Directory.GetDirectories(fullAppDir, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string folderName = Path.GetFileName(dirPath);
            try
            {
                await LogAsync(callbacks, source, "Cleanup deleting unrelated directory: " + folderName);
                Directory.Delete(dirPath, true);
                result.DeletedCount++;
            }
            catch (Exception ex)
            {
                result.ErrorCount++;
                await LogAsync(callbacks, source, "Cleanup directory error for " + folderName + ": " + ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Case-insensitive set of file names cleanup must keep: the manifest files allowed for this
    /// kind plus the installer executable.
    /// </summary>
    private static HashSet<string> BuildAllowedLocalFileNames(IEnumerable<eViewRemoteUpdateFile> allowedRemoteFiles, string appKind, string appDir)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var remote in allowedRemoteFiles)
        {
            if (IsRemoteAllowedForKind(remote, appKind))
            {
                string fileName = Path.GetFileName(remote.FileName ?? "");
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    result.Add(fileName);
                }
            }
        }

        AddInstalledMaintenanceFile(result, appDir);
        return result;
    }

    /// <summary>
    /// Keeps the installer named in the registry when its full path lies inside appDir; if the key
    /// is missing, unreadable or points elsewhere, the two default installer names are kept
    /// instead.
    /// </summary>
    private static void AddInstalledMaintenanceFile(HashSet<string> allowedNames, string appDir)
    {
        bool addedInstalledFile = false;

        try
        {
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = local.OpenSubKey(InstallRegistrySubKey, false);
            string installerPath = Convert.ToString(key?.GetValue("InstallerPath"), CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(installerPath))
            {
                // The trailing separator makes the prefix test exact: C:\App2\setup.exe does not
                // match C:\App\.
                string fullAppDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullInstallerPath = Path.GetFullPath(installerPath);
                if (fullInstallerPath.StartsWith(fullAppDir, StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = Path.GetFileName(fullInstallerPath);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        allowedNames.Add(fileName);
                        addedInstalledFile = true;
                    }
                }
            }
        }
        catch
        {
        }

        if (!addedInstalledFile)
        {
            allowedNames.Add("MyDeskViewerIns.exe");
            allowedNames.Add("MyDeskViewerOffline.exe");
        }
    }

    /// <summary>
    /// Top-level files only; a file whose size cannot be read is skipped, while a hash read error
    /// gives "" for that file.
    /// </summary>
    private static List<eViewLocalFileState> BuildLocalFileSnapshot(string appDir)
    {
        var result = new List<eViewLocalFileState>();
        if (!Directory.Exists(appDir))
        {
            return result;
        }

        foreach (string filePath in Directory.GetFiles(appDir, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var info = new FileInfo(filePath);
                result.Add(new eViewLocalFileState
                {
                    FileName = info.Name,
                    SizeBytes = info.Length,
                    Sha256 = GetFileSha256(filePath)
                });
            }
            catch
            {
            }
        }

        return result;
    }

    private static string GetLocalFileVersion(string filePath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(filePath);
            if (!string.IsNullOrWhiteSpace(info.FileVersion))
            {
                return info.FileVersion.Trim();
            }

            if (!string.IsNullOrWhiteSpace(info.ProductVersion))
            {
                return info.ProductVersion.Trim();
            }
        }
        catch
        {
        }

        try
        {
            var assemblyName = System.Reflection.AssemblyName.GetAssemblyName(filePath);
            if (assemblyName?.Version != null)
            {
                return assemblyName.Version.ToString();
            }
        }
        catch
        {
        }

        return "0.0.0.0";
    }

    /// <summary>
    /// Release version of one channel: the version of the entry named kind + ".exe" for that kind,
    /// else the manifest's BetaVersion or NormalVersion, else the first non-blank version of that
    /// type, else "".
    /// </summary>
    private static string ResolveManifestReleaseVersion(EViewApiUpdateManifestResponse manifest, string appKind, int updateType)
    {
        updateType = eViewUpdatePreference.Normalize(updateType);
        string normalizedKind = (appKind ?? "").Trim();
        string expectedExe = string.IsNullOrWhiteSpace(normalizedKind) ? "" : normalizedKind + ".exe";

        var ownerEntry = manifest.Files.FirstOrDefault(x =>
            eViewUpdatePreference.Normalize(x.UpdateType) == updateType &&
            string.Equals((x.AppKind ?? "").Trim(), normalizedKind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(x.FileName ?? ""), expectedExe, StringComparison.OrdinalIgnoreCase));

        if (ownerEntry != null && !string.IsNullOrWhiteSpace(ownerEntry.Version))
        {
            return ownerEntry.Version.Trim();
        }

        string fallback = updateType == 1 ? manifest.BetaVersion : manifest.NormalVersion;
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback.Trim();
        }

        return manifest.Files
            .Where(x => eViewUpdatePreference.Normalize(x.UpdateType) == updateType)
            .Select(x => (x.Version ?? "").Trim())
            .FirstOrDefault(x => x.Length > 0) ?? "";
    }

    /// <summary>
    /// An unparsable candidate never wins and an unparsable reference always loses; example: "2.4"
    /// against "" returns true, "" against "2.4" returns false.
    /// </summary>
    private static bool IsStrictlyNewerVersion(string candidateVersion, string referenceVersion)
    {
        if (!TryGetVersionNumber(candidateVersion, out Version candidate))
        {
            return false;
        }

        if (!TryGetVersionNumber(referenceVersion, out Version reference))
        {
            return true;
        }

        return candidate > reference;
    }

    /// <summary>
    /// With both versions numeric the larger wins; otherwise any case-insensitive text difference
    /// counts as newer, e.g. local "1.0-rc" and remote "1.0" give true.
    /// </summary>
    private static bool IsRemoteNewer(string localVersion, string remoteVersion)
    {
        if (TryGetVersionNumber(remoteVersion, out Version remote) &&
            TryGetVersionNumber(localVersion, out Version local))
        {
            return remote > local;
        }

        return !string.Equals(localVersion ?? "", remoteVersion ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips build metadata after '+', so "2.1.0+abc" parses as 2.1.0; Version.TryParse needs two
    /// to four numeric parts, so "2" and "2.1.0-beta" fail.
    /// </summary>
    private static bool TryGetVersionNumber(string? text, out Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string trimmed = text.Trim();
        int plusIndex = trimmed.IndexOf('+');
        if (plusIndex >= 0)
        {
            trimmed = trimmed.Substring(0, plusIndex);
        }

        return Version.TryParse(trimmed, out version);
    }

    /// <summary>
    /// Returns a lowercase hex SHA-256 digest, matching the Sha256 value of the manifest mapping.
    /// Any read error yields "" rather than throwing.
    /// </summary>
    private static string GetFileSha256(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Same SHA-256 hex form as GetFileSha256, computed over an in-memory buffer; returns "" on
    /// failure.
    /// </summary>
    private static string GetBytesSha256(byte[] data)
    {
        try
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Log form of a hash: at most its first eight characters, "" for blank input.
    /// </summary>
    private static string ShortHash(string? hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) return "";
        hash = hash.Trim();
        return hash.Length <= 8 ? hash : hash.Substring(0, 8);
    }

    /// <summary>
    /// Blank input becomes "unknown", and CR and LF become spaces so a source stays on one log
    /// line.
    /// </summary>
    private static string NormalizeSource(string? source)
    {
        source = (source ?? "").Trim();
        return string.IsNullOrWhiteSpace(source) ? "unknown" : source.Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Writes to the shared log first, then to the optional callback; callback exceptions are
    /// swallowed so logging never stops an update.
    /// </summary>
    private static async Task LogAsync(eViewUpdateCallbacks? callbacks, string source, string text)
    {
        await global::elmetix.elog.log(ElogPrefix, source, text, false, "LogAsync");

        if (callbacks?.LogAsync != null)
        {
            try
            {
                await callbacks.LogAsync(text);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Removes this update type's marker when the run is skipped; a missing marker is fine and a
    /// failed delete is only logged.
    /// </summary>
    private static async Task ClearMarkerAsync(string markerPath, string source, string reason, eViewUpdateCallbacks? callbacks)
    {
        try
        {
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
                await LogAsync(callbacks, source, $"Update marker cleared. reason={reason}, marker={markerPath}");
            }
        }
        catch (Exception ex)
        {
            await LogAsync(callbacks, source, $"Update marker clear failed. reason={reason}, marker={markerPath}, error={ex.Message}");
        }
    }

    /// <summary>
    /// The Notify helpers call the UI callbacks synchronously on the calling thread and ignore any
    /// exception they throw.
    /// </summary>
    private static void NotifySummary(eViewUpdateCallbacks? callbacks, string text)
    {
        try
        {
            callbacks?.SummaryChanged?.Invoke(text);
        }
        catch
        {
        }
    }

    private static void NotifyFilesLoaded(eViewUpdateCallbacks? callbacks, IReadOnlyList<eViewUpdateFileState> files)
    {
        try
        {
            callbacks?.FilesLoaded?.Invoke(files);
        }
        catch
        {
        }
    }

    private static void NotifyFileProgress(eViewUpdateCallbacks? callbacks, eViewUpdateFileProgress progress)
    {
        try
        {
            callbacks?.FileProgressChanged?.Invoke(progress);
        }
        catch
        {
        }
    }

    private static void NotifyTotalProgress(eViewUpdateCallbacks? callbacks, int done, int total)
    {
        try
        {
            callbacks?.TotalProgressChanged?.Invoke(done, total);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sha256 holds the manifest's SHA-256 hex value.
    /// </summary>
    private sealed class eViewRemoteUpdateFile
    {
        /// <summary>
        /// Manifest file id, passed to the download call when staging.
        /// </summary>
        public long Id { get; init; }
        /// <summary>
        /// Must equal the channel chosen for the run, or the file is dropped before its signature
        /// is checked.
        /// </summary>
        public int UpdateType { get; init; }
        public string Kind { get; init; } = "app";
        public string FileName { get; init; } = "";
        public string Version { get; init; } = "0.0.0.0";
        public string Sha256 { get; init; } = "";
        public long SizeBytes { get; init; }
        /// <summary>
        /// Base64 signature checked by VerifySignatureBase64 over the channel, type, kind, name,
        /// version, size and hash.
        /// </summary>
        public string Signature { get; init; } = "";
    }

    /// <summary>
    /// Counters for one cleanup pass; DeletedCount includes removed directories as well as files.
    /// </summary>
    private sealed class eViewCleanupResult
    {
        public int DeletedCount { get; set; }
        public int KeptCount { get; set; }
        public int ErrorCount { get; set; }
    }

    private sealed class eViewLocalFileState
    {
        public string FileName { get; init; } = "";
        public long SizeBytes { get; init; }
        public string Sha256 { get; init; } = "";
    }

    /// <summary>
    /// Message is empty on success and carries the logged explanation on failure.
    /// </summary>
    private sealed class eViewDirectoryWriteProbeResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
    }
}
