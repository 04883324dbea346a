/*
 * Decides whether a leftover update marker file under the common application data folder may be
 * deleted before a forced update, and deletes it only if nothing argues for keeping it.
 * PrepareForcedUpdateAsync drives the whole path: it waits until the marker is at least the
 * minimum age, then keeps it if staged update files sit in the application folder, if the marker
 * names another live process, or if the file cannot be opened exclusively. The helpers swallow
 * their own exceptions and return a fixed fallback value, so the main method never throws from a
 * check. Every outcome is logged through elog.log with the request id.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using elmetix;
namespace pl.elmetix.MyDeskViewer
{
    internal static partial class UpdateMarkerRecovery
    {
        private static readonly string MarkerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "elmetix.pl",
            "eView",
            "eViewUpdate.tmp");
        /// <summary>
        /// A marker younger than this many seconds makes the forced update wait out the remainder
        /// before any other check runs.
        /// </summary>
        private const int MinimumMarkerAgeSeconds = 15;

        /// <summary>
        /// Accepts pid, "pid" or processId in any case, then ':', '=' or '|', capturing 1 to 10
        /// digits; for example {"pid": 4321} yields 4321.
        /// </summary>
        [GeneratedRegex(
            @"(?:\""?pid\""?|processId)\s*[:=|]\s*(?<pid>[0-9]{1,10})",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        private static partial Regex ProcessIdRegex();

        public static async Task PrepareForcedUpdateAsync(string appDir, string requestId)
        {
            if (!File.Exists(MarkerPath))
            {
                return;
            }

            TimeSpan markerAge = GetMarkerAge();
            if (markerAge < TimeSpan.FromSeconds(MinimumMarkerAgeSeconds))
            {
                // Example: a marker 6.2 s old gives a delay of 8.8 s, logged as remainingMs=8800.
                TimeSpan delay = TimeSpan.FromSeconds(MinimumMarkerAgeSeconds) - markerAge;
                await elog.log(
                    "UpdateMarkerRecovery",
                    "PrepareForcedUpdateAsync",
                    $"Forced update waits for marker safety window, requestId={requestId}, remainingMs={(int)Math.Ceiling(delay.TotalMilliseconds)}, path={MarkerPath}",
                    false,
                    "PrepareForcedUpdateAsync");
                await Task.Delay(delay);
            }

            // Checked again because the marker may have been removed by its owner during the wait.
            if (!File.Exists(MarkerPath))
            {
                return;
            }

            if (HasStagedUpdateFiles(appDir))
            {
                await elog.log(
                    "UpdateMarkerRecovery",
                    "PrepareForcedUpdateAsync",
                    "Forced update keeps marker because staged update files exist, requestId=" + requestId + ", path=" + MarkerPath,
                    false,
                    "PrepareForcedUpdateAsync");
                return;
            }

            // A pid equal to this process does not protect the marker, so a marker this process
            // wrote itself can still be removed.
            if (TryReadOwnerProcessId(out int markerPid)
                && markerPid != Environment.ProcessId
                && IsProcessAlive(markerPid))
            {
                await elog.log(
                    "UpdateMarkerRecovery",
                    "PrepareForcedUpdateAsync",
                    $"Forced update keeps marker owned by active process, requestId={requestId}, pid={markerPid}, path={MarkerPath}",
                    false,
                    "PrepareForcedUpdateAsync");
                return;
            }

            // Fails when another handle has the file open, because the probe allows no sharing.
            if (!CanOpenExclusively(MarkerPath))
            {
                await elog.log(
                    "UpdateMarkerRecovery",
                    "PrepareForcedUpdateAsync",
                    "Forced update keeps locked marker, requestId=" + requestId + ", path=" + MarkerPath,
                    false,
                    "PrepareForcedUpdateAsync");
                return;
            }

            try
            {
                // Age is read again only for the log entry, since the wait may have changed it.
                TimeSpan age = GetMarkerAge();
                File.Delete(MarkerPath);
                await elog.log(
                    "UpdateMarkerRecovery",
                    "PrepareForcedUpdateAsync",
                    $"Forced update removed previous check marker, requestId={requestId}, age={(int)age.TotalSeconds}s, path={MarkerPath}",
                    true,
                    "PrepareForcedUpdateAsync");
            }
            catch (Exception ex)
            {
                await elog.log(
                    "UpdateMarkerRecovery",
                    "PrepareForcedUpdateAsync",
                    $"Forced update could not remove marker, requestId={requestId}, path={MarkerPath}, ex={ex.Message}",
                    true,
                    "PrepareForcedUpdateAsync");
            }
        }

        private static bool HasStagedUpdateFiles(string appDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(appDir) || !Directory.Exists(appDir))
                {
                    return false;
                }

                return Directory.EnumerateFiles(appDir, "*.eviewupdate.tmp", SearchOption.TopDirectoryOnly).Any();
            }
            catch
            {
                // An enumeration failure is treated as if staged files exist, so the marker is
                // kept.
                return true;
            }
        }

        private static bool CanOpenExclusively(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // The successful open is the real test; the length comparison only supplies a true
                // result.
                return fs.Length >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static TimeSpan GetMarkerAge()
        {
            try
            {
                DateTime lastWriteUtc = File.GetLastWriteTimeUtc(MarkerPath);
                TimeSpan age = DateTime.UtcNow - lastWriteUtc;
                // A timestamp in the future yields a negative difference, which is clamped to
                // zero.
                return age < TimeSpan.Zero ? TimeSpan.Zero : age;
            }
            catch
            {
                // On failure the age counts as huge, so the caller skips the wait.
                return TimeSpan.MaxValue;
            }
        }

        private static bool TryReadOwnerProcessId(out int processId)
        {
            processId = 0;
            try
            {
                string raw = File.ReadAllText(MarkerPath).Trim();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }

                Match match = ProcessIdRegex().Match(raw);
                if (!match.Success)
                {
                    return false;
                }

                // Ten digits above int.MaxValue fail to parse and report no owner, as does a pid
                // of zero.
                bool parsed = int.TryParse(match.Groups["pid"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out processId);
                return parsed && processId > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsProcessAlive(int processId)
        {
            try
            {
                using Process process = Process.GetProcessById(processId);
                // Any exception, such as no process having that id, is reported as not alive.
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }
}
