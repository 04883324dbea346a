/*
 * Declares enums tagging clipboard content kind and origin, as byte-backed and int-backed pairs,
 * plus a session route mode.
 */
namespace pl.elmetix.MyDeskViewer;

internal enum ClipboardSystemKind : byte
{
    None = 0,
    Text = 1,
    Files = 2,
    /// <summary>
    /// Image has no matching member in EViewClipboardKind.
    /// </summary>
    Image = 3
}

internal enum ClipboardSystemOrigin : byte
{
    Unknown = 0,
    LocalWindows = 1,
    RemotePeer = 2
}

internal enum EViewClipboardKind
{
    None = 0,
    Text = 1,
    Files = 2
}

internal enum EViewClipboardOrigin
{
    Unknown = 0,
    LocalWindows = 1,
    RemoteSession = 2
}

internal enum SessionRouteMode
{
    Pending = 0,
    Direct = 1,
    Relay = 2
}
