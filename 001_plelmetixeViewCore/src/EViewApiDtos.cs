namespace pl.elmetix.eViewCore;

public sealed class EViewApiUserDto
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>The sign-in requests carry it; no member of it is read or set yet.</summary>
public sealed class EViewApiClientDeviceInfo
{
}
