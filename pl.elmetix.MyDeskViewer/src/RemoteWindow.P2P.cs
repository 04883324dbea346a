using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// The direct (P2P) path of RemoteWindow in its plainest form: a second UDP socket, probes to
    /// the endpoints of the relay's P2P_PEER hint, and the first authenticated datagram from the
    /// peer makes that endpoint the direct route. Every datagram is a P2PTransportCrypto datagram.
    /// </summary>
    public partial class RemoteWindow
    {
        /// <summary>
        /// Payload of a probe datagram; any other payload is a session packet.
        /// </summary>
        private const byte P2PProbePacketType = 0xF0;
        private const int P2PMaxPayloadBytes = 65507;

        private CancellationTokenSource _p2pCts;
        private UdpClient _p2pUdp;
        private int _p2pUdpLocalPort;
        private IPEndPoint _p2pServerEndpoint;
        private Task _p2pReceiveTask;
        private Task _p2pRegistrationTask;
        private P2PPeerHint _lastP2PHint;
        private int _p2pTxSeq;
        private long _p2pCryptoNegotiatedTick;
        private int _p2pCryptoFallbackRequested;
        private int _p2pProbeLoopVersion;
        private int _p2pProbeKickInFlight;
        private long _lastP2PProbeKickTick;

        private readonly object _p2pDirectLock = new object();
        private bool _p2pDirectReady;
        private int _p2pDirectSid;
        private string _p2pDirectCryptoKey = "";
        private IPEndPoint _p2pDirectEndpoint;

        // "Classic punch": the peer's endpoint as seen on this socket.
        private IPEndPoint _classicPunchServerEndpoint;
        private IPEndPoint _classicPunchEndpoint;
        private IPEndPoint _classicPeerSeenEndpoint;
        private long _classicPeerSeenTick;
        private int _classicPunchBurstInFlight;
        private int _classicPunchCompletedSid;
        private string _classicPunchCompletedEndpoint = "";
        private long _lastClassicProbeKickTick;

        /// <summary>
        /// Opens the P2P socket, registers it with the relay's UDP port (so the relay can tell the
        /// peer its public endpoint) and starts its receive loop.
        /// </summary>
        private void StartP2PSocket(CancellationToken ct, string from)
        {
            _p2pCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _p2pUdp = new UdpClient(0, _udpServerEp.AddressFamily);
            _p2pUdpLocalPort = ((IPEndPoint)_p2pUdp.Client.LocalEndPoint).Port;
            _p2pServerEndpoint = _udpServerEp;
            byte[] registration = new byte[8];
            int idx = 0;
            WriteI32BE(registration, ref idx, _currentSid);
            WriteI32BE(registration, ref idx, _myId);
            _p2pRegistrationTask = _p2pUdp.SendAsync(registration, _p2pServerEndpoint).AsTask();
            UdpClient udp = _p2pUdp;
            CancellationToken token = _p2pCts.Token;
            _p2pReceiveTask = Task.Run(() => P2PReceiveLoopAsync(udp, token, from));
        }

        /// <summary>
        /// "P2P_PEER KEY=value ...": SID, PEER, TOKEN, CRYPTOKEY, ROLE, UDP, TCP, LAN, LANS (comma
        /// separated), P2PUDP, REASON. Null without a positive SID and PEER.
        /// </summary>
        private static P2PPeerHint ParseP2PPeerHint(string line)
        {
            var hint = new P2PPeerHint();
            foreach (string part in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string value = part[(eq + 1)..];
                switch (part[..eq].ToUpperInvariant())
                {
                    case "SID": int.TryParse(value, out hint.Sid); break;
                    case "PEER": int.TryParse(value, out hint.PeerId); break;
                    case "TOKEN": hint.Token = value; break;
                    case "CRYPTOKEY": hint.CryptoKey = value; break;
                    case "ROLE": hint.PeerRole = value; break;
                    case "UDP": hint.PeerPublicUdp = value; break;
                    case "TCP": hint.PeerPublicTcp = value; break;
                    case "LAN": hint.PeerLan = value; break;
                    case "LANS": hint.PeerLans = value; break;
                    case "P2PUDP": hint.PeerP2PUdp = value; break;
                    case "REASON": hint.Reason = value; break;
                }
            }
            return hint.Sid > 0 && hint.PeerId > 0 ? hint : null;
        }

        /// <summary>
        /// A hint without a public UDP endpoint takes the one the peer was already seen on.
        /// </summary>
        private void ApplyClassicEndpointToHint(P2PPeerHint hint)
        {
            IPEndPoint seen = _classicPeerSeenEndpoint;
            if (seen != null && string.IsNullOrWhiteSpace(hint.PeerPublicUdp))
                hint.PeerPublicUdp = seen.ToString();
        }

        private static List<IPEndPoint> BuildP2PEndpoints(P2PPeerHint hint)
        {
            var list = new List<IPEndPoint>();
            foreach (string text in new[] { hint.PeerP2PUdp, hint.PeerPublicUdp, hint.PeerLan }.Concat(hint.PeerLans.Split(',', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (IPEndPoint.TryParse(text.Trim(), out IPEndPoint ep) && ep.Port > 0 && !list.Contains(ep))
                    list.Add(ep);
            }
            return list;
        }

        private string P2PKeyFor(P2PPeerHint hint)
        {
            return _controlEncrypted && hint.CryptoKey.Length == 64 ? hint.CryptoKey : "";
        }

        private void SendP2PProbes(P2PPeerHint hint, IEnumerable<IPEndPoint> endpoints)
        {
            UdpClient udp = _p2pUdp;
            byte[] probe = P2PTransportCrypto.TryEncryptDatagram(hint.Token, P2PKeyFor(hint), hint.Sid, _myId, hint.PeerId, Interlocked.Increment(ref _p2pTxSeq), new[] { P2PProbePacketType });
            if (udp == null || probe == null) return;
            foreach (IPEndPoint ep in endpoints)
            {
                try { udp.Send(probe, probe.Length, ep); }
                catch { }
            }
        }

        /// <summary>
        /// Five probes 100 ms apart to the peer's LAN endpoints.
        /// </summary>
        private void StartSameLanProbeBurst(P2PPeerHint hint, CancellationToken token, string from)
        {
            var lan = new P2PPeerHint { PeerLan = hint.PeerLan, PeerLans = hint.PeerLans };
            List<IPEndPoint> endpoints = BuildP2PEndpoints(lan);
            if (endpoints.Count == 0 || Interlocked.Exchange(ref _classicPunchBurstInFlight, 1) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    for (int i = 0; i < 5 && !token.IsCancellationRequested && !IsP2PDirectReady(); i++)
                    {
                        SendP2PProbes(hint, endpoints);
                        await Task.Delay(100, token);
                    }
                }
                catch (OperationCanceledException) { }
                finally { Interlocked.Exchange(ref _classicPunchBurstInFlight, 0); }
            });
        }

        /// <summary>
        /// If the peer of this hint was already seen on the P2P socket in the last 30 s, that
        /// endpoint becomes the direct route.
        /// </summary>
        private async Task TryPromoteClassicPeerSeenAsync(P2PPeerHint hint, string reason, string from)
        {
            IPEndPoint seen = _classicPeerSeenEndpoint;
            if (seen == null || IsP2PDirectReady() || hint.Sid != _currentSid || Environment.TickCount64 - _classicPeerSeenTick > 30000)
                return;
            PromoteP2PDirect(hint, seen);
            if (logsLocal) await global::elmetix.elog.log(elogPrefix, from, $"P2P direct from seen endpoint {seen}, reason={reason}", logsLocal, "TryPromoteClassicPeerSeenAsync");
        }

        private void PromoteP2PDirect(P2PPeerHint hint, IPEndPoint endpoint)
        {
            string key = P2PKeyFor(hint);
            if (key.Length == 0) return;
            lock (_p2pDirectLock)
            {
                _p2pDirectReady = true;
                _p2pDirectSid = hint.Sid;
                _p2pDirectCryptoKey = key;
                _p2pDirectEndpoint = endpoint;
            }
            _classicPunchCompletedSid = hint.Sid;
            _classicPunchCompletedEndpoint = endpoint.ToString();
            Interlocked.Exchange(ref _directRouteProven, 1);
            Volatile.Write(ref _sessionRouteMode, (int)SessionRouteMode.Direct);
            _ = Dispatcher.BeginInvoke(new Action(UpdateTitleWithLastTxRouteNow));
        }

        private bool IsP2PDirectReady()
        {
            lock (_p2pDirectLock)
            {
                return _p2pDirectReady;
            }
        }

        /// <summary>
        /// One probe to every endpoint of the hint, at most once a second unless forced.
        /// </summary>
        private void RequestP2PProbeKick(P2PPeerHint hint, string reason, bool force, CancellationToken token)
        {
            long now = Environment.TickCount64;
            if (token.IsCancellationRequested || (!force && now - Interlocked.Read(ref _lastP2PProbeKickTick) < 1000))
                return;
            if (Interlocked.Exchange(ref _p2pProbeKickInFlight, 1) != 0)
                return;
            try
            {
                SendP2PProbes(hint, BuildP2PEndpoints(hint));
                Interlocked.Exchange(ref _lastP2PProbeKickTick, now);
            }
            finally
            {
                Interlocked.Exchange(ref _p2pProbeKickInFlight, 0);
            }
        }

        /// <summary>
        /// Probes again every 500 ms for 10 s until the direct path is up; a newer loop or StopAsync
        /// (both bump the version) ends it.
        /// </summary>
        private void StartP2PProbeRetryLoop(P2PPeerHint hint, CancellationToken token, string from)
        {
            int version = Interlocked.Increment(ref _p2pProbeLoopVersion);
            _ = Task.Run(async () =>
            {
                try
                {
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(500, token);
                        if (Volatile.Read(ref _p2pProbeLoopVersion) != version || IsP2PDirectReady())
                            return;
                        RequestP2PProbeKick(hint, "retry", false, token);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        private async Task P2PReceiveLoopAsync(UdpClient udp, CancellationToken ct, string from)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try { result = await udp.ReceiveAsync(ct); }
                catch (SocketException) { continue; }
                catch (Exception) { return; }

                P2PPeerHint hint = _lastP2PHint;
                if (hint == null || !P2PTransportCrypto.TryDecryptDatagram(result.Buffer, P2PKeyFor(hint), _myId, P2PMaxPayloadBytes, out string token, out int sid, out int sourceId, out _, out byte[] payload))
                    continue;
                if (sid != _currentSid || sourceId != hint.PeerId || !string.Equals(token, hint.Token, StringComparison.OrdinalIgnoreCase))
                    continue;

                _classicPeerSeenEndpoint = result.RemoteEndPoint;
                _classicPeerSeenTick = Environment.TickCount64;
                if (!IsP2PDirectReady())
                {
                    // The answer lets the peer see this side on the same route.
                    SendP2PProbes(hint, new[] { result.RemoteEndPoint });
                    PromoteP2PDirect(hint, result.RemoteEndPoint);
                    if (logsLocal) await global::elmetix.elog.log(elogPrefix, from, $"P2P direct route {result.RemoteEndPoint} sid={sid}", logsLocal, "P2PReceiveLoopAsync");
                }
                if (payload[0] != P2PProbePacketType)
                    await HandleRemotePacketAsync(payload, "P2P");
            }
        }

        private void ClearP2PDirect(string reason, string from)
        {
            lock (_p2pDirectLock)
            {
                _p2pDirectReady = false;
                _p2pDirectSid = 0;
                _p2pDirectCryptoKey = "";
                _p2pDirectEndpoint = null;
            }
        }

        /// <summary>
        /// Direct packets are sent at once, so none wait for the route.
        /// </summary>
        private void ClearPendingP2PControlPackets()
        {
        }

        /// <summary>
        /// No receive statistics are kept for the direct path.
        /// </summary>
        private void ResetP2PRxStats()
        {
        }
    }
}
