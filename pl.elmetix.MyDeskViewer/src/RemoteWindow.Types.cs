using System;
using System.Collections.Generic;
using System.IO;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// The foreground window a paste was aimed at (see GetForegroundPasteTargetInfo).
    /// </summary>
    internal sealed class PasteTargetInfo
    {
        public IntPtr Hwnd;
        public int ThreadId;
        public int ProcessId;
        public string ProcessName = "";
        public string ClassName = "";
        public string Title = "";
        public bool IsExplorer;
        public string Path = "";
        public string FallbackPath = "";
        public string Source = "";
    }

    internal sealed class OutgoingFileEntry
    {
        public int FileId;
        public string FullPath = "";
        public string RelativePath = "";
        public bool IsDirectory;
        public long Size;
    }

    internal sealed class IncomingFileTransfer
    {
        public int TransferId;
        public string RootDir = "";
        public bool UsedPasteTarget;
        public long TotalBytes;
        public long ReceivedBytes;
        public readonly Dictionary<int, IncomingFileEntry> Files = new();
        public readonly List<string> CompletedPaths = new();
    }

    internal sealed class IncomingFileEntry
    {
        public int FileId;
        public string RelativePath = "";
        public string LocalPath = "";
        public bool IsDirectory;
        public long Size;
        public long ReceivedBytes;
        public FileStream Stream;
    }

    /// <summary>
    /// A chunk file of the temp-file receive model that CancelIncomingFileTransferAsync cleans up.
    /// </summary>
    internal sealed class TempChunkFile
    {
        public FileStream Stream;
        public string TempPath = "";
        public string FinalPath = "";
    }

    internal enum ClipboardDataOrigin
    {
        Local = 0,
        Remote = 1
    }

    /// <summary>
    /// One "P2P_PEER KEY=value ..." line from the relay: the peer's addresses for the direct path
    /// and the token (32 hex) and master key (64 hex) of P2PTransportCrypto.
    /// </summary>
    internal sealed class P2PPeerHint
    {
        public int Sid;
        public int PeerId;
        public string Token = "";
        public string CryptoKey = "";
        public string PeerRole = "";
        public string PeerPublicUdp = "";
        public string PeerPublicTcp = "";
        public string PeerLan = "";
        public string PeerLans = "";
        public string PeerP2PUdp = "";
        public string Reason = "";
    }

    internal sealed class RemoteRenderState
    {
        public bool HasAcceptedFrame;
    }

    internal interface IRemoteFileExplorerWindow
    {
        void NotifyRemoteSessionClosed();
    }
}
