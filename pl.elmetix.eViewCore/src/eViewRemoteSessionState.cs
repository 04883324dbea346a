using System;
using System.Diagnostics;
using System.IO;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Tells the service (other process, other user) that a remote session is running in the app:
/// the app's session guard writes a marker file named by its process id into a shared folder and
/// removes it when the session ends. A marker whose process is gone does not count.
/// </summary>
public static class eViewRemoteSessionState
{
    /// <summary>The folder of the update markers (eViewUpdateManager.MarkerDirectory).</summary>
    public static string MarkerDirectory = eViewUpdateManager.MarkerDirectory;

    private const string MarkerPrefix = "eViewRemoteSession-";

    private static string OwnMarkerPath => Path.Combine(MarkerDirectory, MarkerPrefix + Environment.ProcessId + ".active");

    /// <summary>Sets (active) or clears this process's marker; sid is written into it for the logs.</summary>
    public static void SetActive(int sid, bool active)
    {
        if (active)
        {
            Directory.CreateDirectory(MarkerDirectory);
            File.WriteAllText(OwnMarkerPath, sid.ToString());
        }
        else
        {
            File.Delete(OwnMarkerPath);
        }
    }

    public static bool IsAnyActive()
    {
        if (!Directory.Exists(MarkerDirectory))
        {
            return false;
        }

        foreach (string path in Directory.GetFiles(MarkerDirectory, MarkerPrefix + "*.active"))
        {
            string pid = Path.GetFileNameWithoutExtension(path).Substring(MarkerPrefix.Length);
            try
            {
                using Process process = Process.GetProcessById(int.Parse(pid));
                if (!process.HasExited)
                {
                    return true;
                }
            }
            catch
            {
                // Not a number, or the process is gone: a stale marker.
            }
        }

        return false;
    }
}
