/*
 * Opens a TCP connection to the given host and port and wraps it in TLS 1.2 or 1.3, checking
 * certificate revocation online. The server certificate is validated against a fixed configured
 * name rather than the host argument. The connect and the handshake each get their own 12-second
 * limit, linked to the caller's token. On success the caller receives the socket, raw stream and
 * TLS stream together; on any failure all three are disposed and the exception is rethrown.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.MyDeskViewer;

internal sealed class SecureTransportConnection
{
    public SecureTransportConnection(TcpClient tcp, NetworkStream networkStream, SslStream sslStream)
    {
        Tcp = tcp;
        NetworkStream = networkStream;
        SslStream = sslStream;
    }

    public TcpClient Tcp { get; }
    public NetworkStream NetworkStream { get; }
    public SslStream SslStream { get; }
    public Stream Stream => SslStream;

    /// <summary>
    /// Both flags must hold; a stream whose handshake never finished reports false here.
    /// </summary>
    public bool Encrypted => SslStream.IsAuthenticated && SslStream.IsEncrypted;

    /// <summary>
    /// Empty when Encrypted is true, otherwise a fixed message.
    /// </summary>
    public string TlsFailure
    {
        get
        {
            if (!Encrypted)
            {
                return "TLS stream is not authenticated or encrypted.";
            }

            return "";
        }
    }
}

internal static class SecureTransport
{
    public const int EncryptedFallbackAfterMs = 15000;
    private const int ConnectTimeoutMs = 12000;
    private const int TlsTimeoutMs = 12000;

    public static async Task<SecureTransportConnection> ConnectWithFallbackAsync(string host, int port, CancellationToken ct)
    {
        TcpClient? tcp = null;
        NetworkStream? networkStream = null;
        SslStream? sslStream = null;

        try
        {
            tcp = new TcpClient();
            // Cancelling ct or passing 12000 ms both abort the connect; disposing the source
            // afterwards stops its timer.
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectTimeout.CancelAfter(ConnectTimeoutMs);
                await tcp.ConnectAsync(host, port, connectTimeout.Token);
            }
            tcp.NoDelay = true;
            // Failures are ignored so a socket refusing keep-alive still connects.
            try { tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }

            networkStream = tcp.GetStream();
            // Passing false means disposing the SslStream also closes networkStream.
            sslStream = new SslStream(networkStream, false);

            var options = new SslClientAuthenticationOptions
            {
                TargetHost = global::elmetix.secData.eViewApiHost,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.Online
            };

            using (var tlsTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                tlsTimeout.CancelAfter(TlsTimeoutMs);
                await sslStream.AuthenticateAsClientAsync(options, tlsTimeout.Token);
            }

            // The caller now owns all three objects and must dispose them.
            return new SecureTransportConnection(tcp, networkStream, sslStream);
        }
        catch
        {
            // Each dispose has its own try, so one throwing does not skip the rest; a null means
            // that step was never reached.
            try { sslStream?.Dispose(); } catch { }
            try { networkStream?.Dispose(); } catch { }
            try { tcp?.Dispose(); } catch { }
            throw;
        }
    }
}
