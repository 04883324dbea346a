/*
 * Sender-side client for the same line protocol, bound to one host and port at construction.
 * ConnectAsync opens the socket and waits for both a HELLO id and an "INFO UDP_PORT" line. The
 * caller then announces itself through SendRoleAndNameAsync and SendScreenInfoAsync, and all
 * writes are serialized by one semaphore. Disconnecting clears the id, port and session fields, so
 * each connect starts from zero.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using elmetix;

namespace pl.elmetix.eViewCore.Network
{
    public sealed class TransmissionClient : IDisposable
    {
        private static readonly string elogPrefix = "TransmissionClient.cs";
        private TcpClient _tcp;
        private NetworkStream _ns;
        private StreamReader _reader;
        private StreamWriter _writer;

        private int _myId = -1;
        private int _udpPort = 0;
        private int _sid = 0; 

        private readonly SemaphoreSlim _txLock = new(1, 1);
        private readonly string _host;
        private readonly int _port;
        private readonly bool _useTcpTunnelForBinary;

        public TransmissionClient(string host, int port, bool useTcpForBinary)
        {
            _host = host;
            _port = port;
            _useTcpTunnelForBinary = useTcpForBinary;
        }

        public int MyId => _myId;
        public int SessionId => _sid;
        public bool IsConnected => _tcp?.Connected ?? false;

        public async Task<bool> ConnectAsync(CancellationToken ct = default)
        {
            try
            {
                await DisconnectInternalAsync();
                _tcp = new TcpClient();
                await _tcp.ConnectAsync(_host, _port, ct);
                _tcp.NoDelay = true;
                _ns = _tcp.GetStream();
                _reader = new StreamReader(_ns, Encoding.UTF8, true, -1, true);
                _writer = new StreamWriter(_ns, Encoding.UTF8, -1, true) { AutoFlush = true };

                await ReadHelloAsync(ct);
                // Success depends only on a positive id, so it can be true even if the UDP port
                // never arrived before the stream ended.
                return _myId > 0;
            }
            catch { await DisconnectInternalAsync(); return false; }
        }

        private async Task ReadHelloAsync(CancellationToken ct)
        {
            // Stops on cancellation, at end of stream, or once both the id and the port are known.
            // The prefixes are matched case-insensitively.
            while (!ct.IsCancellationRequested)
            {
                var line = await _reader.ReadLineAsync(ct);
                if (line == null) break;
                if (line.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase))
                {
                    // RemoveEmptyEntries tolerates repeated spaces, so "HELLO  7" still yields the
                    // id 7. "INFO UDP_PORT 5000" below gives the port from the third token.
                    var s = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (s.Length >= 2 && int.TryParse(s[1], out int id)) _myId = id;
                }
                else if (line.StartsWith("INFO UDP_PORT ", StringComparison.OrdinalIgnoreCase))
                {
                    var s = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (s.Length >= 3 && int.TryParse(s[2], out int p)) _udpPort = p;
                }
                if (_myId > 0 && _udpPort > 0) break;
            }
        }

        public async Task SendRoleAndNameAsync(string name, string deviceId, string version, CancellationToken ct = default)
        {
            await SendLineAsync(Protocol.RoleSender, ct);
            await SendLineAsync("NAME " + name, ct);
            // The DEVICEID line is omitted when the device id is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(deviceId)) await SendLineAsync("DEVICEID " + deviceId, ct);
            await SendLineAsync("VERSION " + version, ct);
            await SendLineAsync("UDP_READY", ct);
        }

        public async Task SendScreenInfoAsync(int w, int h, CancellationToken ct = default)
        {
            await SendLineAsync($"SCREEN {w} {h}", ct);
        }

        public async Task SendLineAsync(string line, CancellationToken ct = default)
        {
            if (_writer == null) return;
            // If the token is cancelled while waiting, the wait throws before the try block
            // starts, so Release runs only after a successful wait.
            await _txLock.WaitAsync(ct);
            try { await _writer.WriteLineAsync(line); }
            finally { _txLock.Release(); }
        }

        public async Task DisconnectInternalAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            // The caller's member name is logged, so the log shows which path triggered the
            // disconnect.
            await elog.log(elogPrefix, from, $"DisconnectInternalAsync", false, $"DisconnectInternalAsync");
            try { _ns?.Close(); } catch { }
            try { _tcp?.Close(); } catch { }
            // The session id, the client id and the UDP port are reset, so a reconnect waits for
            // the new ones.
            _ns = null; _tcp = null; _writer = null; _reader = null; _sid = 0; _myId = -1; _udpPort = 0;
        }

        public async Task DisconnectAsync()
        {
            await DisconnectInternalAsync();
        }

        public void Dispose()
        {
            // The disconnect runs without being awaited, and the semaphore is disposed straight
            // after.
            DisconnectInternalAsync();
            _txLock.Dispose();
        }
    }

}
