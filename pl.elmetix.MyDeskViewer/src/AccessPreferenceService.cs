/*
 * Reads and writes, on the server, a per-machine flag for whether access is allowed without a
 * prompt, and caches the last value the server returned. GetAsync and SetAsync share one
 * semaphore, so only one request runs at a time. Each sends the machine id and the local machine
 * secret, and retries only while the server rejects that secret. Until a call succeeds,
 * CurrentAllowWithoutPassword reports the default of true.
 */
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

internal static class AccessPreferenceService
{
    /// <summary>
    /// This counts total attempts, not extra retries: 12 attempts allow at most 11 waits of 500 ms,
    /// about 5.5 s, before the rejection reaches the caller.
    /// </summary>
    private const int MachineAuthRetryCount = 12;
    private static readonly TimeSpan MachineAuthRetryDelay = TimeSpan.FromMilliseconds(500);
    private static readonly SemaphoreSlim Sync = new(1, 1);

    /// <summary>
    /// Changes only after the server answers with Ok; a failed call leaves the previous value in
    /// place.
    /// </summary>
    private static bool _allowWithoutPassword = true;

    internal static bool CurrentAllowWithoutPassword => _allowWithoutPassword;

    internal static async Task<bool> GetAsync(CancellationToken ct = default)
    {
        // The wait happens before the try, so if cancellation ends it, the finally does not
        // release a slot that was never taken.
        await Sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var apiClient = new api();

            string machineId = AccessPasswordService.GetMachineId();
            // Read once outside the loop, so every retry resends the same secret.
            string machineSecret = LocalMachinePreferences.GetOrCreateMachineSecret();

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    EViewApiMachineAccessPreferenceResponse response = await apiClient.GetMachineAccessPreferenceAsync(
                        machineId,
                        machineSecret,
                        ct).ConfigureAwait(false);
                    if (!response.Ok)
                    {
                        throw new InvalidOperationException("The server did not return the machine access preference.");
                    }

                    _allowWithoutPassword = response.AllowWithoutPrompt;
                    return _allowWithoutPassword;
                }
                catch (EViewApiException ex) when (ex.Code.Equals("machine_secret_rejected", StringComparison.OrdinalIgnoreCase) &&
                                                  attempt < MachineAuthRetryCount)
                {
                    // Only a machine_secret_rejected error before the last attempt gets here. Any
                    // other error, a reply that is not Ok, or the final rejection leaves the
                    // method.
                    await Task.Delay(MachineAuthRetryDelay, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            Sync.Release();
        }
    }

    internal static async Task<bool> SetAsync(bool enabled, CancellationToken ct = default)
    {
        await Sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var apiClient = new api();

            string machineId = AccessPasswordService.GetMachineId();
            string machineSecret = LocalMachinePreferences.GetOrCreateMachineSecret();

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    EViewApiMachineAccessPreferenceResponse response = await apiClient.SetMachineAccessPreferenceAsync(
                        machineId,
                        machineSecret,
                        enabled,
                        ct).ConfigureAwait(false);
                    if (!response.Ok)
                    {
                        throw new InvalidOperationException("The server did not save the machine access preference.");
                    }

                    // Caches the value the server reports back, not the requested one.
                    _allowWithoutPassword = response.AllowWithoutPrompt;
                    return _allowWithoutPassword;
                }
                catch (EViewApiException ex) when (ex.Code.Equals("machine_secret_rejected", StringComparison.OrdinalIgnoreCase) &&
                                                  attempt < MachineAuthRetryCount)
                {
                    await Task.Delay(MachineAuthRetryDelay, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            Sync.Release();
        }
    }
}
