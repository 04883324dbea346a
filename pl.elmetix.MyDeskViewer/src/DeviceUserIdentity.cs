/*
 * Supplies identity strings. These are a machine id computed once on first use (null becomes ""),
 * "win:" plus the SID for a non-system Windows user or "" otherwise, Base64 of a key's UTF-8
 * bytes, and "user@machine" in lower case.
 */
using System;
using System.Security.Principal;

namespace pl.elmetix.MyDeskViewer;

internal static class DeviceUserIdentity
{
    private static readonly Lazy<string> PhysicalMachineId = new(
        () => (global::elmetix.tools.GetBestDeviceId(nameof(PhysicalMachineId)) ?? "").Trim(), true);

    public static string CurrentMachineId() => PhysicalMachineId.Value;

    public static string CurrentLocalKey()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (!identity.IsSystem && identity.User is not null)
            {
                return "win:" + identity.User.Value;
            }
        }
        catch
        {
        }

        return "";
    }

    public static string EncodeControlKey(string key) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(key));

    public static string CurrentLoginName() => Environment.UserName.ToLowerInvariant() + "@" + Environment.MachineName.ToLowerInvariant();
}
