/*
 * Turns the interactive Windows desktop background black while at least one remote session is
 * tracked, and puts it back when the last one ends. The first session to start saves the current
 * color and personalization registry values to a JSON snapshot file, and only then sets black
 * through the IDesktopWallpaper COM object; later sessions just join an in-memory set. Restoring
 * reads that file back, sets the original color unless the user changed the color or mode in the
 * meantime, re-enables the wallpaper if it was turned off, and deletes the file. The file also
 * marks a crash: startup recovery and session start both restore a snapshot left by a process that
 * is no longer alive. Every internal entry point does its work under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using Microsoft.Win32;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// Black interactive desktop background while remote-control sessions are active.
    /// The remote user remains interactive; the physically present user sees a black Windows desktop.
    /// </summary>
    internal static partial class RemoteDesktopBackgroundManager
    {
        private const string ElogPrefix = "RemoteDesktopBackgroundManager.cs";
        /// <summary>
        /// Snapshots with a different Version fail TryLoadSnapshot, so changing this makes older
        /// files be ignored instead of restored.
        /// </summary>
        private const int SnapshotVersion = 1;
        /// <summary>
        /// Zero as a COLORREF is black. RestoreSnapshotLocked also compares against it to tell
        /// whether the color is still the one this class set.
        /// </summary>
        private const uint BlackColorRef = 0x00000000;

        /// <summary>
        /// COM class id that CreateDesktopWallpaper resolves to create the wallpaper object.
        /// </summary>
        private static readonly Guid DesktopWallpaperClassId = new("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD");
        /// <summary>
        /// Guards ActiveSessionIds and the snapshot file. Methods named with the Locked suffix
        /// assume the caller already holds it.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Session ids counted as active. Black is applied only when this set goes from empty to
        /// one id, and restored only when it becomes empty again.
        /// </summary>
        private static readonly HashSet<int> ActiveSessionIds = [];
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        private static string SettingsDirectoryPath
        {
            get
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "elmetix.pl", "MyDeskViewer");
            }
        }

        /// <summary>
        /// One fixed file per user, so only one snapshot can exist at a time. Its presence means a
        /// black background may still need undoing.
        /// </summary>
        private static string SnapshotPath => Path.Combine(SettingsDirectoryPath, "remote-desktop-background-snapshot.json");

        /// <summary>
        /// If a snapshot exists and its owning process is gone, for example after a crash, this
        /// restores the user's background. A snapshot owned by a live process is left alone.
        /// </summary>
        internal static void RecoverStaleState()
        {
            if (!OperatingSystem.IsWindows()) return;
            lock (Sync)
            {
                // A missing, unparsable or wrong-version snapshot ends here and nothing is done.
                if (!TryLoadSnapshot(out var snapshot) || snapshot == null) return;
                if (IsSnapshotOwnerStillAlive(snapshot))
                {
                    Log(nameof(RecoverStaleState), $"Existing desktop-background snapshot belongs to a live process pid={snapshot.OwnerProcessId}; recovery skipped.");
                    return;
                }
                RestoreSnapshotLocked(snapshot, "startup-recovery");
            }
        }

        internal static void RemoteSessionStarted(int sid)
        {
            // Zero and negative ids are ignored here, while RemoteSessionEnded treats them as "end
            // all".
            if (!OperatingSystem.IsWindows() || sid <= 0) return;
            lock (Sync)
            {
                // Starting an id that is already tracked does nothing.
                if (!ActiveSessionIds.Add(sid)) return;
                // Only the first active session does the work. For example, with session 3 open,
                // starting 5 only logs, because 3 already made the desktop black.
                if (ActiveSessionIds.Count > 1)
                {
                    Log(nameof(RemoteSessionStarted), $"Black desktop background already active; sid={sid}, activeSessions={ActiveSessionIds.Count}.");
                    return;
                }
                // A leftover snapshot must be dealt with first. Otherwise the new capture could
                // record black as the original color and overwrite the file that holds the real
                // one.
                if (File.Exists(SnapshotPath))
                {
                    if (TryLoadSnapshot(out var existingSnapshot) && existingSnapshot != null)
                    {
                        if (IsSnapshotOwnerStillAlive(existingSnapshot))
                        {
                            // Each failure path removes the id again, so the set holds only
                            // sessions for which black was applied and a later start can retry.
                            ActiveSessionIds.Remove(sid);
                            Log(nameof(RemoteSessionStarted), $"Black desktop background not applied because recovery snapshot owner is still alive, pid={existingSnapshot.OwnerProcessId}.");
                            return;
                        }
                        if (!RestoreSnapshotLocked(existingSnapshot, "pre-session-stale-recovery"))
                        {
                            ActiveSessionIds.Remove(sid);
                            Log(nameof(RemoteSessionStarted), "Black desktop background not applied because stale state could not be restored safely.");
                            return;
                        }
                    }
                    else
                    {
                        // An unreadable file that already exists is not overwritten, so the state
                        // it holds is not lost.
                        ActiveSessionIds.Remove(sid);
                        Log(nameof(RemoteSessionStarted), "Black desktop background not applied because an unreadable recovery snapshot already exists.");
                        return;
                    }
                }
                // Capturing after any stale restore means the snapshot reads the user's real
                // background.
                var snapshot = TryCaptureSnapshot();
                if (snapshot == null)
                {
                    ActiveSessionIds.Remove(sid);
                    return;
                }
                // The snapshot is saved before the color changes, so a crash after applying black
                // still leaves a file for RecoverStaleState.
                if (!TrySaveSnapshot(snapshot))
                {
                    ActiveSessionIds.Remove(sid);
                    Log(nameof(RemoteSessionStarted), "Black desktop background not applied because the original desktop state could not be saved safely.");
                    return;
                }
                // ApplyBlackLocked undoes its own partial changes on failure; only the session
                // bookkeeping is undone here.
                if (!ApplyBlackLocked(snapshot, sid))
                {
                    ActiveSessionIds.Remove(sid);
                }
            }
        }

        internal static void RemoteSessionEnded(int sid)
        {
            if (!OperatingSystem.IsWindows()) return;
            lock (Sync)
            {
                // A non-positive sid ends every tracked session at once.
                if (sid > 0)
                    ActiveSessionIds.Remove(sid);
                else
                    ActiveSessionIds.Clear();
                // Restore happens only after the last tracked session is gone.
                if (ActiveSessionIds.Count > 0) return;
                // If no snapshot exists, for example because applying black never succeeded, the
                // desktop is left untouched.
                if (TryLoadSnapshot(out var snapshot) && snapshot != null)
                    RestoreSnapshotLocked(snapshot, sid > 0 ? $"session-ended:{sid}" : "session-ended-global");
            }
        }

        /// <summary>
        /// Drops every tracked session and restores, however many were active. The reason is only
        /// used for logging.
        /// </summary>
        internal static void RestoreForShutdown(string reason = "shutdown")
        {
            if (!OperatingSystem.IsWindows()) return;
            lock (Sync)
            {
                ActiveSessionIds.Clear();
                if (TryLoadSnapshot(out var snapshot) && snapshot != null)
                    RestoreSnapshotLocked(snapshot, reason);
            }
        }

        /// <summary>
        /// Returns null on any failure, which the caller treats as "do not apply black". Later code
        /// uses only the color, BackgroundType and spotlight state; the wallpaper path, style and
        /// tile values are recorded but not read back by this class.
        /// </summary>
        private static BackgroundSnapshot? TryCaptureSnapshot()
        {
            object? raw = null;
            try
            {
                var wallpaper = CreateDesktopWallpaper(out raw);
                CheckHResult(wallpaper.GetBackgroundColor(out uint color), nameof(wallpaper.GetBackgroundColor));
                // Null when the key or value is absent. IsSolidColorMode treats null as not
                // solid-color, so the wallpaper will then be disabled and later re-enabled.
                int? backgroundType = TryReadRegistryDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers", "BackgroundType");
                return new BackgroundSnapshot
                {
                    Version = SnapshotVersion,
                    OwnerProcessId = Environment.ProcessId,
                    OwnerProcessStartUtcTicks = GetCurrentProcessStartUtcTicks(),
                    CapturedAtUtc = DateTimeOffset.UtcNow,
                    OriginalBackgroundColor = color,
                    WallpaperDisabledByUs = !IsSolidColorMode(backgroundType),
                    BackgroundType = backgroundType,
                    DesktopSpotlightEnabledState = TryReadRegistryDword(@"Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings", "EnabledState"),
                    WallpaperPath = TryReadRegistryString(@"Control Panel\Desktop", "Wallpaper"),
                    WallpaperStyle = TryReadRegistryString(@"Control Panel\Desktop", "WallpaperStyle"),
                    TileWallpaper = TryReadRegistryString(@"Control Panel\Desktop", "TileWallpaper")
                };
            }
            catch (Exception ex)
            {
                Log(nameof(TryCaptureSnapshot), "Could not capture desktop-background state: " + ex.Message);
                return null;
            }
            finally
            {
                // raw is assigned as soon as the object exists, so it is released even if
                // GetBackgroundColor throws.
                ReleaseComObject(raw);
            }
        }

        /// <summary>
        /// Sets black and, unless the user was already in solid-color mode, turns the wallpaper off
        /// so the color shows. On failure it tries to restore from the saved snapshot right away.
        /// </summary>
        private static bool ApplyBlackLocked(BackgroundSnapshot snapshot, int sid)
        {
            object? raw = null;
            try
            {
                var wallpaper = CreateDesktopWallpaper(out raw);
                CheckHResult(wallpaper.SetBackgroundColor(BlackColorRef), nameof(wallpaper.SetBackgroundColor) + "(black)");
                // In solid-color mode Enable is skipped, and restore skips re-enabling for the
                // same flag.
                if (snapshot.WallpaperDisabledByUs)
                    CheckHResult(wallpaper.Enable(false), nameof(wallpaper.Enable) + "(false)");
                Log(nameof(ApplyBlackLocked), $"Black desktop background applied, sid={sid}, wallpaperDisabled={snapshot.WallpaperDisabledByUs}, originalColor=0x{snapshot.OriginalBackgroundColor:X8}, backgroundType={FormatNullable(snapshot.BackgroundType)}, spotlight={FormatNullable(snapshot.DesktopSpotlightEnabledState)}.");
                return true;
            }
            catch (Exception ex)
            {
                Log(nameof(ApplyBlackLocked), $"Could not apply black desktop background, sid={sid}: {ex}");
                // Released and cleared before restoring so the restore uses its own instance and
                // the finally block does not release twice.
                ReleaseComObject(raw);
                raw = null;
                // If this restore fails, the file stays on disk for RecoverStaleState or the next
                // session start.
                if (!RestoreSnapshotLocked(snapshot, $"apply-failed:{sid}"))
                    Log(nameof(ApplyBlackLocked), "Apply failed and immediate recovery also failed; snapshot was retained for startup recovery.");
                return false;
            }
            finally
            {
                ReleaseComObject(raw);
            }
        }

        /// <summary>
        /// Returns true only when the snapshot file is gone at the end. A restore that changed the
        /// desktop but could not delete the file counts as failed, so RemoteSessionStarted will not
        /// capture over it.
        /// </summary>
        private static bool RestoreSnapshotLocked(BackgroundSnapshot snapshot, string reason)
        {
            object? raw = null;
            try
            {
                var wallpaper = CreateDesktopWallpaper(out raw);
                CheckHResult(wallpaper.GetBackgroundColor(out uint currentColor), nameof(wallpaper.GetBackgroundColor));
                int? currentBackgroundType = TryReadRegistryDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers", "BackgroundType");
                bool personalizationModeChanged = HasPersonalizationModeChanged(snapshot, currentBackgroundType);

                // Three cases: still black and same mode puts the original color back; no longer
                // black means the user chose a new color, which is kept; still black but mode
                // changed keeps the current state.
                if (currentColor == BlackColorRef && !personalizationModeChanged)
                {
                    CheckHResult(wallpaper.SetBackgroundColor(snapshot.OriginalBackgroundColor), nameof(wallpaper.SetBackgroundColor) + "(original)");
                }
                else if (currentColor != BlackColorRef)
                {
                    Log(nameof(RestoreSnapshotLocked), $"Background color changed while the session was active (current=0x{currentColor:X8}); keeping the user's newer color.");
                }
                else
                {
                    Log(nameof(RestoreSnapshotLocked), "Desktop personalization mode changed while the session was active; keeping the user's newer background color/mode.");
                }

                // Tests the current type, not the snapshot's. If the user switched to solid color
                // during the session, the wallpaper stays disabled as they chose.
                if (snapshot.WallpaperDisabledByUs && !IsSolidColorMode(currentBackgroundType))
                    CheckHResult(wallpaper.Enable(true), nameof(wallpaper.Enable) + "(true)");
                // Deletion runs only after every desktop change succeeded; an exception above
                // skips it and keeps the file for a later attempt.
                bool deleted = TryDeleteSnapshot();
                Log(nameof(RestoreSnapshotLocked), $"Desktop background restored, reason={reason}, wallpaperReenabled={snapshot.WallpaperDisabledByUs && !IsSolidColorMode(currentBackgroundType)}, originalColor=0x{snapshot.OriginalBackgroundColor:X8}, backgroundType={FormatNullable(snapshot.BackgroundType)}, currentBackgroundType={FormatNullable(currentBackgroundType)}, spotlight={FormatNullable(snapshot.DesktopSpotlightEnabledState)}, snapshotDeleted={deleted}.");
                return deleted;
            }
            catch (Exception ex)
            {
                Log(nameof(RestoreSnapshotLocked), $"Desktop-background restore failed, reason={reason}: {ex}");
                return false;
            }
            finally
            {
                ReleaseComObject(raw);
            }
        }

        /// <summary>
        /// Reports a change only when both the old and new values are known and differ; a value
        /// missing on either side counts as unchanged. Example: snapshot type 1 and current 2 gives
        /// true; snapshot null and current 2 gives false unless the spotlight state differs.
        /// </summary>
        private static bool HasPersonalizationModeChanged(BackgroundSnapshot snapshot, int? currentBackgroundType)
        {
            int? currentSpotlightEnabledState = TryReadRegistryDword(@"Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings", "EnabledState");
            if (snapshot.BackgroundType.HasValue && currentBackgroundType.HasValue && snapshot.BackgroundType.Value != currentBackgroundType.Value)
                return true;
            if (snapshot.DesktopSpotlightEnabledState.HasValue && currentSpotlightEnabledState.HasValue && snapshot.DesktopSpotlightEnabledState.Value != currentSpotlightEnabledState.Value)
                return true;
            return false;
        }

        private static bool IsSolidColorMode(int? backgroundType)
        {
            // IDesktopWallpaper SetBackgroundColor only drives the solid-color personalization mode.
            // Do not re-apply it if the user switched back to a picture/slideshow/Spotlight while the session was active.
            return backgroundType == 1;
        }

        /// <summary>
        /// raw returns the untyped object so callers can release it in finally even if the cast
        /// throws.
        /// </summary>
        private static IDesktopWallpaper CreateDesktopWallpaper(out object raw)
        {
            var type = Type.GetTypeFromCLSID(DesktopWallpaperClassId, throwOnError: true) ?? throw new COMException("DesktopWallpaper COM class is unavailable.");
            raw = Activator.CreateInstance(type) ?? throw new COMException("DesktopWallpaper COM object could not be created.");
            return (IDesktopWallpaper)raw;
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime reference at once, so the object must not be
        /// used afterwards.
        /// </summary>
        private static void ReleaseComObject(object? value)
        {
            if (value == null) return;
            try
            {
                if (Marshal.IsComObject(value))
                    Marshal.FinalReleaseComObject(value);
            }
            catch
            {
                // Cleanup paths must never mask the original error.
            }
        }

        private static void CheckHResult(int hr, string operation)
        {
            // Only negative HRESULTs are errors, so success codes such as S_FALSE pass. Any code
            // with the high bit set, written like 0x8xxxxxxx, is negative as an int and throws
            // with that code.
            if (hr < 0)
                throw new COMException($"{operation} failed with HRESULT 0x{hr:X8}.", hr);
        }

        /// <summary>
        /// Any exception, including a value Convert.ToInt32 cannot handle such as non-numeric text,
        /// gives null instead of failing the capture.
        /// </summary>
        private static int? TryReadRegistryDword(string subKeyPath, string valueName)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, writable: false);
                var value = key?.GetValue(valueName, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                return value == null ? null : Convert.ToInt32(value);
            }
            catch
            {
                return null; // Snapshot metadata is best-effort.
            }
        }

        /// <summary>
        /// Values that are not strings come back through ToString.
        /// </summary>
        private static string? TryReadRegistryString(string subKeyPath, string valueName)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, writable: false);
                return key?.GetValue(valueName, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
            }
            catch
            {
                return null; // Snapshot metadata is best-effort.
            }
        }

        /// <summary>
        /// Writes to a .tmp file first and then moves it over the target, so the snapshot path
        /// never holds a half-written file if the process dies during the write.
        /// </summary>
        private static bool TrySaveSnapshot(BackgroundSnapshot snapshot)
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectoryPath);
                string tempPath = SnapshotPath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(snapshot, JsonOptions));
                File.Move(tempPath, SnapshotPath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Log(nameof(TrySaveSnapshot), "Could not save desktop-background recovery snapshot: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false for a missing file, a parse error, a null result or a version mismatch. On
        /// a mismatch the out value is still set, so callers check the return value first.
        /// </summary>
        private static bool TryLoadSnapshot(out BackgroundSnapshot? snapshot)
        {
            snapshot = null;
            try
            {
                if (!File.Exists(SnapshotPath)) return false;
                snapshot = JsonSerializer.Deserialize<BackgroundSnapshot>(File.ReadAllText(SnapshotPath));
                return snapshot != null && snapshot.Version == SnapshotVersion;
            }
            catch (Exception ex)
            {
                Log(nameof(TryLoadSnapshot), "Could not read desktop-background recovery snapshot: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever the file is absent afterwards, including when it never existed.
        /// </summary>
        private static bool TryDeleteSnapshot()
        {
            try
            {
                if (File.Exists(SnapshotPath)) File.Delete(SnapshotPath);
                return !File.Exists(SnapshotPath);
            }
            catch (Exception ex)
            {
                Log(nameof(TryDeleteSnapshot), "Could not delete desktop-background recovery snapshot: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The owner counts as alive when a process with that pid exists and, if a start time was
        /// recorded, started at the same tick. A recorded start time of zero falls back to the pid
        /// alone. Any lookup failure counts as dead.
        /// </summary>
        private static bool IsSnapshotOwnerStillAlive(BackgroundSnapshot snapshot)
        {
            if (snapshot.OwnerProcessId <= 0) return false;
            try
            {
                using var process = Process.GetProcessById(snapshot.OwnerProcessId);
                long processStartTicks = process.StartTime.ToUniversalTime().Ticks;
                return snapshot.OwnerProcessStartUtcTicks <= 0 || processStartTicks == snapshot.OwnerProcessStartUtcTicks;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Zero on failure, which IsSnapshotOwnerStillAlive reads as "no start time recorded".
        /// </summary>
        private static long GetCurrentProcessStartUtcTicks()
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                return process.StartTime.ToUniversalTime().Ticks;
            }
            catch
            {
                return 0;
            }
        }

        private static string FormatNullable(int? value) => value.HasValue ? value.Value.ToString() : "n/a";

        /// <summary>
        /// Logging errors are swallowed so a broken logger cannot abort a restore or apply.
        /// </summary>
        private static void Log(string from, string message)
        {
            try { global::elmetix.elog.log(ElogPrefix, from, message, false, "Log"); } catch { }
        }

        /// <summary>
        /// Shape of the JSON file. Property names are the serialized keys, so renaming one makes
        /// existing files load that value as its default.
        /// </summary>
        private sealed class BackgroundSnapshot
        {
            public int Version { get; set; }
            public int OwnerProcessId { get; set; }
            public long OwnerProcessStartUtcTicks { get; set; }
            public DateTimeOffset CapturedAtUtc { get; set; }
            public uint OriginalBackgroundColor { get; set; }
            /// <summary>
            /// Set at capture when the mode was not solid color; tells restore whether to turn the
            /// wallpaper back on.
            /// </summary>
            public bool WallpaperDisabledByUs { get; set; }
            public int? BackgroundType { get; set; }
            public int? DesktopSpotlightEnabledState { get; set; }
            public string? WallpaperPath { get; set; }
            public string? WallpaperStyle { get; set; }
            public string? TileWallpaper { get; set; }
        }

        /// <summary>
        /// IDesktopWallpaper vtable, compatible with Windows 10 and Windows 11.
        /// </summary>
        [ComImport]
        [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public partial interface IDesktopWallpaper
        {
            /// <summary>
            /// The runtime calls these methods by vtable slot, so their order must match the native
            /// interface exactly. Only the background-color methods and Enable are called here; the
            /// others keep the slots aligned. PreserveSig returns the raw HRESULT instead of
            /// throwing, which is why callers use CheckHResult.
            /// </summary>
            [PreserveSig]
            int SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

            [PreserveSig]
            int GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out IntPtr wallpaper);

            [PreserveSig]
            int GetMonitorDevicePathAt(uint monitorIndex, out IntPtr monitorId);

            [PreserveSig]
            int GetMonitorDevicePathCount(out uint count);

            [PreserveSig]
            int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out NativeRect displayRect);

            [PreserveSig]
            int SetBackgroundColor(uint color);

            [PreserveSig]
            int GetBackgroundColor(out uint color);

            [PreserveSig]
            int SetPosition(uint position);

            [PreserveSig]
            int GetPosition(out uint position);

            [PreserveSig]
            int SetSlideshow(IntPtr items);

            [PreserveSig]
            int GetSlideshow(out IntPtr items);

            [PreserveSig]
            int SetSlideshowOptions(uint options, uint slideshowTick);

            [PreserveSig]
            int GetSlideshowOptions(out uint options, out uint slideshowTick);

            [PreserveSig]
            int AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorId, uint direction);

            [PreserveSig]
            int GetStatus(out uint state);

            /// <summary>
            /// The bool is marshaled as a 4-byte Win32 BOOL.
            /// </summary>
            [PreserveSig]
            int Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
        }

        /// <summary>
        /// Sequential layout of four ints matches the native RECT that GetMonitorRECT fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
