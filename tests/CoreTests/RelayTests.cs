using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MyDeskViewer.Stubs.Relay;
using pl.elmetix.eViewCore.Network;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>
/// Viewer (ClientTransmission) and sender (TransmissionClient) through the relay stand-in.
/// TransmissionClient has no receive loop, so the sender's lines are read from its own reader.
/// </summary>
public class RelayTests
{
    /// <summary>
    /// Upper bound on every read and connect; past it, WaitAsync throws TimeoutException, so a
    /// silent peer fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static async Task<string> SenderLineAsync(TransmissionClient sender)
    {
        // Reflection on the private field; the null-forgiving operators make a renamed field fail
        // here with an exception.
        var reader = (StreamReader)typeof(TransmissionClient)
            .GetField("_reader", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sender)!;
        return await reader.ReadLineAsync().WaitAsync(Wait);
    }

    private static async Task<byte[]> SenderBinAsync(TransmissionClient sender, int sid)
    {
        var parts = (await SenderLineAsync(sender)).Split(' ');
        // The first two space-separated fields must be "BIN" and this session id, and the third
        // field is the base64 payload.
        Assert.Equal(new[] { "BIN", sid.ToString() }, parts[..2]);
        return Convert.FromBase64String(parts[2]);
    }

    private static async Task<(RelayServer, TransmissionClient, ClientTransmission, int)> PairAsync()
    {
        var relay = RelayServer.Start();
        var sender = new TransmissionClient("127.0.0.1", relay.Port, true);
        Assert.True(await sender.ConnectAsync());
        Assert.True(sender.MyId > 0);
        await sender.SendRoleAndNameAsync("host-pc", "dev-1", "1.2.3");
        await sender.SendScreenInfoAsync(1920, 1080);

        var viewer = new ClientTransmission();
        Assert.True(await viewer.ConnectAsync("127.0.0.1", relay.Port));
        // Zero means no session yet; the id changes only once the relay pairs the two sides.
        Assert.Equal(0, viewer.CurrentSessionId);

        await viewer.RequestConnectionToSenderAsync(sender.MyId);
        var announce = (await SenderLineAsync(sender)).Split(' ');
        Assert.Equal("SESSION", announce[0]);
        // Field 1 of the SESSION line is the session id and field 3 is the sender's id.
        Assert.Equal(sender.MyId.ToString(), announce[3]);
        int sid = int.Parse(announce[1]);
        var until = DateTime.UtcNow + Wait;
        while (viewer.CurrentSessionId == 0 && DateTime.UtcNow < until) await Task.Delay(10);
        Assert.Equal(sid, viewer.CurrentSessionId);

        await viewer.AcceptCurrentSessionAsync();
        Assert.Equal($"ACCEPT {sid}", await SenderLineAsync(sender));
        // The caller owns all three returned objects and must dispose them.
        return (relay, sender, viewer, sid);
    }

    [Fact]
    public async Task SenderReconnectThatGetsNoIdFails()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var sender = new TransmissionClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, true);
        var first = Task.Run(async () =>
        {
            var client = await listener.AcceptTcpClientAsync();
            // This first connection receives an id line, so ConnectAsync succeeds.
            await client.GetStream().WriteAsync("HELLO 7\nINFO UDP_PORT 9\n"u8.ToArray());
            return client;
        });
        Assert.True(await sender.ConnectAsync().WaitAsync(Wait));
        (await first).Dispose();

        // The server closes the second connection before it sends an id.
        var second = Task.Run(async () => (await listener.AcceptTcpClientAsync()).Dispose());
        // A connection closed before any id line makes ConnectAsync return false instead of
        // throwing or hanging.
        Assert.False(await sender.ConnectAsync().WaitAsync(Wait));
        await second;
    }

    [Fact]
    public async Task ViewerCommandsReachTheSenderAsWritten()
    {
        var (relay, sender, viewer, sid) = await PairAsync();
        using (relay) using (sender) using (viewer)
        {
            await viewer.SetQualityAsync(80);
            // Integers go out as big-endian int32s, so 80 becomes 0,0,0,80.
            Assert.Equal(new byte[] { 0x3C, 0, 0, 0, 80 }, await SenderBinAsync(sender, sid));
            await viewer.SetInputBlockedAsync(true);
            Assert.Equal(new byte[] { 0x32, 1 }, await SenderBinAsync(sender, sid));
            await viewer.SendMouseMoveAsync(300, -2, true);
            // Worked bytes: 300 is 0,0,1,44 (256 + 44), -2 in two's complement is 255,255,255,254,
            // and true is 1.
            Assert.Equal(new byte[] { 0x14, 0, 0, 1, 44, 255, 255, 255, 254, 1 }, await SenderBinAsync(sender, sid));
            await viewer.SendMouseButtonAsync(1, 2, 2, false);
            Assert.Equal(new byte[] { 0x15, 0, 0, 0, 1, 0, 0, 0, 2, 2, 0 }, await SenderBinAsync(sender, sid));
            await viewer.SendMouseWheelAsync(5, 6, -120);
            // -120 as a big-endian int32 is 255,255,255,136, because 256 - 120 = 136.
            Assert.Equal(new byte[] { 0x16, 0, 0, 0, 5, 0, 0, 0, 6, 255, 255, 255, 136 }, await SenderBinAsync(sender, sid));
            await viewer.SendKeyAsync(0x41, true);
            Assert.Equal(new byte[] { 0x29, 0, 0, 0, 0x41, 1 }, await SenderBinAsync(sender, sid));
        }
    }

    [Fact]
    public async Task SenderScreenInfoAndTileReachTheViewerAndOtherSessionsAreIgnored()
    {
        var (relay, sender, viewer, sid) = await PairAsync();
        using (relay) using (sender) using (viewer)
        {
            var screens = new List<(int, int, int)>();
            var tile = new TaskCompletionSource<(int, int, int, int, byte[])>();
            viewer.ScreenInfoReceived += (x, y, m) => screens.Add((x, y, m));
            viewer.TileReceived += (m, cols, col, row, data) => tile.TrySetResult((m, cols, col, row, data));

            static string ScreenInfo(int x, int y, int m)
            {
                // One tag byte plus three big-endian int32s makes 13 bytes, written at offsets 1,
                // 5 and 9.
                var p = new byte[13];
                p[0] = 0x0A;
                BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(1), x);
                BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(5), y);
                BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(9), m);
                return Convert.ToBase64String(p);
            }
            // After the tag come the int32s 1, 4, 2 and 3 (monitor, column count, column, row),
            // then a further int32 3, and then the bytes 7, 8 and 9 that arrive as the data.
            var tileBytes = new byte[] { 0x03, 0, 0, 0, 1, 0, 0, 0, 4, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 3, 7, 8, 9 };

            // This message is addressed to a session the viewer is not in; the final check on
            // screens proves it was dropped.
            await sender.SendLineAsync($"BIN {sid + 1} {ScreenInfo(1, 1, 1)}");
            await sender.SendLineAsync($"BIN {sid} {ScreenInfo(1920, 1080, 2)}");
            await sender.SendLineAsync($"BIN {sid} {Convert.ToBase64String(tileBytes)}");

            var (mon, cols, col, row, data) = await tile.Task.WaitAsync(Wait);
            Assert.Equal((1, 4, 2, 3), (mon, cols, col, row));
            Assert.Equal(new byte[] { 7, 8, 9 }, data);
            Assert.Equal(new[] { (1920, 1080, 2) }, screens);
        }
    }
}
