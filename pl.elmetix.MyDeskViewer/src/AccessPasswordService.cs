namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The ID of this computer as peers, the alias and the access settings know it: the same device id
/// the service registers with (DeviceUserIdentity, tools.GetBestDeviceId).
/// </summary>
internal static class AccessPasswordService
{
    public static string GetMachineId() => DeviceUserIdentity.CurrentMachineId();
}
