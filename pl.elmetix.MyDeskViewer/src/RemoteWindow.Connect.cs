using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// Opening a session: the shell's Connect does new RemoteWindow(peer).Show(); the window
    /// connects when loaded and stops when closed.
    /// </summary>
    public partial class RemoteWindow
    {
        public RemoteWindow(PeerInfo peer)
        {
            this.peer = peer;
            InitializeComponent();
            Title = peer.DisplayName;
            Loaded += (_, _) => _ = ConnectAsync("Loaded");
            // The connection survey after the session is shown by the shell's Connect
            // (MainWindow.OpenRemoteSession) when this window has closed.
            Closed += async (_, _) => await StopAsync(from: "Closed");
        }

        /// <summary>
        /// Signs in on the relay with the control-session credentials, asks for the peer and then
        /// reads relay lines until the session or the connection ends; the window closes then. A
        /// failure before the session was accepted is reported as "connection.failed".
        /// </summary>
        private async Task ConnectAsync(string from)
        {
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            try
            {
                var credentials = await LoginSessionService.GetControlSessionCredentialsAsync(ct);
                var secure = await SecureTransport.ConnectWithFallbackAsync(ClientWindow.serwerIP.Trim(), ClientWindow.serwerPORT, ct);
                _tcp = secure.Tcp;
                _ns = secure.NetworkStream;
                _sslStream = secure.SslStream;
                _controlEncrypted = secure.Encrypted;
                _reader = new StreamReader(secure.Stream, Encoding.UTF8, true, -1, true);
                _writer = new StreamWriter(secure.Stream, new UTF8Encoding(false), -1, true) { AutoFlush = true };

                await SendLineAsync("AUTH " + credentials.Token + " " + credentials.DeviceId);
                // Server pings can come before the answer and must be answered (as in ServerChatWindow).
                while (true)
                {
                    string line = await _reader.ReadLineAsync(ct) ?? throw new IOException("Relay server disconnected.");
                    if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                        await SendLineAsync("SVPONG " + line[7..].Trim());
                    else if (line.StartsWith("OK AUTH", StringComparison.OrdinalIgnoreCase))
                        break;
                    else if (line.StartsWith("ERROR AUTH", StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("Relay authentication failed.");
                    else
                        TryReadRelayInfoLine(line);
                }
                await SendLineAsync("ROLE client");
                await SendLineAsync("NAME " + Environment.MachineName.ToLowerInvariant());
                await SendLineAsync("CONNECT " + peer.Id);
                MediaAutoPauseService.PauseLocalPlayersOnConnect();

                await ReadControlLinesAsync(ct, from);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                if (Volatile.Read(ref _remoteSessionAccepted) == 0)
                    DesktopOperationalAudit.Event("connection.failed", "failure", ex.GetType().Name, peer.DeviceId, peer.Login);
                await global::elmetix.elog.log(elogPrefix, from, "Session ended with error: " + ex.Message, true, "ConnectAsync");
            }
            catch
            {
                // Stopped by StopAsync: the window is already closing.
                return;
            }
            // The relay or the peer ended it: closing the window runs StopAsync.
            if (!ct.IsCancellationRequested)
                await Dispatcher.InvokeAsync(Close);
        }
    }
}
