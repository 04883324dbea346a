using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace elmetix;

/// <summary>
/// Shared helpers of the service and the app: process checks, the machine id, the run's start
/// time and version, and the network lookups of the hosts in the settings file.
/// </summary>
public static class tools
{
    private static readonly string elogPrefix = "tools.cs";

    public static DateTime startedAt = DateTime.Now;
    public static string version = "0";
    public static string addrLogLocal = settingsFile.Get("LogHostLocal", "api.elmetix.example");
    public static string addrExternal = settingsFile.Get("LogHostExternal", "api.elmetix.example");

    /// <summary>
    /// True when another process runs the same executable. With excludeCurrent the calling
    /// process itself does not count.
    /// </summary>
    public static bool IsAlreadyRunning(string exePath, bool excludeCurrent)
    {
        string name = Path.GetFileNameWithoutExtension(exePath);
        foreach (Process p in Process.GetProcessesByName(name))
        {
            using (p)
            {
                if (excludeCurrent && p.Id == Environment.ProcessId) continue;
                string? path = null;
                try { path = p.MainModule?.FileName; } catch { }
                if (path is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>Kills every process with that name except the calling one; failures are logged.</summary>
    public static async Task killProcessNameAsync(string processName, string from)
    {
        foreach (Process p in Process.GetProcessesByName(processName))
        {
            using (p)
            {
                if (p.Id == Environment.ProcessId) continue;
                try
                {
                    p.Kill(true);
                    using var wait = new CancellationTokenSource(5000);
                    await p.WaitForExitAsync(wait.Token);
                    await elog.log(elogPrefix, from, $"Killed {processName} pid={p.Id}");
                }
                catch (Exception ex)
                {
                    await elog.log(elogPrefix, from, $"Kill {processName} pid={p.Id} failed: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Uses the SMBIOS UUID first, then the registry MachineGuid. Returns an empty string when
    /// neither gives a usable value.
    /// </summary>
    public static string GetBestDeviceId(string from)
    {
        string uuid = GetSmbiosUuidSafe();
        if (!string.IsNullOrWhiteSpace(uuid))
        {
            return uuid;
        }

        string machineGuid = GetMachineGuidSafe();
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            return machineGuid;
        }

        return "";
    }

    public static string GetSmbiosUuidSafe()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            // The first row with a usable UUID wins; if the query fails or finds none, an empty
            // string is returned.
            foreach (ManagementObject mo in searcher.Get().Cast<ManagementObject>())
            {
                string value = NormalizeId(mo["UUID"]?.ToString());

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        return "";
    }

    public static string GetMachineGuidSafe()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string value = NormalizeId(key?.GetValue("MachineGuid")?.ToString());

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// Treats blank, "null", "none", "unknown" and the all-F and all-zero UUID placeholders as
    /// missing, so GetBestDeviceId moves on to the next source.
    /// </summary>
    private static string NormalizeId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        string normalized = value.Trim();

        if (normalized.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (normalized.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (normalized.Equals("unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (normalized.Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (normalized.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        return normalized;
    }

    public static class net
    {
        /// <summary>Resolves the relay host of the settings into secData.serverIP; keeps the old value on failure.</summary>
        public static async Task refreshServerIPasync(string from)
        {
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(secData.serverHost);
                IPAddress? address = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                if (address is not null) secData.serverIP = address.ToString();
            }
            catch (Exception ex)
            {
                await elog.log(elogPrefix, from, $"refreshServerIPasync {secData.serverHost} failed: {ex.Message}");
            }
        }

        /// <summary>True when this machine's DNS domain is the company domain of the settings.</summary>
        public static Task<bool> isNetworkELMETIXasync(string from)
        {
            try
            {
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName ?? "";
                string company = settingsFile.Get("CompanyDomain", "elmetix.pl");
                return Task.FromResult(domain.Length > 0 && (domain.Equals(company, StringComparison.OrdinalIgnoreCase) || domain.EndsWith("." + company, StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                return Task.FromResult(false);
            }
        }
    }
}
