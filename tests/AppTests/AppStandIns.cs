namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// Stand-in for the app's AccessPasswordService: its device id (tools.GetBestDeviceId, from WMI and
/// the registry) is empty on Linux, so the tests set the machine id here.
/// </summary>
internal static class AccessPasswordService
{
    internal static string MachineId = "";

    public static string GetMachineId() => MachineId;
}
