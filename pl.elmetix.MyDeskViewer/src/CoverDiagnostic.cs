/*
 * Appends lines tagged with a timestamp and the process id to a temp-folder log. The lock
 * serializes writers in this process, line breaks in messages become spaces, and failures are
 * ignored.
 */
using System;
using System.IO;

namespace pl.elmetix.MyDeskViewer;

internal static class CoverDiagnostic
{
    private static readonly object Sync = new();
    public static string PathName => Path.Combine(Path.GetTempPath(), "MyDeskViewer-Cover.log");
    public static void Write(string step, string message)
    {
        try
        {
            lock (Sync)
            {
                File.AppendAllText(PathName, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} PID={Environment.ProcessId} [{step}] {message.Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }
}
