namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The relay server the chat connects to (settings RelayHost / RelayPort through secData).
/// </summary>
internal static class ClientWindow
{
    public static string serwerIP => global::elmetix.secData.serverIP;

    public static int serwerPORT => global::elmetix.secData.serverPort;
}
