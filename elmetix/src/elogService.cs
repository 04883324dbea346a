/*
 * Buffers log lines and event statistics and sends them as UDP datagrams over DTLS 1.2 from one
 * background loop that starts on first use. Plain logs sit in a bounded in-memory queue and are
 * sent without confirmation. Each statistic is keyed by a GUID, appended to a JSON-lines spool
 * file, and removed only after the server answers with an ack carrying that id. The loop resolves
 * the host, checks the server certificate against a SHA-256 pin, and renews the session on age,
 * idleness, a requested renewal, or an Apple network change. Payloads over the datagram limit are
 * shrunk by truncating string fields of their JSON, and shared state is guarded by the Sync lock
 * and Interlocked counters.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace elmetix;

public static class elogService
{
    /// <summary>
    /// Once the queue holds this many lines, each new enqueue discards the oldest line first.
    /// </summary>
    private const int LogQueueLimit = 4096;
    /// <summary>
    /// A session is closed 120 s after its handshake or 60 s after its last send, whichever comes
    /// first; the outer loop then reconnects only if work is pending.
    /// </summary>
    private const int MaximumSessionAgeMs = 120000;
    private const int ReleaseIdleSessionMs = 60000;
    /// <summary>
    /// Also the starting reconnect backoff, which doubles up to StatisticRetryMs: 1000, 2000, 4000,
    /// 8000, 16000, then 30000 ms.
    /// </summary>
    private const int StatisticAckTimeoutMs = 1000;
    private const int StatisticRetryMs = 30000;

    /// <summary>
    /// LogQueue is lock-free; PendingStatistics is read and written only under Sync and mirrors the
    /// spool file's contents.
    /// </summary>
    private static readonly ConcurrentQueue<string> LogQueue = new();
    private static readonly Dictionary<string, string> PendingStatistics = new(StringComparer.Ordinal);
    private static readonly object Sync = new();
    private static readonly bool logsLocal = false;
    /// <summary>
    /// Total drops since start; _lastDropReportMs throttles how often that total is traced.
    /// </summary>
    private static long _droppedLogs;
    private static long _lastDropReportMs;
    /// <summary>
    /// Zero until the first Start call wins the compare-exchange, so only one sender loop ever
    /// runs.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Both epochs are counters that the sender snapshots at connect time; any later increment
    /// makes it drop the session.
    /// </summary>
    private static int _sessionEpoch;
    private static int _appleWatcherRegistered;
    private static int _appleNetworkEpoch;
    private static string _host = "api.elmetix.example";
    private static int _port = 34871;
    /// <summary>
    /// Recomputed on every access, so each read and write uses the current local application data
    /// folder.
    /// </summary>
    private static string SpoolPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elmetix", "elog-v2-stat-spool.jsonl");

    // SHA-256 of the server's DER certificate.
    private const string ServerCertificateSha256 = "e7e43796da0356bae685c97c1ee0ed1dd2a70ae67496c74cb6e1aa3b0a82d976"; // eNetLogger DTLS certificate pin

    /// <summary>
    /// The new host and port are read only before the next connect, so an open session keeps its
    /// old peer until it ends; unlike ConfigureLocalReceiver, no renewal is requested.
    /// </summary>
    public static void Configure(string host = "api.elmetix.example", int port = 34871)
    {
        lock (Sync) { _host = host; _port = port; }
        Start();
    }

    public static void ConfigureLocalReceiver(int port = 34871)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // Bumping the session epoch ends any open session so the loop reconnects to loopback right
        // away.
        lock (Sync) { _host = IPAddress.Loopback.ToString(); _port = port; RequestSessionRenewal(); }
        Start();
    }

    public static void Start()
    {
        // Only the first caller goes on; later calls, including those from every enqueue, return
        // here.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
        RegisterAppleNetworkWatcher();
        // Loading the spool before the loop starts means statistics left over from an earlier run
        // are sent again.
        lock (Sync) LoadSpool();
        _ = Task.Run(SenderLoopAsync);
    }

    private static void RegisterAppleNetworkWatcher()
    {
        // On other platforms sessions renew only through age, idleness or RequestSessionRenewal.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst() && !OperatingSystem.IsIOS()) return;
        if (Interlocked.CompareExchange(ref _appleWatcherRegistered, 1, 0) != 0) return;
        try
        {
            // The handlers only bump a counter; the sender loop compares it against its snapshot
            // and drops the session.
            NetworkChange.NetworkAddressChanged += (_, _) => Interlocked.Increment(ref _appleNetworkEpoch);
            NetworkChange.NetworkAvailabilityChanged += (_, _) => Interlocked.Increment(ref _appleNetworkEpoch);
        }
        catch (Exception ex)
        {
            // A failed registration is traced rather than thrown, so Start still runs the sender.
            System.Diagnostics.Trace.WriteLine("elogService Apple network watcher unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Increments the epoch checked by the sender, which closes its current session and opens a
    /// fresh one.
    /// </summary>
    internal static void RequestSessionRenewal() => Interlocked.Increment(ref _sessionEpoch);

    public static bool TryEnqueue(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        if (message.Length > 7000) { ReportDroppedLog("payload exceeds enqueue limit"); return false; }
        // Keeps the queue near its limit by dropping the oldest line and counting the drop.
        if (LogQueue.Count >= LogQueueLimit && LogQueue.TryDequeue(out _)) ReportDroppedLog("queue full");
        LogQueue.Enqueue(message);
        Start();
        return true;
    }

    public static bool TryEnqueueStatistic(string message, string eventId)
    {
        // The eventId must parse as a GUID, the same test LoadSpool uses, so every entry written
        // here survives a reload.
        if (!Guid.TryParse(eventId, out _) || string.IsNullOrWhiteSpace(message) || message.Length > 7000)
        {
            System.Diagnostics.Trace.WriteLine("elogService rejected invalid or oversized statistic before spooling.");
            return false;
        }
        lock (Sync)
        {
            // The spool must be loaded before adding, or the full rewrite in MarkAcknowledged
            // would overwrite entries that exist only in the file.
            LoadSpool();
            // A duplicate id keeps the first payload, writes nothing, and still returns true.
            if (PendingStatistics.TryAdd(eventId, message))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SpoolPath)!);
                    // Appends one JSON object per line, so a crash costs at most the last partial
                    // line, which LoadSpool skips.
                    File.AppendAllText(SpoolPath, JsonSerializer.Serialize(new SpoolEntry(eventId, message)) + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    // Rolled back so memory never holds an entry that the file lacks.
                    PendingStatistics.Remove(eventId);
                    System.Diagnostics.Trace.WriteLine($"elogService({logsLocal}) stat spool failed: {ex.Message}");
                    return false;
                }
            }
        }
        Start();
        return true;
    }

    private static byte[] GetPinnedCertificateHash()
    {
        // A valid pin is exactly 64 hex characters, which decode to the 32 bytes of a SHA-256
        // digest.
        if (ServerCertificateSha256.Length != 64 || !ServerCertificateSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("eNetLogger DTLS certificate SHA-256 pin not set in elogService.cs. Generate the server certificate and paste its SHA-256 DER fingerprint.");
        }
        return Convert.FromHexString(ServerCertificateSha256);
    }

    private sealed record SpoolEntry(string Id, string Payload);

    private static void LoadSpool()
    {
        // Runs at most once per process; every caller holds Sync.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(SpoolPath)) return;
            foreach (string line in File.ReadLines(SpoolPath))
            {
                try
                {
                    SpoolEntry? entry = JsonSerializer.Deserialize<SpoolEntry>(line);
                    // A later line with the same id overwrites an earlier one; lines that fail to
                    // parse or carry a non-GUID id are skipped.
                    if (entry is not null && Guid.TryParse(entry.Id, out _)) PendingStatistics[entry.Id] = entry.Payload;
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("elogService read spool failed: " + ex.Message);
        }
    }

    private static bool _loaded;

    private static void MarkAcknowledged(string eventId)
    {
        lock (Sync)
        {
            // An unknown or already acknowledged id returns early, so the file is not rewritten
            // for nothing.
            if (!PendingStatistics.Remove(eventId)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SpoolPath)!);
                string tmp = SpoolPath + ".tmp";
                // Rewrites the whole spool from the remaining entries into a temp file and then
                // moves it over the old one, so a failed write leaves the previous spool whole.
                File.WriteAllLines(tmp, PendingStatistics.Select(p => JsonSerializer.Serialize(new SpoolEntry(p.Key, p.Value))));
                File.Move(tmp, SpoolPath, true);
            }
            catch (Exception ex)
            {
                // On failure the entry is gone from memory but stays in the file, so it is loaded
                // and sent again on the next start.
                System.Diagnostics.Trace.WriteLine("elogService ack spool update failed: " + ex.Message);
            }
        }
    }

    private static void ReportDroppedLog(string reason)
    {
        Interlocked.Increment(ref _droppedLogs);
        long now = Environment.TickCount64;
        long previous = Interlocked.Read(ref _lastDropReportMs);
        // Traces at most once per 60 s; a stored value of zero means no report has been written
        // yet.
        if (previous != 0 && now - previous < 60000) return;
        // When two threads race, only the one whose compare-exchange succeeds writes the trace
        // line.
        if (Interlocked.CompareExchange(ref _lastDropReportMs, now, previous) != previous) return;
        System.Diagnostics.Trace.WriteLine($"elogService dropped logs: {Interlocked.Read(ref _droppedLogs)}, reason={reason}");
    }

    /// <summary>
    /// Returns the first pending statistic that has no retry time or whose retry time has passed,
    /// in dictionary enumeration order.
    /// </summary>
    private static bool TryGetDueStatistic(Dictionary<string, long> retryAt, out string? id, out string? payload)
    {
        long now = Environment.TickCount64;
        lock (Sync)
        {
            foreach (KeyValuePair<string, string> pending in PendingStatistics)
            {
                if (!retryAt.TryGetValue(pending.Key, out long dueAt) || now >= dueAt)
                {
                    id = pending.Key;
                    payload = pending.Value;
                    return true;
                }
            }
        }
        id = null;
        payload = null;
        return false;
    }

    /// <summary>
    /// Offers only DTLS 1.2 with a single suite, ECDHE-RSA with AES-128-GCM and SHA-256, and hands
    /// server checking to the pin check below.
    /// </summary>
    private sealed class CertificatePinnedClient(TlsCrypto crypto, byte[] expectedHash) : DefaultTlsClient(crypto)
    {
        protected override ProtocolVersion[] GetSupportedVersions()
        {
            return new[] { ProtocolVersion.DTLSv12 };
        }

        protected override int[] GetSupportedCipherSuites()
        {
            return new[] { CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 };
        }

        public override TlsAuthentication GetAuthentication()
        {
            return new CertificatePinAuthentication(expectedHash);
        }
    }

    /// <summary>
    /// Checks only the leaf certificate: its DER hash against the pin, then its validity dates; the
    /// rest of the chain is ignored.
    /// </summary>
    private sealed class CertificatePinAuthentication(byte[] expectedHash) : TlsAuthentication
    {
        public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
        {
            TlsCertificate[] chain = serverCertificate.Certificate.GetCertificateList();
            if (chain == null || chain.Length == 0) throw new TlsFatalAlert(AlertDescription.bad_certificate);
            byte[] der = chain[0].GetEncoded();
            byte[] actual = SHA256.HashData(der);
            // A fixed-time comparison of the two digests; any mismatch aborts the handshake with a
            // fatal alert.
            if (!CryptographicOperations.FixedTimeEquals(actual, expectedHash)) throw new TlsFatalAlert(AlertDescription.bad_certificate);
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(der);
            DateTime now = DateTime.UtcNow;
            // Even a certificate that matches the pin is refused outside its NotBefore to NotAfter
            // window.
            if (now < certificate.NotBefore.ToUniversalTime() || now > certificate.NotAfter.ToUniversalTime())
                throw new TlsFatalAlert(AlertDescription.certificate_expired);
        }

        /// <summary>
        /// Returns null, so no client certificate is offered.
        /// </summary>
        public TlsCredentials? GetClientCredentials(CertificateRequest certificateRequest) => null;
    }

    /// <summary>
    /// Wraps a UDP socket connected to one peer as the datagram transport the DTLS protocol runs
    /// over.
    /// </summary>
    private sealed class SocketTransport : DatagramTransport
    {
        private readonly UdpClient _udp;
        private IPEndPoint _remote = new(IPAddress.Any, 0);

        public SocketTransport(IPAddress address, int port)
        {
            _udp = new UdpClient(address.AddressFamily);
            _udp.Connect(address, port);
            _remote = new IPEndPoint(address, port);
        }

        public int GetReceiveLimit() => 8192;
        /// <summary>
        /// Sends are capped at 1200 bytes; the DTLS session takes its record overhead from this.
        /// </summary>
        public int GetSendLimit() => 1200;

        public int Receive(byte[] buf, int off, int len, int waitMillis)
        {
            try
            {
                // The timeout is at least 100 ms, so a waitMillis of 0 still blocks for 100 ms.
                _udp.Client.ReceiveTimeout = Math.Max(100, waitMillis);
                byte[] packet = _udp.Receive(ref _remote);
                // A datagram larger than the caller's buffer is discarded and reported as -1, the
                // same as a timeout.
                if (packet.Length > len) return -1;
                Buffer.BlockCopy(packet, 0, buf, off, packet.Length);
                return packet.Length;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                return -1;
            }
        }

        public int Receive(Span<byte> buf, int waitMillis)
        {
            // The span overloads copy through arrays into the array-based methods.
            byte[] scratch = new byte[buf.Length];
            int received = Receive(scratch, 0, scratch.Length, waitMillis);
            if (received > 0) scratch.AsSpan(0, received).CopyTo(buf);
            return received;
        }

        public void Send(byte[] buf, int off, int len)
        {
            if (len > GetSendLimit()) throw new IOException("Datagram exceeds MTU.");
            byte[] packet = new byte[len];
            Buffer.BlockCopy(buf, off, packet, 0, len);
            _ = _udp.Send(packet, packet.Length);
        }

        public void Send(ReadOnlySpan<byte> buf)
        {
            byte[] packet = buf.ToArray();
            Send(packet, 0, packet.Length);
        }

        public void Close() => _udp.Dispose();
    }

    private static async Task SenderLoopAsync()
    {
        int reconnectDelay = StatisticAckTimeoutMs;
        // Retry times are kept only in memory, so after a restart every spooled statistic is due
        // at once.
        Dictionary<string, long> statisticRetryAt = new(StringComparer.Ordinal);
        // Holds a dequeued log line until it is sent; if Send throws, the line survives the
        // reconnect and goes first.
        string? current = null;
        byte[] scratch = new byte[8192];

        while (true)
        {
            DtlsTransport? session = null;
            SocketTransport? transport = null;
            bool shouldReconnect = false;
            try
            {
                // With nothing to send, the loop polls every 150 ms and opens no connection.
                if (current is null && LogQueue.IsEmpty && !TryGetDueStatistic(statisticRetryAt, out _, out _))
                {
                    await Task.Delay(150).ConfigureAwait(false);
                    continue;
                }

                string host;
                int port;
                lock (Sync) { host = _host; port = _port; }
                // Epochs are read before the handshake, so a change during the handshake ends the
                // session at its first check.
                int appleNetworkEpoch = Volatile.Read(ref _appleNetworkEpoch);
                int startedSessionEpoch = Volatile.Read(ref _sessionEpoch);

                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                // IPv4 addresses are preferred over IPv6; when neither is found, the thrown
                // SocketException leads to a delayed reconnect.
                IPAddress remote = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ??
                                  addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6) ??
                                  throw new SocketException(11001);
                transport = new SocketTransport(remote, port);
                // A bad pin constant throws here, before any handshake, and turns into the same
                // delayed reconnect.
                var client = new CertificatePinnedClient(new BcTlsCrypto(new SecureRandom()), GetPinnedCertificateHash());
                session = new DtlsClientProtocol().Connect(client, transport);
                // A completed handshake resets the backoff to its 1000 ms start.
                reconnectDelay = StatisticAckTimeoutMs;
                long sessionStartedAt = Environment.TickCount64;
                long lastTransmitAt = sessionStartedAt;
                System.Diagnostics.Trace.WriteLine($"elogService DTLS connected: host={host}, remote={remote}, port={port}");

                while (true)
                {
                    long now = Environment.TickCount64;
                    // Leaving through this break keeps shouldReconnect false, so the outer loop
                    // goes again with no backoff delay.
                    if (appleNetworkEpoch != Volatile.Read(ref _appleNetworkEpoch) || startedSessionEpoch != Volatile.Read(ref _sessionEpoch) || now - sessionStartedAt >= MaximumSessionAgeMs || now - lastTransmitAt >= ReleaseIdleSessionMs) break;

                    int sent = 0;
                    // At most 24 log lines go per round, so a due statistic gets a turn between
                    // batches.
                    for (; sent < 24; sent++)
                    {
                        if (startedSessionEpoch != Volatile.Read(ref _sessionEpoch) || appleNetworkEpoch != Volatile.Read(ref _appleNetworkEpoch)) break;
                        if (current is null && !LogQueue.TryDequeue(out current)) break;
                        if (current is null) break;
                        // The session's send limit is smaller than the transport's 1200 bytes by
                        // the DTLS record overhead.
                        byte[]? packet = FitPayload(current, session.GetSendLimit(), false);
                        if (packet is null)
                        {
                            ReportDroppedLog("payload cannot fit negotiated MTU");
                        }
                        else
                        {
                            session.Send(packet, 0, packet.Length);
                            lastTransmitAt = Environment.TickCount64;
                        }
                        // Cleared whether the line was sent or dropped as too large.
                        current = null;
                    }

                    if (startedSessionEpoch != Volatile.Read(ref _sessionEpoch) || appleNetworkEpoch != Volatile.Read(ref _appleNetworkEpoch)) break;

                    bool hasStatistic = TryGetDueStatistic(statisticRetryAt, out string? statisticId, out string? statisticPayload);
                    if (hasStatistic && statisticPayload is not null && statisticId is not null)
                    {
                        byte[]? packet = FitPayload(statisticPayload, session.GetSendLimit(), true);
                        if (packet is null)
                        {
                            // A statistic that cannot fit is not retried for 300000 ms but stays
                            // in the spool.
                            statisticRetryAt[statisticId] = Environment.TickCount64 + (StatisticRetryMs * 10);
                            System.Diagnostics.Trace.WriteLine("elogService statistic exceeds MTU; retained in spool: " + statisticId);
                            // Continue skips the idle delay and goes back to the session checks.
                            continue;
                        }
                        session.Send(packet, 0, packet.Length);
                        lastTransmitAt = Environment.TickCount64;
                        // Blocks for up to 1000 ms waiting for the ack, which delays the next log
                        // batch by the same time.
                        if (ReadStatisticAck(session, scratch, statisticId))
                        {
                            MarkAcknowledged(statisticId);
                            statisticRetryAt.Remove(statisticId);
                        }
                        else statisticRetryAt[statisticId] = Environment.TickCount64 + StatisticRetryMs;
                        continue;
                    }

                    // The loop sleeps only when a round sent no log line and found no statistic
                    // due.
                    if (sent == 0 && !hasStatistic) await Task.Delay(150).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure, in DNS, the handshake or a send, takes the backoff path below.
                shouldReconnect = true;
                System.Diagnostics.Trace.WriteLine("elogService DTLS reconnect: " + ex.Message);
            }
            finally
            {
                // Both are closed on every exit, and errors from closing are ignored.
                try { session?.Close(); } catch { }
                try { transport?.Close(); } catch { }
            }

            if (!shouldReconnect) continue;
            await Task.Delay(reconnectDelay).ConfigureAwait(false);
            // Example: failures in a row wait 1000, 2000, 4000, 8000 and 16000 ms, then 30000 ms
            // each time until a handshake succeeds.
            reconnectDelay = Math.Min(StatisticRetryMs, reconnectDelay * 2);
        }
    }

    private static byte[]? FitPayload(string payload, int limit, bool statistic)
    {
        // A payload within the limit is sent unchanged, whether or not it is JSON.
        if (Encoding.UTF8.GetByteCount(payload) <= limit) return Encoding.UTF8.GetBytes(payload);

        JsonObject? source;
        // Oversized text that is not a JSON object cannot be shrunk and yields null.
        try { source = JsonNode.Parse(payload) as JsonObject; }
        catch (JsonException) { return null; }
        if (source is null) return null;

        // Fields are tried in this order, and statistics may lose text only from msg.
        string[] candidates = statistic ? ["msg"] : ["msg", "prefix", "from", "member"];
        foreach (string name in candidates)
        {
            // Fields that are missing, not strings or empty are skipped.
            if (source[name] is not JsonValue value || !value.TryGetValue(out string? text) || string.IsNullOrEmpty(text)) continue;
            source[name] = "";
            // When even an empty value is too large, the field stays emptied and the next
            // candidate is tried with it blanked.
            if (Encoding.UTF8.GetByteCount(source.ToJsonString()) > limit) continue;

            // Binary search for the longest prefix that fits; for a 1000-character text it tries
            // 500 kept, then 750 or 250, and so on.
            int low = 0, high = text.Length;
            byte[] best = Encoding.UTF8.GetBytes(source.ToJsonString());
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                int preserved = middle;
                // Steps back one character so a cut never splits a surrogate pair.
                if (preserved > 0 && preserved < text.Length && char.IsHighSurrogate(text[preserved - 1])) preserved--;
                // A cut value gets a truncation marker, and the full text is used when every
                // character fits.
                source[name] = preserved == text.Length ? text : text[..preserved] + " [truncated]";
                byte[] encoded = Encoding.UTF8.GetBytes(source.ToJsonString());
                if (encoded.Length <= limit)
                {
                    best = encoded;
                    low = middle + 1;
                }
                else high = middle - 1;
            }
            // Returns after the first field that can be made to fit; later candidate fields are
            // left untouched.
            return best;
        }

        // Reached only when every present candidate was emptied and the object still did not fit,
        // or no candidate applied.
        byte[] final = Encoding.UTF8.GetBytes(source.ToJsonString());
        return final.Length <= limit ? final : null;
    }

    private static bool ReadStatisticAck(DtlsTransport transport, byte[] buffer, string eventId)
    {
        int received = transport.Receive(buffer, 0, buffer.Length, StatisticAckTimeoutMs);
        // A timeout or a discarded datagram counts as no ack.
        if (received <= 0) return false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(buffer.AsMemory(0, received));
            JsonElement root = doc.RootElement;
            // True only for a JSON object whose type is "ack" and whose eventId equals the one
            // sent; an ack for any other id counts as missing.
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String && type.GetString() == "ack" &&
                   root.TryGetProperty("eventId", out JsonElement acknowledged) && acknowledged.ValueKind == JsonValueKind.String && acknowledged.GetString() == eventId;
        }
        catch (JsonException) { return false; }
    }
}
