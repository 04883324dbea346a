/*
 * Viewer-side client for a text line protocol over TCP. It connects, waits for a HELLO line that
 * carries a positive client id, announces itself, then runs a background loop. That loop records
 * the session id from "SESSION … ACCEPTED" lines and turns incoming "BIN sid base64" lines into
 * screen-info and tile events. Outgoing quality and input commands are packed as a type byte
 * followed by big-endian fields, base64-encoded and wrapped in "BIN sid …" lines, and are sent
 * only once a session id is known. Every write passes through one semaphore, and DisconnectAsync
 * resets all shared state.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using elmetix;

namespace pl.elmetix.eViewCore.Network
{
    public sealed class ClientTransmission : IDisposable
    {
        private TcpClient _tcp;
        private NetworkStream _ns;
        private StreamReader _reader;
        private StreamWriter _writer;
        /// <summary>
        /// Stays -1 until a HELLO line carries a positive id, and goes back to -1 on disconnect.
        /// </summary>
        private int _myId = -1;
        /// <summary>
        /// Zero means no accepted session. The receive loop sets it and DisconnectAsync clears it,
        /// and it gates both outgoing binary commands and incoming BIN lines.
        /// </summary>
        private int _currentSid = 0;
        /// <summary>
        /// Linked to the caller's token, so cancelling either one stops the HELLO wait and the
        /// receive loop.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly SemaphoreSlim _txLock = new SemaphoreSlim(1, 1);

        public bool IsConnected => _tcp?.Connected ?? false;
        public int CurrentSessionId => _currentSid;
        public async Task<bool> ConnectAsync(string host, int port, CancellationToken token = default)
        {
            try
            {

                // Tears down any earlier connection first, so the reader, writer and token source
                // all belong to the new socket.
                await DisconnectAsync();
                _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                _tcp = new TcpClient();
                await _tcp.ConnectAsync(host, port, _cts.Token);
                _tcp.NoDelay = true;
                _ns = _tcp.GetStream();
                // Both the reader and the writer leave the stream open, and -1 selects the default
                // buffer size. AutoFlush on the writer pushes each line out as soon as it is
                // written.
                _reader = new StreamReader(_ns, Encoding.UTF8, true, -1, true);
                _writer = new StreamWriter(_ns, Encoding.UTF8, -1, true) { AutoFlush = true };

                // Czekanie na HELLO
                while (!_cts.Token.IsCancellationRequested)
                {
                    // Lines before HELLO are ignored, and a HELLO with an id of zero or less keeps
                    // the wait going. "HELLO 7" sets the id to 7, while a non-numeric id makes
                    // int.Parse throw into the catch below.
                    var line = await _reader.ReadLineAsync(_cts.Token);
                    if (line == null) return false;
                    if (line.StartsWith("HELLO ")) _myId = int.Parse(line.Split(' ')[1]);
                    if (_myId > 0) break;
                }

                // The server receives the role, then the lower-cased machine name, then UDP
                // readiness, in that order.
                await SendLineAsync("ROLE viewer");
                await SendLineAsync("NAME " + Environment.MachineName.ToLower());
                await SendLineAsync("UDP_READY");

                // Start pętli odbioru w tle
                _ = Task.Run(() => ReceiveLoopAsync(_cts.Token), token);

                return true;
            }
            catch
            { 
                // Any failure, such as a refused connection, a bad HELLO or cancellation, leaves
                // the object disconnected and reports false.
                await DisconnectAsync();
                return false;
            }
        }

        public async Task SetQualityAsync(int quality)
        {
           
                // The payload is five bytes: 0x3C, then the quality as big-endian. For example,
                // quality 75 becomes 3C 00 00 00 4B.
                byte[] payload = new byte[5];
                payload[0] = 0x3C;
                BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(1), quality);
                await SendBinaryAsync(payload);
        }

        public async Task SetInputBlockedAsync(bool blocked)
        {

            byte[] payload = new byte[2];
            payload[0] = 0x32;
            payload[1] = (byte)(blocked ? 1 : 0);
            await SendBinaryAsync(payload);
        }

        public async Task SendMouseWheelAsync(int x, int y, int delta)
        {
            // The payload is 13 bytes: the type byte, then x, y and delta, each as a 4-byte
            // big-endian integer.
            byte[] payload = new byte[1+4+4+4];
            payload[0] = 0x16;
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(1), x);
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(5), y);
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(9), delta);
            await SendBinaryAsync(payload);
        }
        public async Task RequestConnectionToSenderAsync(int senderId)
        {
            await SendLineAsync($"CONNECT {senderId}");
        }

        public async Task AcceptCurrentSessionAsync()
        {
            // When no session has been accepted yet, nothing is sent.
            if (_currentSid > 0)
            {
                await SendLineAsync($"ACCEPT {_currentSid}");
            }
        }

        public async Task SendMouseMoveAsync(int x, int y, bool visible)
        {
            // The payload is 10 bytes: the type, x, y, and a final byte that is 1 when visible.
            byte[] payload = new byte[1 + 4 + 4 + 1];
            payload[0] = 0x14;
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(1), x);
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(5), y);
            payload[9] = (byte)(visible ? 1 : 0);
            await SendBinaryAsync(payload);
        }

        public async Task SendMouseButtonAsync(int x, int y, byte button, bool down)
        {
            byte[] payload = new byte[1 + 4 + 4 + 1 + 1];
            payload[0] = 0x15;
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(1), x);
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(5), y);
            payload[9] = button;
            payload[10] = (byte)(down ? 1 : 0);
            await SendBinaryAsync(payload);
        }

        public async Task SendKeyAsync(ushort virtualKey, bool down)
        {
            byte[] payload = new byte[1 + 4 + 1];
            payload[0] = 0x29;
            // The key code is widened to four bytes, so 0x41 is written as 00 00 00 41.
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(1), virtualKey);
            payload[5] = (byte)(down ? 1 : 0);
            await SendBinaryAsync(payload);
        }

        private async Task SendBinaryAsync(byte[] payload)
        {
            // Commands are dropped silently when there is no session or no connection.
            if (_currentSid <= 0 || _writer == null) return;
            var b64 = Convert.ToBase64String(payload);
            // For example, the payload {0x32, 1} in session 5 becomes the line "BIN 5 MgE=".
            await SendLineAsync($"BIN {_currentSid} {b64}");
        }

        private async Task SendLineAsync(string line)
        {
            if (_writer == null) return;
            // Holding the semaphore keeps lines from concurrent callers from interleaving on the
            // shared writer.
            await _txLock.WaitAsync();
            try { await _writer.WriteLineAsync(line); }
            finally { _txLock.Release(); }
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // A null line means the server closed the stream. The loop then ends, but the
                // connection fields stay set.
                var line = await _reader.ReadLineAsync(ct);
                if (line == null) break;

                // The line must start with "SESSION " and contain ACCEPTED anywhere, and the
                // second token is the id. For example, "SESSION 12 ACCEPTED" sets 12.
                if (line.StartsWith("SESSION ") && line.Contains("ACCEPTED"))
                {
                    var parts = line.Split(' ');
                    if (parts.Length > 1 && int.TryParse(parts[1], out int sid))
                    {
                        _currentSid = sid;
                    }
                }
                else if (line.StartsWith("BIN ") && _currentSid > 0)
                {
                    // Splitting into at most three parts keeps the base64 text whole. Lines for
                    // any other session id are ignored.
                    var bp = line.Split(' ', 3);
                    if (bp.Length == 3 && int.TryParse(bp[1], out int sidVal) && sidVal == _currentSid)
                    {
                        try
                        {
                            // Malformed base64, or a payload too short for its header, throws here
                            // and is swallowed, so the loop continues with the next line.
                            var payload = Convert.FromBase64String(bp[2]);
                            ProcessBinaryPayload(payload);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the first byte. Types other than 0x0A and 0x03 are ignored, and the events
        /// are raised on the receive-loop thread.
        /// </summary>
        private void ProcessBinaryPayload(byte[] payload)
        {
            if (payload.Length < 1) return;
            byte type = payload[0];
            int i = 1;

            if (type == 0x0A) // ScreenInfo
            {
                // Expects at least 13 bytes, the type byte plus three big-endian integers, and
                // shorter payloads throw.
                int x = ReadI32BE(payload, ref i), y = ReadI32BE(payload, ref i), m = ReadI32BE(payload, ref i);
                ScreenInfoReceived?.Invoke(x, y, m);
            }
            else if (type == 0x03) // TilePacketLegacy
            {
                int monitor = ReadI32BE(payload, ref i);
                int cols = ReadI32BE(payload, ref i);
                int col = ReadI32BE(payload, ref i);
                int row = ReadI32BE(payload, ref i);
                int dxLen = ReadI32BE(payload, ref i);
                // The header takes 1 + 5×4 = 21 bytes, so a tile with dxLen 100 needs a payload of
                // at least 121 bytes. Tiles that are empty or truncated are skipped without
                // raising the event.
                if(dxLen > 0 && (i + dxLen) <= payload.Length)
                {
                    byte[] data = new byte[dxLen];
                    Buffer.BlockCopy(payload, i, data, 0, dxLen);
                    TileReceived?.Invoke(monitor, cols, col, row, data);
                }
            }
        }

        private static int ReadI32BE(byte[] data, ref int idx)
        {
            // Throws ArgumentOutOfRangeException when fewer than four bytes remain. On success it
            // advances the index by 4.
            int val = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(idx, 4));
            idx += 4; return val;
        }

        public event Action<int, int, int> ScreenInfoReceived;
        public event Action<int, int, int, int, byte[]> TileReceived;

        
        private static readonly string elogPrefix = "ClientTransmission.cs";
        /// <summary>
        /// The compiler fills the from parameter with the caller's member name, which is written to
        /// the log.
        /// </summary>
        public async Task DisconnectAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            await elog.log(elogPrefix, from, "started", false, "DisconnectAsync");
            // Cancelling first ends the HELLO wait or the receive loop. Each close has its own
            // catch, so one failure does not skip the rest.
            try { _cts?.Cancel(); } catch { }
            try { _ns?.Close(); } catch { }
            try { _tcp?.Close(); } catch { }
            _reader = null; _writer = null; _ns = null; _tcp = null;
            _currentSid = 0; _myId = -1;
        }
        /// <summary>
        /// The returned task is not awaited, so disposal does not wait for logging to finish.
        /// </summary>
        public void Dispose() => DisconnectAsync("Dispose");
    }


}
