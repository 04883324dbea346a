using System.Runtime.CompilerServices;

namespace MyDeskViewer.Tests;

/// <summary>
/// Runs before any test: every host of the settings points at this machine, so no test reaches a
/// host that the code names. A test that starts a stand-in sets its own address on top.
/// </summary>
internal static class TestSettings
{
    [ModuleInitializer]
    internal static void PointAtThisMachine()
    {
        // A port free at the start, not a fixed one that another program may hold without answering.
        int logPort;
        using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            logPort = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        global::elmetix.eSettings.logLocalReceiverPort = logPort;
        // Any statistic or record before the first elog.log goes to this machine too.
        global::elmetix.elogService.ConfigureLocalReceiver(logPort);
        global::elmetix.secData.eViewApiHost = "localhost";
        global::elmetix.secData.eViewApiUrl = "http://127.0.0.1:9/";
        global::elmetix.secData.serverHost = "127.0.0.1";
        global::elmetix.secData.serverIP = "127.0.0.1";
        global::elmetix.tools.addrLogLocal = "127.0.0.1";
        global::elmetix.tools.addrExternal = "127.0.0.1";
    }
}
