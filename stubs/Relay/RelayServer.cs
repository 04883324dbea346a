// Stand-in for the relay server (not part of the product) that the plain-text transports of
// pl.elmetix.eViewCore/src/Network talk to: ClientTransmission (viewer) and TransmissionClient
// (sender). It speaks only the lines those classes write and read:
//   server -> client: HELLO <id>, INFO UDP_PORT <p>, SESSION <sid> <viewerId> <senderId> ACCEPTED,
//                     ACCEPT <sid> (to the sender, once the viewer accepted), BIN <sid> <b64>, PONG
//   client -> server: ROLE, NAME, DEVICEID, VERSION, UDP_READY, SCREEN w h, CONNECT <id>,
//                     ACCEPT <sid>, BIN <sid> <b64>, PING
// BIN lines are passed on unchanged to the other side of the client's accepted session.
// Binds to 127.0.0.1 only. Run: dotnet run --project stubs/Relay -- --port 5900
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MyDeskViewer.Stubs.Relay;

public sealed class RelayServer : IDisposable
{
    private sealed class Client
    {
        public int Id;
        public StreamWriter Writer;
        public readonly SemaphoreSlim Tx = new(1, 1);
        public string Role = "", Name = "", DeviceId = "", Version = "";
        public bool UdpReady;
        public int ScreenW, ScreenH;
        public Session Session;
    }

    private sealed class Session
    {
        public int Id;
        public Client Viewer, Sender;
        public bool Accepted;
    }

    private readonly TcpListener _listener;
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<int, Client> _clients = new();
    private readonly object _gate = new();
    private readonly TextWriter _log;
    private int _nextId, _nextSid;

    public int Port { get; }
    public int UdpPort { get; }

    private RelayServer(int port, TextWriter log)
    {
        _log = log;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The clients only need the port number; nothing is read from it.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        UdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
        _ = AcceptLoopAsync();
    }

    /// <summary>Starts the relay on 127.0.0.1 (port 0 = any free port, see <see cref="Port"/>).</summary>
    public static RelayServer Start(int port = 0, TextWriter log = null) => new(port, log);

    public static async Task Main(string[] args)
    {
        int port = 5900;
        int i = Array.IndexOf(args, "--port");
        if (i >= 0 && i + 1 < args.Length) port = int.Parse(args[i + 1]);
        using var relay = Start(port, Console.Out);
        Console.WriteLine($"Relay stand-in on 127.0.0.1:{relay.Port} (UDP {relay.UdpPort}). Ctrl+C stops.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
                _ = ServeAsync(tcp);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        var c = new Client { Id = Interlocked.Increment(ref _nextId) };
        try
        {
            using (tcp)
            {
                tcp.NoDelay = true;
                var ns = tcp.GetStream();
                var reader = new StreamReader(ns, Encoding.UTF8);
                c.Writer = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true };
                _clients[c.Id] = c;
                await SendAsync(c, $"HELLO {c.Id}");
                await SendAsync(c, $"INFO UDP_PORT {UdpPort}");
                string line;
                while ((line = await reader.ReadLineAsync(_cts.Token)) != null)
                {
                    await HandleAsync(c, line);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            _clients.TryRemove(c.Id, out _);
            lock (_gate)
            {
                var s = c.Session;
                if (s != null) { s.Viewer.Session = null; s.Sender.Session = null; }
            }
            _log?.WriteLine($"client {c.Id} ({c.Role} {c.Name}) left");
        }
    }

    private async Task HandleAsync(Client c, string line)
    {
        var parts = line.Split(' ', 2);
        string rest = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "ROLE": c.Role = rest; break;
            case "NAME": c.Name = rest; break;
            case "DEVICEID": c.DeviceId = rest; break;
            case "VERSION": c.Version = rest; break;
            case "UDP_READY": c.UdpReady = true; break;
            case "PING": await SendAsync(c, "PONG"); break;
            case "SCREEN":
                var wh = rest.Split(' ');
                if (wh.Length == 2 && int.TryParse(wh[0], out int w) && int.TryParse(wh[1], out int h)) { c.ScreenW = w; c.ScreenH = h; }
                break;
            case "CONNECT":
                await ConnectAsync(c, rest);
                break;
            case "ACCEPT":
                Session acc = null;
                lock (_gate)
                {
                    var s = c.Session;
                    if (s != null && s.Viewer == c && rest == s.Id.ToString()) { s.Accepted = true; acc = s; }
                }
                if (acc != null) await SendAsync(acc.Sender, $"ACCEPT {acc.Id}");
                break;
            case "BIN":
                Client peer = null;
                lock (_gate)
                {
                    var s = c.Session;
                    if (s != null && s.Accepted) peer = s.Viewer == c ? s.Sender : s.Viewer;
                }
                if (peer != null) await SendAsync(peer, line);
                break;
            default:
                _log?.WriteLine($"client {c.Id}: ignored '{line}'");
                break;
        }
    }

    private async Task ConnectAsync(Client viewer, string target)
    {
        Session s = null;
        lock (_gate)
        {
            if (int.TryParse(target, out int id) && id != viewer.Id && _clients.TryGetValue(id, out var sender))
            {
                // A newer session replaces an older one on either side.
                foreach (var old in new[] { viewer.Session, sender.Session })
                {
                    if (old != null) { old.Viewer.Session = null; old.Sender.Session = null; }
                }
                s = new Session { Id = ++_nextSid, Viewer = viewer, Sender = sender };
                viewer.Session = s;
                sender.Session = s;
            }
        }
        if (s == null)
        {
            await SendAsync(viewer, $"ERROR CONNECT {target}");
            return;
        }
        _log?.WriteLine($"session {s.Id}: viewer {viewer.Id} ({viewer.Name}) -> sender {s.Sender.Id} ({s.Sender.Name}, {s.Sender.ScreenW}x{s.Sender.ScreenH})");
        string announce = $"SESSION {s.Id} {viewer.Id} {s.Sender.Id} ACCEPTED";
        await SendAsync(s.Sender, announce);
        await SendAsync(viewer, announce);
    }

    private async Task SendAsync(Client c, string line)
    {
        await c.Tx.WaitAsync();
        try { await c.Writer.WriteLineAsync(line); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally { c.Tx.Release(); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        _udp.Dispose();
    }
}
