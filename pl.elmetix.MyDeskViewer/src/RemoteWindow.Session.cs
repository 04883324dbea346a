using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// The session transport of RemoteWindow: the relay control connection and its lines, the
    /// relay UDP path framed with the session id, the packet dispatcher, the remote screen, and
    /// mouse and key input to the peer.
    /// </summary>
    public partial class RemoteWindow
    {
        /// <summary>
        /// Local logging of this window follows the product's opt-in debug switch.
        /// </summary>
        private static readonly bool logsLocal = StabilityDiagnostics.Enabled;

        // Control connection (SecureTransport) and its line reader/writer.
        private CancellationTokenSource _cts;
        private TcpClient _tcp;
        private NetworkStream _ns;
        private SslStream _sslStream;
        private StreamReader _reader;
        private StreamWriter _writer;
        private readonly SemaphoreSlim _txLock = new SemaphoreSlim(1, 1);
        private bool _controlEncrypted;
        private bool _transportModeResolved;
        private int _controlConnectionGeneration;
        private int _remoteSessionAccepted;

        /// <summary>True once the peer accepted a session in this window; the shell asks for the survey only then.</summary>
        internal bool HadSession { get; private set; }

        private static int _activeSessionWindows;
        private bool _sessionGuardSet;
        private int _connectRequestAck;
        private int _connectFallbackSent;
        private int _desktopSwitchDeviceFallbackSent;
        /// <summary>
        /// The id the relay gave this client ("HELLO id"); the P2P datagrams carry it as source.
        /// </summary>
        private int _myId = -1;
        /// <summary>
        /// The relay's UDP port ("INFO UDP_PORT p"); 0 means binary packets go as BIN lines.
        /// </summary>
        private int _udpPort;
        private UdpClient _udp;
        private IPEndPoint _udpServerEp;
        /// <summary>
        /// A SessionRouteMode value: Pending until the session is accepted, then Relay or Direct.
        /// </summary>
        private int _sessionRouteMode;
        private int _relayRouteRequestSent;
        private int _directRouteLockSent;
        private int _directRouteProven;
        /// <summary>
        /// One packet is handled at a time, whichever path (UDP, P2P, BIN line) it came on.
        /// </summary>
        private readonly SemaphoreSlim _rxLock = new SemaphoreSlim(1, 1);

        // Screen state. Only the 0x0A/0x03 packets of ClientTransmission fill the frame; the
        // capture-packet (EcoDx) assembly is not part of the viewer code, so its members are
        // declared for StopAsync only.
        private readonly RemoteRenderState RenderState = new RemoteRenderState();
        private int _remoteFrameWidth;
        private int _remoteFrameHeight;
        private byte[] _remoteFrameBgra;
        private readonly Dictionary<int, byte[]> _tileAsm = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, byte[]> _captureAsm = new Dictionary<int, byte[]>();
        private bool _ecoDxBaseReady;
        private int _lastAppliedCaptureSequence;
        private int _lastCaptureAckSentSequence;
        private long _lastCaptureAckSentTick;
        private readonly AdaptiveStreamQualityController _adaptiveStream = new AdaptiveStreamQualityController();

        // Screen cover and file explorer: no line of the product turns the cover on or opens the
        // explorer window, so StopAsync finds them off.
        private bool _screenCoverEnabled;
        private bool _remoteInputBlocked;
        private IRemoteFileExplorerWindow _fileExplorerWindow;

        /// <summary>
        /// Virtual keys sent down and not yet up, released by ReleaseAllPressedKeysAsync.
        /// </summary>
        private readonly HashSet<int> _pressedKeys = new HashSet<int>();

        /// <summary>HELLO gives this client's relay id, INFO UDP_PORT the relay's UDP port; both can come before OK AUTH.</summary>
        private bool TryReadRelayInfoLine(string line)
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (line.StartsWith("HELLO ", StringComparison.Ordinal) && parts.Length >= 2 && int.TryParse(parts[1], out int id))
                _myId = id;
            else if (line.StartsWith("INFO UDP_PORT ", StringComparison.Ordinal) && parts.Length >= 3 && int.TryParse(parts[2], out int port))
                _udpPort = port;
            else
                return false;
            return true;
        }

        private async Task SendLineAsync(string line)
        {
            StreamWriter writer = _writer;
            if (writer == null) return;
            await _txLock.WaitAsync();
            try { await writer.WriteLineAsync(line); }
            finally { _txLock.Release(); }
        }

        /// <summary>
        /// Reads relay lines until the connection ends, the session ends or the window stops. Lines
        /// are those of the relay protocol: SVPING, HELLO, INFO UDP_PORT, SESSION, P2P_PEER, BIN.
        /// </summary>
        private async Task ReadControlLinesAsync(CancellationToken ct, string from)
        {
            while (!ct.IsCancellationRequested)
            {
                string line = await _reader.ReadLineAsync(ct) ?? throw new IOException("Relay server disconnected.");

                if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                {
                    await SendLineAsync("SVPONG " + line[7..].Trim());
                }
                else if (TryReadRelayInfoLine(line))
                {
                }
                else if (line.StartsWith("SESSION ", StringComparison.Ordinal))
                {
                    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int sid)) continue;
                    if (line.Contains("ACCEPTED"))
                        await OnSessionAcceptedAsync(sid, ct, from);
                    else if (line.Contains("REJECTED"))
                        throw new InvalidOperationException("Session rejected by the peer.");
                    else if (line.Contains("ENDED") && sid == _currentSid)
                        return;
                }
                else if (line.StartsWith("P2P_PEER ", StringComparison.Ordinal))
                {
                    await HandleP2PPeerLineAsync(line, from);
                }
                else if (line.StartsWith("BIN ", StringComparison.Ordinal))
                {
                    // "BIN <sid> <base64>" as ClientTransmission reads it; other sessions are dropped.
                    string[] parts = line.Split(' ', 3);
                    if (parts.Length == 3 && int.TryParse(parts[1], out int sid) && sid == _currentSid && sid > 0)
                    {
                        byte[] payload;
                        try { payload = Convert.FromBase64String(parts[2]); }
                        catch (FormatException) { continue; }
                        await HandleRemotePacketAsync(payload, "BIN");
                    }
                }
                else if (line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) && Volatile.Read(ref _remoteSessionAccepted) == 0)
                {
                    throw new InvalidOperationException(line);
                }
            }
        }

        private async Task OnSessionAcceptedAsync(int sid, CancellationToken ct, string from)
        {
            // A repeated ACCEPTED line must not open the UDP sockets twice.
            if (Interlocked.Exchange(ref _remoteSessionAccepted, 1) != 0) return;
            HadSession = true;
            _currentSid = sid;
            // As ClientTransmission.AcceptCurrentSessionAsync: the relay forwards packets only after it.
            await SendLineAsync("ACCEPT " + sid);
            Volatile.Write(ref _sessionRouteMode, (int)SessionRouteMode.Relay);
            ResetAdaptiveStreamMeasurement();
            SetRemoteSessionGuard(true);

            if (_udpPort > 0)
            {
                // The relay's UDP port is on the host the control connection reached.
                // A dual-mode socket reports an IPv4 host as ::ffff:a.b.c.d, which an IPv6 UDP socket cannot reach.
                IPAddress relayAddress = ((IPEndPoint)_tcp.Client.RemoteEndPoint).Address;
                if (relayAddress.IsIPv4MappedToIPv6) relayAddress = relayAddress.MapToIPv4();
                _udpServerEp = new IPEndPoint(relayAddress, _udpPort);
                _udp = new UdpClient(_udpServerEp.AddressFamily);
                // An empty payload registers this socket with the relay for the session.
                await SendUdpWithSidAsync(Array.Empty<byte>());
                _ = Task.Run(() => UdpReceiveLoopAsync(_udp, ct));
                StartP2PSocket(ct, from);
            }
            _transportModeResolved = true;
            await SendLineAsync("UDP_READY");

            _ = Dispatcher.BeginInvoke(new Action(UpdateTitleWithLastTxRouteNow));
            if (logsLocal) await global::elmetix.elog.log(elogPrefix, from, $"Session accepted sid={sid}, udpPort={_udpPort}, myId={_myId}", logsLocal, "OnSessionAcceptedAsync");
        }

        /// <summary>
        /// Sends one binary packet of this session: on the direct path when it is ready (a
        /// P2PTransportCrypto datagram), else to the relay's UDP port as sid(4) + sourceId(4) +
        /// payload, else as a "BIN sid base64" line. Returns the number of bytes handed over.
        /// </summary>
        private async Task<int> SendUdpWithSidAsync(byte[] data)
        {
            int sid = _currentSid;
            if (sid <= 0) return 0;

            P2PPeerHint hint = _lastP2PHint;
            IPEndPoint direct = null;
            string key = "";
            lock (_p2pDirectLock)
            {
                if (_p2pDirectReady && _p2pDirectSid == sid)
                {
                    direct = _p2pDirectEndpoint;
                    key = _p2pDirectCryptoKey;
                }
            }
            UdpClient p2pUdp = _p2pUdp;
            if (direct != null && hint != null && p2pUdp != null && data.Length > 0)
            {
                byte[] datagram = P2PTransportCrypto.TryEncryptDatagram(hint.Token, key, sid, _myId, hint.PeerId, Interlocked.Increment(ref _p2pTxSeq), data);
                if (datagram != null)
                    return await p2pUdp.SendAsync(datagram, direct);
            }

            UdpClient udp = _udp;
            IPEndPoint server = _udpServerEp;
            if (udp != null && server != null)
            {
                byte[] framed = new byte[8 + data.Length];
                BinaryPrimitives.WriteInt32BigEndian(framed.AsSpan(0), sid);
                BinaryPrimitives.WriteInt32BigEndian(framed.AsSpan(4), _myId);
                Buffer.BlockCopy(data, 0, framed, 8, data.Length);
                return await udp.SendAsync(framed, server);
            }

            await SendLineAsync($"BIN {sid} {Convert.ToBase64String(data)}");
            return data.Length;
        }

        private async Task UdpReceiveLoopAsync(UdpClient udp, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try { result = await udp.ReceiveAsync(ct); }
                catch (SocketException) { continue; }
                catch (Exception) { return; }

                byte[] buffer = result.Buffer;
                if (buffer.Length <= 8) continue;
                int idx = 0;
                int sid = ReadI32BE(buffer, ref idx);
                if (sid != _currentSid) continue;
                await HandleRemotePacketAsync(buffer[8..], "UDP");
            }
        }

        /// <summary>
        /// Hands a packet to its handler by the first byte: 0x0A screen info and 0x03 tile (as
        /// ClientTransmission reads them), 90-93 file transfer, 94 a file request or (subtype 1)
        /// a cancel, 95 a clipboard request for a paste on the peer.
        /// </summary>
        private async Task HandleRemotePacketAsync(byte[] payload, string from)
        {
            if (payload.Length < 1) return;
            await _rxLock.WaitAsync();
            try
            {
                switch (payload[0])
                {
                    case 0x0A:
                        await ApplyScreenInfoAsync(payload);
                        break;
                    case 0x03:
                        await ApplyTileAsync(payload);
                        break;
                    case 90:
                        await ReceiveFileBeginAsync(payload, 1, from);
                        break;
                    case 91:
                        await ReceiveFileChunkAsync(payload, 1, from);
                        break;
                    case 92:
                        await ReceiveFileEndAsync(payload, 1, from);
                        break;
                    case 93:
                        await ReceiveFileTransferEndAsync(from, payload, 1);
                        break;
                    case 94:
                        if (payload.Length >= 6 && payload[1] == 1)
                            await HandleFileTransferCancelAsync(payload, 2, from);
                        else
                            _ = TrySendLocalClipboardFilesToRemoteAsync(from, force: true);
                        break;
                    case 95:
                        // A single byte asks for the clipboard files; [95, 1, ...] is a paste restore.
                        if (payload.Length == 1)
                            _ = TrySendLocalClipboardFilesToRemoteAsync(from, force: true);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (logsLocal) await global::elmetix.elog.log(elogPrefix, from, $"Packet type {payload[0]} failed: {ex.Message}", logsLocal, "HandleRemotePacketAsync");
            }
            finally
            {
                _rxLock.Release();
            }
        }

        /// <summary>
        /// 0x0A: width, height, monitor count (big-endian Int32). Starts a new frame of that size.
        /// </summary>
        private async Task ApplyScreenInfoAsync(byte[] payload)
        {
            int idx = 1;
            int width = ReadI32BE(payload, ref idx);
            int height = ReadI32BE(payload, ref idx);
            if (width <= 0 || height <= 0) return;
            _remoteFrameWidth = width;
            _remoteFrameHeight = height;
            await Dispatcher.InvokeAsync(() => ImgRemote.Source = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null));
        }

        /// <summary>
        /// 0x03: monitor, cols, col, row, length, then an encoded image (JPEG/PNG). Tiles are
        /// square, cols of them across the screen width, and are written at (col, row).
        /// </summary>
        private async Task ApplyTileAsync(byte[] payload)
        {
            int idx = 1;
            ReadI32BE(payload, ref idx);
            int cols = ReadI32BE(payload, ref idx);
            int col = ReadI32BE(payload, ref idx);
            int row = ReadI32BE(payload, ref idx);
            int length = ReadI32BE(payload, ref idx);
            if (cols <= 0 || length <= 0 || idx + length > payload.Length) return;
            var data = new MemoryStream(payload, idx, length);

            await Dispatcher.InvokeAsync(() =>
            {
                if (ImgRemote.Source is not WriteableBitmap frame) return;
                BitmapSource tile = new FormatConvertedBitmap(BitmapFrame.Create(data, BitmapCreateOptions.None, BitmapCacheOption.OnLoad), PixelFormats.Bgra32, null, 0);
                int tileSize = (frame.PixelWidth + cols - 1) / cols;
                int x = col * tileSize, y = row * tileSize;
                int w = Math.Min(tile.PixelWidth, frame.PixelWidth - x), h = Math.Min(tile.PixelHeight, frame.PixelHeight - y);
                if (w <= 0 || h <= 0) return;
                byte[] pixels = new byte[w * h * 4];
                tile.CopyPixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                frame.WritePixels(new Int32Rect(x, y, w, h), pixels, w * 4, 0);
                if (!RenderState.HasAcceptedFrame)
                {
                    RenderState.HasAcceptedFrame = true;
                    LoadingPanel.Visibility = Visibility.Collapsed;
                }
            });
        }

        private Point ToRemotePoint(MouseEventArgs e)
        {
            Point p = e.GetPosition(ImgRemote);
            double w = Math.Max(1.0, ImgRemote.ActualWidth), h = Math.Max(1.0, ImgRemote.ActualHeight);
            return new Point(p.X * _remoteFrameWidth / w, p.Y * _remoteFrameHeight / h);
        }

        // Input packets, in the layouts ClientTransmission writes: 0x14 move x,y,visible; 0x15
        // button x,y,button,down; 0x16 wheel x,y,delta; 0x29 key vk(i32),down; 0x32 input block.
        private void ImgRemote_MouseMove(object sender, MouseEventArgs e)
        {
            if (_currentSid <= 0) return;
            Point p = ToRemotePoint(e);
            byte[] packet = new byte[10];
            packet[0] = 0x14;
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), (int)p.X);
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(5), (int)p.Y);
            packet[9] = 1;
            _ = SendUdpWithSidAsync(packet);
        }

        private void ImgRemote_MouseButton(object sender, MouseButtonEventArgs e)
        {
            if (_currentSid <= 0) return;
            e.Handled = true;
            Point p = ToRemotePoint(e);
            byte[] packet = new byte[11];
            packet[0] = 0x15;
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), (int)p.X);
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(5), (int)p.Y);
            packet[9] = (byte)e.ChangedButton;
            packet[10] = (byte)(e.ButtonState == MouseButtonState.Pressed ? 1 : 0);
            _ = SendUdpWithSidAsync(packet);
        }

        private void ImgRemote_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_currentSid <= 0) return;
            e.Handled = true;
            Point p = ToRemotePoint(e);
            byte[] packet = new byte[13];
            packet[0] = 0x16;
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), (int)p.X);
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(5), (int)p.Y);
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(9), e.Delta);
            _ = SendUdpWithSidAsync(packet);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => SendKey(e, true);

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e) => SendKey(e, false);

        private void SendKey(KeyEventArgs e, bool down)
        {
            if (_currentSid <= 0) return;
            int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            if (vk == 0) return;
            e.Handled = true;
            // Ctrl+V in the window pastes on the peer: the local file clipboard goes first.
            if (down && e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                _ = TrySendLocalClipboardFilesToRemoteAsync("Ctrl+V");
            lock (_pressedKeys)
            {
                if (down) _pressedKeys.Add(vk);
                else _pressedKeys.Remove(vk);
            }
            _ = SendUdpWithSidAsync(BuildKeyPacket(vk, down));
        }

        private static byte[] BuildKeyPacket(int vk, bool down)
        {
            byte[] packet = new byte[6];
            packet[0] = 0x29;
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1), vk);
            packet[5] = (byte)(down ? 1 : 0);
            return packet;
        }

        /// <summary>
        /// Sends a key-up for every key the peer still holds down from this window.
        /// </summary>
        private async Task ReleaseAllPressedKeysAsync()
        {
            int[] keys;
            lock (_pressedKeys)
            {
                keys = new int[_pressedKeys.Count];
                _pressedKeys.CopyTo(keys);
                _pressedKeys.Clear();
            }
            foreach (int vk in keys)
                await SendUdpWithSidAsync(BuildKeyPacket(vk, false));
        }

        private async Task SendRemoteInputBlockAsync(bool blocked, string from)
        {
            await SendUdpWithSidAsync(new byte[] { 0x32, (byte)(blocked ? 1 : 0) });
            if (logsLocal) await global::elmetix.elog.log(elogPrefix, from, "Remote input block=" + blocked, logsLocal, "SendRemoteInputBlockAsync");
        }

        /// <summary>
        /// The cover is never turned on (no line sets _screenCoverEnabled, and no cover packet is
        /// in the code), so there is nothing to send.
        /// </summary>
        private Task SendScreenCoverAsync(bool enabled, string from)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The window has no cover button.
        /// </summary>
        private void UpdateScreenCoverButtonUi()
        {
        }

        /// <summary>
        /// No desktop-switch signal or connection watchdog is started by the product's code.
        /// </summary>
        private void CancelDesktopSwitchSessionAcceptedSignal()
        {
        }

        private void StopConnectionWatchdog()
        {
        }

        /// <summary>
        /// Sets or clears the cross-process marker (eViewRemoteSessionState) by which the service
        /// knows a remote session is running and holds back its update restart.
        /// </summary>
        private void SetRemoteSessionGuard(bool active)
        {
            // One marker serves the process: it is cleared when its last session window stops.
            if (active == _sessionGuardSet) return;
            _sessionGuardSet = active;
            int open = active ? Interlocked.Increment(ref _activeSessionWindows) : Interlocked.Decrement(ref _activeSessionWindows);
            if (!active && open > 0) return;
            try
            {
                global::pl.elmetix.eViewCore.eViewRemoteSessionState.SetActive(_currentSid, active);
            }
            catch (Exception ex)
            {
                _ = global::elmetix.elog.log(elogPrefix, "SetRemoteSessionGuard", "Remote session marker failed: " + ex.Message, true, "SetRemoteSessionGuard");
            }
        }

        private void ResetAdaptiveStreamMeasurement()
        {
            _adaptiveStream.Reset(Environment.TickCount64);
        }

        private void UpdateTitleWithLastTxRouteNow()
        {
            Title = $"{peer.DisplayName} - {(SessionRouteMode)Volatile.Read(ref _sessionRouteMode)}";
        }
    }
}
