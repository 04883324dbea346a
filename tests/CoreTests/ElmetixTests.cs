/*
 * Exercises the elmetix library's log sender, statistic spool and running-instance check against
 * this machine. The log test listens on a loopback UDP port and waits for a DTLS handshake
 * datagram. The statistic test writes to the real spool and then restores it.
 */
using System.Net;
using System.Net.Sockets;
using elmetix;
using Xunit;

namespace MyDeskViewer.Tests;

public class ElmetixTests
{
    [Fact]
    public async Task LogRecordOpensDtlsHandshakeToTheLocalReceiver()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Port 0 lets the system pick a free port, and the sender must learn it before the first
        // log call.
        eSettings.logLocalReceiverPort = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port;

        await elog.log("ElmetixTests", "test", "hello receiver");

        // A sender that failed earlier in this process may sit in its reconnect backoff (at most 30 s).
        var datagram = await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(40));
        // 22 is the handshake content type of a TLS/DTLS record, and 0xFE is the high byte of a
        // DTLS record version.
        Assert.Equal(22, datagram.Buffer[0]);
        Assert.Equal(0xFE, datagram.Buffer[1]);

        // Configure sends to the host it is given. The silent receiver is closed, so the
        // handshake with it fails and the sender connects again.
        using var named = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        elogService.Configure("localhost", ((IPEndPoint)named.Client.LocalEndPoint!).Port);
        receiver.Dispose();
        datagram = await named.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(40));
        Assert.Equal(22, datagram.Buffer[0]);
    }

    [Fact]
    public void StatisticIsSpooledAndBadIdRefused()
    {
        string spool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elmetix", "elog-v2-stat-spool.jsonl");
        string folder = Path.GetDirectoryName(spool)!;
        // Saved so that the finally block removes only what this test added.
        bool folderExisted = Directory.Exists(folder), spoolExisted = File.Exists(spool);
        string id = Guid.NewGuid().ToString();
        try
        {
            Assert.False(elogService.TryEnqueueStatistic("{\"type\":\"stat\"}", "not-a-guid"));
            Assert.False(elogService.TryEnqueueStatistic(" ", id));
            Assert.True(elogService.TryEnqueueStatistic("{\"type\":\"stat\"}", id));
            Assert.True(elogService.TryEnqueueStatistic("{\"type\":\"other\"}", id));
            // The second enqueue with the same id still returns true, yet only one spool line
            // carries that id.
            Assert.Single(File.ReadAllLines(spool), line => line.Contains(id));
        }
        finally
        {
            // The cleanup deletes a folder the test created, or a spool file it created, or
            // rewrites an existing spool without this test's lines.
            if (!folderExisted) Directory.Delete(folder, true);
            else if (!spoolExisted) File.Delete(spool);
            else if (File.Exists(spool)) File.WriteAllLines(spool, File.ReadAllLines(spool).Where(line => !line.Contains(id)));
        }
    }

    [Fact]
    public void ToolsOnLinux()
    {
        Assert.True(tools.IsAlreadyRunning(Environment.ProcessPath!, false));
        // The random name makes sure no such process can be running.
        Assert.False(tools.IsAlreadyRunning("/nonexistent/no-such-program-" + Guid.NewGuid().ToString("N") + ".exe", true));
    }
}
