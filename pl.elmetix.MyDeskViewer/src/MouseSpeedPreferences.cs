/*
 * Holds the mouse speed percent in memory and syncs it with the server through an authenticated
 * API. Preview changes the local value at once, while RefreshAsync and SaveAsync are serialized by
 * a one-slot semaphore. A revision counter lets a preview made during a refresh win over the value
 * the refresh fetched.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer
{
    internal static class MouseSpeedPreferences
    {
        public static int Percent => Volatile.Read(ref _percent);

        static readonly SemaphoreSlim ApiLock = new(1, 1);
        static int _percent = EViewMouseSpeed.DefaultPercent;
        /// <summary>
        /// Incremented by every Preview; RefreshAsync compares it before and after its request.
        /// </summary>
        static long _revision;

        public static void Preview(int percent)
        {
            Volatile.Write(ref _percent, EViewMouseSpeed.Normalize(percent));
            Interlocked.Increment(ref _revision);
        }

        public static async Task<int> RefreshAsync(CancellationToken ct = default)
        {
            await ApiLock.WaitAsync(ct);
            try
            {
                long revision = Interlocked.Read(ref _revision);
                using var client = LoginSessionService.CreateAuthenticatedApi();
                var response = await client.GetMouseSpeedAsync(ct);
                if (!response.Ok)
                    throw new InvalidOperationException("Mouse speed API did not confirm loading.");
                // If Preview ran during the await, the server value is dropped and the previewed
                // percent is returned instead.
                if (revision == Interlocked.Read(ref _revision))
                    Volatile.Write(ref _percent, EViewMouseSpeed.Normalize(response.SpeedPercent));
                return Percent;
            }
            finally
            {
                ApiLock.Release();
            }
        }

        public static async Task<int> SaveAsync(int percent, CancellationToken ct = default)
        {
            percent = EViewMouseSpeed.Normalize(percent);
            await ApiLock.WaitAsync(ct);
            try
            {
                using var client = LoginSessionService.CreateAuthenticatedApi();
                var response = await client.SetMouseSpeedAsync(percent, ct);
                if (!response.Ok)
                    throw new InvalidOperationException("Mouse speed API did not confirm saving.");
                // Returns the server's normalized value; Percent itself is not written here.
                return EViewMouseSpeed.Normalize(response.SpeedPercent);
            }
            finally
            {
                ApiLock.Release();
            }
        }
    }
}
