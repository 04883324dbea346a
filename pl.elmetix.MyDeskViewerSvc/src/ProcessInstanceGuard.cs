using System.Diagnostics;

namespace pl.elmetix.MyDeskViewerSvc;

/// <summary>
/// Finds the running copies of one executable: same process name and same full path.
/// </summary>
public static class ProcessInstanceGuard
{
    /// <summary>Every matching process in every session: (PID, session id, path).</summary>
    public static IEnumerable<(int Pid, int SessionId, string Path)> FindAllMatchingProcesses(string exePath, string name)
    {
        string wanted = Path.GetFullPath(exePath);
        var found = new List<(int, int, string)>();
        foreach (Process p in Process.GetProcessesByName(name))
        {
            using (p)
            {
                try
                {
                    string path = p.MainModule?.FileName ?? "";
                    if (string.Equals(Path.GetFullPath(path), wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add((p.Id, p.SessionId, path));
                    }
                }
                catch
                {
                    // Exited meanwhile, or not readable: not a copy we can manage.
                }
            }
        }

        return found;
    }

    /// <summary>PID of a copy running in that session, or 0 when there is none.</summary>
    public static int FindBlockingProcessInSession(string exePath, string name, int sessionId)
    {
        foreach (var item in FindAllMatchingProcesses(exePath, name))
        {
            if (item.SessionId == sessionId)
            {
                return item.Pid;
            }
        }

        return 0;
    }
}
