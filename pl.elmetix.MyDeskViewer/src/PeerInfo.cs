using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

/// <summary>A computer of the signed-in account, as the peers list, the chat and RemoteWindow use it.</summary>
public sealed class PeerInfo
{
    public long Id { get; set; }
    /// <summary>The peer's machine id (the API's MachineId); the relay is asked for Id.</summary>
    public string DeviceId { get; set; } = "";
    /// <summary>The peer's local user (the API's UserMachine).</summary>
    public string Login { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public long GroupId { get; set; }

    public static PeerInfo FromDto(EViewApiPeerDto dto) => new()
    {
        Id = dto.Id,
        DeviceId = dto.MachineId,
        Login = dto.UserMachine,
        DisplayName = string.IsNullOrWhiteSpace(dto.OwnName) ? dto.MachineId : dto.OwnName,
        GroupId = dto.GroupId
    };
}
