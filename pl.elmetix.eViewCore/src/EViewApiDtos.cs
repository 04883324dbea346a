/*
 * Plain data shapes for the JSON that api sends and receives, plus the exception it throws when
 * the server refuses a call. api serializes them with the Web defaults, so a property such as
 * MfaChallengeId travels as "mfaChallengeId" and names are matched without regard to case when
 * reading. String properties start as "" and lists as empty, so a key missing from a response
 * leaves "" or an empty list rather than null. A missing DateTime stays DateTime.MinValue.
 */
using System.Net;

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

/// <summary>One answer for every sign-in call: a session, or an MFA challenge to complete.</summary>
public sealed class EViewApiLoginResponse
{
    /// <summary>
    /// When MfaRequired is true, MfaChallengeId is the challengeId that api.VerifyMfaLoginAsync
    /// takes, together with the code the user enters.
    /// </summary>
    public bool Ok { get; set; }
    public bool MfaRequired { get; set; }
    public string MfaChallengeId { get; set; } = "";
    public DateTime MfaChallengeExpiresAtUtc { get; set; }
    public bool MfaSetupSuggested { get; set; }
    public string Token { get; set; } = "";
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Missing from the response, this stays DateTime.MinValue.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    /// <summary>
    /// Null when the response carries no user object.
    /// </summary>
    public EViewApiUserDto? User { get; set; }
}

public sealed class EViewApiSessionValidationResponse
{
    public bool Ok { get; set; }
    public EViewApiUserDto? User { get; set; }
    /// <summary>
    /// DateTime.MinValue when the server sends no expiry.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
}

public sealed class EViewApiMachineAccessPreferenceResponse : IEViewApiMachineAccessResponse
{
    public bool Ok { get; set; }
    public string Code { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>
    /// Sent back as allowWithoutPrompt by api.SetMachineAccessPreferenceAsync and returned by the
    /// matching get call.
    /// </summary>
    public bool AllowWithoutPrompt { get; set; }
}

public sealed class EViewApiGroupDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class EViewApiPeerDto
{
    public long Id { get; set; }
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public long GroupId { get; set; }
    public int Merge { get; set; }
}

public sealed class EViewApiBootstrapResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// Peers point at groups through GroupId, which can be matched against Groups[i].Id.
    /// </summary>
    public List<EViewApiPeerDto> Peers { get; set; } = new();
    public List<EViewApiGroupDto> Groups { get; set; } = new();
}

/// <summary>
/// Body of api.UpsertPeerAsync; the server answers with the resulting EViewApiPeerDto.
/// </summary>
public sealed class EViewApiPeerUpsertRequest
{
    public long PeerId { get; set; }
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public long GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public int Merge { get; set; }
    public string AccessPassword { get; set; } = "";
}

/// <summary>
/// Body of api.ReportOperationalEventAsync, serialized with camelCase keys such as "eventType" and
/// "correlationId".
/// </summary>
public sealed class EViewApiOperationalEventRequest
{
    public string EventType { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string ReasonCode { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string LocalUser { get; set; } = "";
    public string TargetMachineId { get; set; } = "";
    public string TargetLocalUser { get; set; } = "";
    public string CorrelationId { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string Platform { get; set; } = "";
}

/// <summary>
/// Id and Sha256 are the two values api.DownloadUpdateFileAsync takes. Signature, AppKind,
/// FileName, Version, SizeBytes, Sha256 and UpdateType match the parameters of
/// UpdateIntegrity.VerifySignatureBase64.
/// </summary>
public sealed class EViewApiUpdateFileDto
{
    public long Id { get; set; }
    public string AppKind { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Signature { get; set; } = "";
    public int UpdateType { get; set; }
}

/// <summary>
/// Answer to api.GetUpdateManifestAsync for one appKind, updateType and platform.
/// </summary>
public sealed class EViewApiUpdateManifestResponse
{
    public bool Ok { get; set; }
    public string Platform { get; set; } = "";
    public string NormalVersion { get; set; } = "";
    public string BetaVersion { get; set; } = "";
    public List<EViewApiUpdateFileDto> Files { get; set; } = new();
}

/// <summary>One machine's system details (MachineSystemViewModel.FromDto).</summary>
public sealed class EViewApiMachineSystemDto
{
    public string SystemName { get; set; } = "";
    public string Frameworks { get; set; } = "";
    public string Processor { get; set; } = "";
    public string Disks { get; set; } = "";
    public string Language { get; set; } = "";
    public string AzureUser { get; set; } = "";
    /// <summary>
    /// Sizes are whole megabytes; uptime is in seconds.
    /// </summary>
    public long MemoryMb { get; set; }
    public long SystemDriveFreeMb { get; set; }
    public long UserTempMb { get; set; }
    public long SystemTempMb { get; set; }
    public long LastUptimeSeconds { get; set; }
    /// <summary>
    /// Nullable, so an absent or null timestamp stays null instead of DateTime.MinValue.
    /// </summary>
    public DateTime? StartupUpdatedAtUtc { get; set; }
    public DateTime? ActivityUpdatedAtUtc { get; set; }
    public DateTime? StaticCollectedAtUtc { get; set; }
}

/// <summary>One entry of a machine's activity list (MachineActivityViewItem.FromDto).</summary>
public sealed class EViewApiMachineActivityEventDto
{
    public string EventType { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public long UptimeSeconds { get; set; }
}

/// <summary>A refused API call: the server's error code (never null) and the HTTP status.</summary>
public sealed class EViewApiException : Exception
{
    public EViewApiException(string code, string message, HttpStatusCode statusCode) : base(message)
    {
        // SendRawAsync passes either the server's "code" or its fallback, e.g. "http_404" for a
        // 404 without a JSON body.
        Code = code ?? "";
        StatusCode = statusCode;
    }

    public string Code { get; }
    public HttpStatusCode StatusCode { get; }
}
