/*
 * Defines the JSON shapes for a code-confirmed sign-in. The request carries the challenge ID,
 * code, approve flag, phone secret and device details; the response reports status, expiry, token
 * and user.
 */
using System;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore;

public sealed class EViewCodeLoginRequest
{
    public string ChallengeId { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Approve { get; set; }
    public string PhoneSecret { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public EViewApiClientDeviceInfo? ClientDevice { get; set; }
}

public sealed class EViewCodeLoginResponse
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public string ChallengeId { get; set; } = "";
    public string Code { get; set; } = "";
    public string PhoneSecret { get; set; } = "";
    public string PhoneName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    /// <summary>
    /// Defaults to DateTime.MinValue until set.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public string Token { get; set; } = "";
    public EViewApiUserDto? User { get; set; }
}
