using System.Collections.Concurrent;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// Access passwords of peers for this run only (never written to disk), keyed by machine id and
/// the peer's local user, compared ignoring case.
/// </summary>
internal static class MachinePasswordCache
{
    private static readonly ConcurrentDictionary<string, string> Passwords = new(StringComparer.OrdinalIgnoreCase);

    public static void Set(string machineId, string userMachine, string password) =>
        Passwords[(machineId ?? "").Trim() + "|" + (userMachine ?? "").Trim()] = password ?? "";
}
