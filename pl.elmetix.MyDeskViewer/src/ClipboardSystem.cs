using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The last copy event of the app's clipboard system. No line of the product records one yet, so
/// it stays null and a host paste finds no remote copy.
/// </summary>
internal static class ClipboardSystem
{
    private static ClipboardCopyEvent? _latestCopy;

    public static ClipboardCopyEvent? GetLatestCopy() => Volatile.Read(ref _latestCopy);
}

internal static class WindowsClipboardNative
{
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    public static uint GetSequenceNumber() => GetClipboardSequenceNumber();
}

/// <summary>
/// The app's own clipboard (the "eView buffer"): files received from a session are kept here even
/// when they are not put on the Windows clipboard.
/// </summary>
internal static class EViewClipboardHub
{
    private static EViewClipboardSnapshot? _current;
    private static long _version;

    public static void SetFiles(IReadOnlyList<string> files, EViewClipboardOrigin origin)
    {
        Volatile.Write(ref _current, new EViewClipboardSnapshot(EViewClipboardKind.Files, "", files, origin, Interlocked.Increment(ref _version)));
    }
}
