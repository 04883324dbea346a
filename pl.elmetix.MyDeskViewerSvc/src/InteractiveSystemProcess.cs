using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerSvc;

/// <summary>
/// Where the sender is to run: the console session and the desktop in it.
/// </summary>
public sealed class InteractiveLaunchTarget
{
    public uint SessionId { get; init; }
    public string Desktop { get; init; } = "";
    public string UserName { get; init; } = "";

    /// <summary>The watchdog restarts the sender whenever this text changes.</summary>
    public string Description => $"session={SessionId};desktop={Desktop};user={UserName}";
}

/// <summary>
/// Starts a program from the service (LocalSystem, session 0) in the console session: the
/// service's own token is copied, moved into that session and passed to CreateProcessAsUser, so
/// the program runs as SYSTEM and can be put on the Winlogon (secure) desktop as well.
/// </summary>
public static class InteractiveSystemProcess
{
    private const uint NoSession = 0xFFFFFFFF;
    private const int TokenAllAccess = 0xF01FF;
    private const int TokenSessionId = 12;
    private const int NormalPriorityClass = 0x20;
    private const int CreateUnicodeEnvironment = 0x400;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int tokenInformationClass, ref uint tokenInformation, int tokenInformationLength);

    public static InteractiveLaunchTarget GetActiveConsoleLaunchTarget(InteractiveDesktopMode mode)
    {
        uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        if (sessionId == NoSession)
        {
            sessionId = FindActiveSession();
        }

        string user = QueryUserName(sessionId);
        // Auto: the user's desktop once someone has signed in, the sign-in desktop before that.
        bool winlogon = mode == InteractiveDesktopMode.Winlogon || (mode == InteractiveDesktopMode.Auto && user.Length == 0);
        return new InteractiveLaunchTarget
        {
            SessionId = sessionId,
            Desktop = winlogon ? @"winsta0\winlogon" : @"winsta0\default",
            UserName = user
        };
    }

    /// <summary>Returns the PID of the started process; throws Win32Exception when a step fails.</summary>
    public static int StartInActiveConsole(string exe, string args, InteractiveDesktopMode mode)
    {
        InteractiveLaunchTarget target = GetActiveConsoleLaunchTarget(mode);
        IntPtr ownToken = IntPtr.Zero, token = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            using (Process self = Process.GetCurrentProcess())
            {
                Check(OpenProcessToken(self.Handle, TokenAllAccess, out ownToken), "OpenProcessToken");
            }

            var attributes = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>() };
            Check(NativeMethods.DuplicateTokenEx(ownToken, TokenAllAccess, ref attributes, SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, out token), "DuplicateTokenEx");
            uint sessionId = target.SessionId;
            Check(SetTokenInformation(token, TokenSessionId, ref sessionId, sizeof(uint)), "SetTokenInformation");
            Check(NativeMethods.CreateEnvironmentBlock(out environment, token, false), "CreateEnvironmentBlock");

            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = target.Desktop };
            string commandLine = "\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
            Check(NativeMethods.CreateProcessAsUser(token, exe, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                NormalPriorityClass | CreateUnicodeEnvironment, environment, Path.GetDirectoryName(exe), ref startup, out PROCESS_INFORMATION process), "CreateProcessAsUser");
            NativeMethods.CloseHandle(process.hThread);
            NativeMethods.CloseHandle(process.hProcess);
            return process.dwProcessId;
        }
        finally
        {
            if (environment != IntPtr.Zero) NativeMethods.DestroyEnvironmentBlock(environment);
            if (token != IntPtr.Zero) NativeMethods.CloseHandle(token);
            if (ownToken != IntPtr.Zero) NativeMethods.CloseHandle(ownToken);
        }
    }

    private static void Check(bool ok, string call)
    {
        if (!ok)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), call + " failed");
        }
    }

    /// <summary>No session at the console (for example during a remote connection): the first active one.</summary>
    private static uint FindActiveSession()
    {
        IntPtr sessions = IntPtr.Zero;
        int count = 0;
        if (!NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref sessions, ref count))
        {
            return NoSession;
        }

        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    return (uint)info.SessionId;
                }
            }

            return NoSession;
        }
        finally
        {
            NativeMethods.WTSFreeMemory(sessions);
        }
    }

    private static string QueryUserName(uint sessionId)
    {
        if (!NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, (int)sessionId, WTS_INFO_CLASS.WTSUserName, out IntPtr buffer, out _))
        {
            return "";
        }

        try
        {
            return Marshal.PtrToStringAnsi(buffer) ?? "";
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }
}
