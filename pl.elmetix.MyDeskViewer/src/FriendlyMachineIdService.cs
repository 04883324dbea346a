/*
 * Maps this machine's raw identifier to a short server-assigned friendly ID and decides which of
 * the two to display. State lives in static fields guarded by Sync and is loaded lazily from the
 * current user's registry on first access. Each entry point calls Initialize under that lock
 * before it reads the fields. A startup loop retries the server request, with RequestLock allowing
 * one request in flight, then caches the answer to the registry and raises Changed. Toggling the
 * display mode saves the preference and raises Changed outside Sync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer
{
    internal static class FriendlyMachineIdService
    {
        private const string RegistryPath =
            @"Software\elmetix.pl\MyDeskViewer\FriendlyMachineId";

        /// <summary>
        /// Sync guards the cached fields and the one-time load. RequestLock is a semaphore because
        /// a plain lock cannot be held across the await on the server call.
        /// </summary>
        private static readonly object Sync = new();
        private static readonly SemaphoreSlim RequestLock = new(1, 1);

        /// <summary>
        /// Set before the registry read, so a failed read is not retried and the fields keep their
        /// defaults: friendly shown, no ID.
        /// </summary>
        private static bool _loaded;
        private static string _originalMachineId = "";
        private static string _friendlyId = "";
        private static bool _showFriendly = true;

        internal static event Action? Changed;
        internal static bool HasFriendlyId { get { lock (Sync) { Initialize(); return _friendlyId.Length > 0; } } }
        internal static bool ShowingFriendlyId { get { lock (Sync) { Initialize(); return _showFriendly && _friendlyId.Length > 0; } } }

        /// <summary>
        /// Returns the friendly ID only when showing is on and the cached ID was stored for this
        /// original, compared case-insensitively. For example, if the ID is cached for "ABC",
        /// asking for " abc " gives the friendly ID, while another machine's ID comes back trimmed.
        /// </summary>
        internal static string GetDisplayId(string? originalId = null)
        {
            string original = (originalId ?? AccessPasswordService.GetMachineId()).Trim();
            lock (Sync)
            {
                Initialize();
                return _showFriendly && _friendlyId.Length > 0 &&
                    string.Equals(_originalMachineId, original, StringComparison.OrdinalIgnoreCase)
                    ? _friendlyId
                    : original;
            }
        }

        /// <summary>
        /// Returns false and changes nothing when no friendly ID is cached. Otherwise it flips the
        /// preference, saves it and notifies listeners after leaving the lock.
        /// </summary>
        internal static bool ToggleDisplayMode()
        {
            lock (Sync)
            {
                Initialize();
                if (_friendlyId.Length == 0)
                    return false;

                _showFriendly = !_showFriendly;
                SaveCache();
            }
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Makes up to 18 attempts and waits after each failure: 5 s after the first three, then 20
        /// s, so 3×5 + 15×20 = 315 s at most. Other exceptions are swallowed and count as failures,
        /// and cancellation ends the loop quietly.
        /// </summary>
        internal static async Task EnsureAssignedOnStartupAsync(CancellationToken ct)
        {
            for (int attempt = 0; attempt < 18 && !ct.IsCancellationRequested; attempt++)
            {
                try
                {
                    if (await TryEnsureAssignedAsync(ct).ConfigureAwait(false))
                        break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception) { }

                try
                {
                    await Task.Delay(attempt < 3 ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }

        /// <summary>
        /// True when a valid ID is already cached for this machine or was just received. False when
        /// the machine ID or API key is empty or the reply fails IsFriendlyId. Exceptions from the
        /// call reach the retry loop.
        /// </summary>
        private static async Task<bool> TryEnsureAssignedAsync(CancellationToken ct)
        {
            // The finally block releases the semaphore on every return path, including the early
            // returns.
            await RequestLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string original = AccessPasswordService.GetMachineId().Trim();
                string apiKey = UpdateService.GetCurrentApiKey()?.Trim() ?? "";
                if (original.Length == 0 || apiKey.Length == 0)
                    return false;

                // Skips the server call when an earlier attempt already cached an ID for this
                // machine.
                lock (Sync)
                {
                    Initialize();
                    if (_friendlyId.Length > 0 &&
                        string.Equals(_originalMachineId, original, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // The language must be exactly two ASCII letters after trimming and lowercasing.
                // For example, "PL " becomes "pl", while "en-us" falls back to "en".
                string language = (UpdateService.GetCurrentLanguage() ?? "en").Trim().ToLowerInvariant();
                if (!IsAsciiLanguage(language))
                    language = "en";

                var request = new EViewApiFriendlyMachineIdRequest
                {
                    MachineId = original,
                    MachineSecret = LocalMachinePreferences.GetOrCreateMachineSecret(),
                    Language = language
                };

                using var client = new api();
                EViewApiFriendlyMachineIdResponse response =
                    await client.GetFriendlyMachineIdAsync(request, ct)
                        .ConfigureAwait(false);

                string id = response.FriendlyId?.Trim().ToLowerInvariant() ?? "";
                if (!IsFriendlyId(id))
                    return false;

                // Saves and notifies only when the ID or original differs ordinally, so identical
                // answers never rewrite the registry or fire Changed.
                bool save;
                lock (Sync)
                {
                    save = !string.Equals(_friendlyId, id, StringComparison.Ordinal) ||
                        !string.Equals(_originalMachineId, original, StringComparison.Ordinal);
                    _originalMachineId = original;
                    _friendlyId = id;
                    if (save)
                        SaveCache();
                }

                if (save)
                    NotifyChanged();
                return true;
            }
            finally
            {
                RequestLock.Release();
            }
        }

        private static bool IsAsciiLanguage(string value)
        {
            return value.Length == 2 &&
                value[0] is >= 'a' and <= 'z' &&
                value[1] >= 'a' && value[1] <= 'z';
        }

        /// <summary>
        /// Accepts 3–10 lowercase letters followed by at least one digit and nothing else, in 4–64
        /// characters. A leading zero is refused unless the number is the single digit 0. For
        /// example, "desk42" and "desk0" pass, while "desk042", "ab12" and "desk" fail.
        /// </summary>
        private static bool IsFriendlyId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 4 || value.Length > 64)
                return false;

            string id = value.Trim().ToLowerInvariant();
            int index = 0;
            while (index < id.Length && id[index] is >= 'a' and <= 'z')
                index++;

            if (index < 3 || index > 10 || index == id.Length)
                return false;
            if (id.Length - index > 64 - index || (id.Length - index > 1 && id[index] == '0'))
                return false;

            for (int i = index; i < id.Length; i++)
            {
                if (id[i] is < '0' or > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The caller must hold Sync. A stored ID is used only if it passes IsFriendlyId and was
        /// saved for the current machine ID. ShowFriendly stays true unless the stored value is
        /// exactly "0", and read errors leave the defaults in place.
        /// </summary>
        private static void Initialize()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, false);
                _showFriendly = !string.Equals(key?.GetValue("ShowFriendly")?.ToString(), "0", StringComparison.Ordinal);
                string original = key?.GetValue("OriginalMachineId")?.ToString()?.Trim() ?? "";
                string friendly = key?.GetValue("FriendlyId")?.ToString()?.Trim().ToLowerInvariant() ?? "";
                if (IsFriendlyId(friendly) &&
                    string.Equals(original, AccessPasswordService.GetMachineId(), StringComparison.OrdinalIgnoreCase))
                {
                    _originalMachineId = original;
                    _friendlyId = friendly;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The caller holds Sync. The preference is always written, but the ID pair only when one
        /// is known, so an empty ID never overwrites a stored pair. Errors are swallowed.
        /// </summary>
        private static void SaveCache()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath, true);
                if (key is null)
                    return;
                key.SetValue("ShowFriendly", _showFriendly ? "1" : "0", RegistryValueKind.String);
                if (_friendlyId.Length == 0)
                    return;
                key.SetValue("OriginalMachineId", _originalMachineId, RegistryValueKind.String);
                key.SetValue("FriendlyId", _friendlyId, RegistryValueKind.String);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A throwing handler is swallowed so it cannot break toggling or the startup loop.
        /// </summary>
        private static void NotifyChanged()
        {
            try { Changed?.Invoke(); }
            catch (Exception) { }
        }
    }
}
