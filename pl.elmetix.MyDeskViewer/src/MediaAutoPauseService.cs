/*
 * When auto-pause is enabled in settings, finds running media players and web browsers by process
 * name and sends each visible main window a media-pause app command. Players are also minimized;
 * browsers are only paused. Each process name has its own try block, so a failure for one name
 * does not stop the rest.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace pl.elmetix.MyDeskViewer
{
    internal static class MediaAutoPauseService
    {
        static readonly string[] PlayerProcesses =
        {
            "vlc", "mpv", "mplayer", "smplayer", "mpc-hc64", "mpc-hc", "mpc-be64",
            "mpc-be", "potplayer", "potplayermini64", "potplayermini",
            "wmplayer", "allplayer", "kmplayer", "video.ui", "mediaplayer"
        };
        static readonly string[] BrowserProcesses =
        {
            "chrome", "msedge", "firefox", "brave", "opera", "vivaldi"
        };
        /// <summary>
        /// WM_APPCOMMAND carries the command in the high word of lParam, so 47 &lt;&lt; 16 gives
        /// 0x2F0000 for media pause.
        /// </summary>
        const uint WmAppCommand = 0x0319;
        const int AppCommandMediaPause = 47;
        /// <summary>
        /// With this flag and a 180 ms timeout, a hung window cannot block the caller for long.
        /// </summary>
        const uint SmtoAbortIfHung = 0x0002;
        const int SwMinimize = 6;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wparam,
            IntPtr lparam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);

        internal static void PauseLocalPlayersOnConnect()
        {
            // Returns without touching any process when the setting is off.
            if (!MainWindow.SqlSettingsMemory.AutoPauseMedia)
                return;

            foreach (string processName in PlayerProcesses)
            {
                try
                {
                    foreach (var process in Process.GetProcessesByName(processName))
                    using (process)
                    {
                        IntPtr hwnd = process.MainWindowHandle;
                        // Processes with no main window, or a hidden one, are skipped, so
                        // background instances get no message and are not minimized.
                        if (hwnd != IntPtr.Zero && IsWindowVisible(hwnd))
                        {
                            SendMessageTimeout(hwnd, WmAppCommand, hwnd,
                                new IntPtr(AppCommandMediaPause << 16), SmtoAbortIfHung, 180, out _);
                            // The asynchronous call lets the loop go on without waiting for the
                            // window to react.
                            ShowWindowAsync(hwnd, SwMinimize);
                        }
                    }
                }
                catch
                {
                }
            }
            // Browsers get only the pause command; their windows are left as they are.
            foreach (string processName in BrowserProcesses)
            {
                try
                {
                    foreach (var process in Process.GetProcessesByName(processName))
                    using (process)
                    {
                        IntPtr hwnd = process.MainWindowHandle;
                        if (hwnd != IntPtr.Zero && IsWindowVisible(hwnd))
                        {
                            SendMessageTimeout(hwnd, WmAppCommand, hwnd,
                                new IntPtr(AppCommandMediaPause << 16),
                                SmtoAbortIfHung, 180, out _);
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
