/*
 * Declares the native calls for Terminal Services session queries, user-token duplication,
 * environment blocks, launching a process as a user, and reading a process image path, with the
 * structs and enums they marshal. It also declares public enums whose numeric values encode remote
 * commands, update outcomes and capture packet kinds. Buffers and handles from these calls must be
 * released through WTSFreeMemory, DestroyEnvironmentBlock and CloseHandle.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;
using Process = System.Diagnostics.Process;

namespace pl.elmetix.eViewCore
{
    internal static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount);

        /// <summary>
        /// Releases buffers returned by WTSEnumerateSessions and WTSQuerySessionInformation.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        /// <summary>
        /// A primary token, requested through TOKEN_TYPE.TokenPrimary, is the kind
        /// CreateProcessAsUser accepts.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateTokenEx(IntPtr existingToken, int desiredAccess, ref SECURITY_ATTRIBUTES tokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool DestroyEnvironmentBlock(IntPtr environment);

        /// <summary>
        /// Because CharSet is Unicode, this binds to the wide-character entry point, and its
        /// strings are marshalled as UTF-16.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(int processAccess, bool bInheritHandle, int processId);

        /// <summary>
        /// lpdwSize is in and out: it passes the StringBuilder capacity in characters and receives
        /// the length actually written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
    }

    /// <summary>
    /// nLength must hold Marshal.SizeOf of this struct before it is passed. The bool marshals as a
    /// 4-byte Win32 BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    /// <summary>
    /// cb must be set to the struct size before the launch. The string fields marshal as UTF-16
    /// pointers to match the Unicode CreateProcessAsUser.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// The session calls use the default ANSI charset, so they resolve to the A entry points, whose
    /// station names are ANSI strings, which LPStr matches.
    /// </summary>
    internal struct WTS_SESSION_INFO
    {
        public int SessionId;
        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>
    /// Values are implicit and count from 0, so WTSUserName is 5. Inserting or reordering members
    /// changes the number sent to the native call.
    /// </summary>
    internal enum WTS_INFO_CLASS
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType
    }

    /// <summary>
    /// Counts from 0 as well, so WTSActive is 0 and WTSDisconnected is 4.
    /// </summary>
    internal enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    /// <summary>
    /// Starts at 1 because zero is not a valid token type.
    /// </summary>
    internal enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }

    /// <summary>
    /// Byte-backed codes with gaps: explorer actions are 1–3, console actions 10–12, and temp
    /// cleanup 20.
    /// </summary>
    public enum SvcInteractiveProcessAction : byte
    {
        ExplorerC = 1,
        ExplorerIntel = 2,
        ExplorerSys = 3,
        AdminConsoleC = 10,
        AdminConsoleIntel = 11,
        AdminConsoleSys = 12,
        CleanTempAdmin = 20,
    }

    /// <summary>
    /// CleanTempAdmin is 9 here but 20 in SvcInteractiveProcessAction, so converting between the
    /// two enums must map by name, not by a numeric cast.
    /// </summary>
    public enum RemoteSystemAction : byte
    {
        RebootNow = 1,
        ConsoleAdmin = 2,
        ExploreC = 3,
        ExploreIntel = 4,
        ExploreSys = 5,
        CmdSys = 6,
        CmdIntel = 7,
        CmdC = 8,
        CleanTempAdmin = 9,
    }

    /// <summary>
    /// Skutek orkiestracji aktualizacji.
    /// </summary>
    public enum eViewUpdateStatus : int
    {
        /// <summary>
        /// Because Completed is 0, an uninitialized status value reads as Completed.
        /// </summary>
        Completed = 0,
        ApplyStarted = 1,
        SkippedBusy = 2,
        SkippedRecent = 3,
        NoRemoteFiles = 4,
        Failed = 5,
        RemoteSessionActive = 6,
        LocalConsoleSessionActive = 7,
        SkippedInvalidAppDir = 8,
        SkippedNotWritable = 9,
    }

    /// <summary>
    /// Rodzaj zdarzenia postępu aktualizacji.
    /// </summary>
    public enum eViewUpdateProgressKind : int
    {
        /// <summary>
        /// Info is 0, so a default progress kind reads as Info.
        /// </summary>
        Info = 0,
        UpdateNeeded = 1,
        Success = 2,
        Error = 3,
    }

    /// <summary>
    /// Value 8 is unused, and Error is 9.
    /// </summary>
    public enum ScreenCapturePacketKind : int
    {
        /// <summary>
        /// None is 0, so a default packet kind reads as None.
        /// </summary>
        None = 0,
        NoChange = 1,
        EcoDxDelta = 2,
        DxFullFrame = 3,
        GdiFullFrame = 4,
        MagnificationFullFrame = 5,
        EcoDxFullFirstFrame = 6,
        SecureFullFrame = 7,
        Error = 9,
    }
}
