/*
 * Defines phone sign-in request and response shapes and PhoneLoginPayload, which turns a challenge
 * ID into a QR link and back. CreateLink output passes TryParse, since both apply IsValidId and
 * share the #login= fragment prefix.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore;

public sealed class EViewPhoneLoginRequest
{
    public string ChallengeId { get; set; } = "";
    public bool Approve { get; set; }
    public string DesktopSecret { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public EViewApiClientDeviceInfo? ClientDevice { get; set; }
}

public sealed class EViewPhoneLoginResponse
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public string ChallengeId { get; set; } = "";
    public string DesktopSecret { get; set; } = "";
    public string VerificationCode { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string AppName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public string Token { get; set; } = "";
    public EViewApiUserDto? User { get; set; }
}

public static class PhoneLoginPayload
{
    /// <summary>
    /// A valid ID is exactly 43 characters of ASCII letters, digits, '-' or '_'; null fails.
    /// </summary>
    public static bool IsValidId(string? value)
        => value is { Length: 43 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static string CreateLink(string challengeId)
    {
        if (!IsValidId(challengeId)) throw new ArgumentException("Invalid phone sign-in challenge.", nameof(challengeId));
        return "https://qr-connect.example/qr/#login=" + challengeId;
    }

    public static bool TryParse(string value, out string challengeId)
    {
        challengeId = "";
        // Links with user info, a non-default port or any query string are refused before the
        // scheme is examined.
        if (value is null || value.Length > 256 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0 || !uri.IsDefaultPort || uri.Query.Length != 0)
            return false;
        var validWeb = uri.Scheme == "https" && uri.Host == "qr-connect.example" && (uri.AbsolutePath == "/qr/" || uri.AbsolutePath == "/qr");
        // The custom-scheme form needs host login and no path beyond a single slash.
        var validAndroid = uri.Scheme == "mydeskviewer" && uri.Host == "login" && (uri.AbsolutePath is "" or "/");
        if (!validWeb && !validAndroid || !uri.Fragment.StartsWith("#login=", StringComparison.Ordinal))
            return false;
        // Index 7 skips the seven characters of #login=, leaving just the ID to validate.
        var candidate = uri.Fragment[7..];
        if (!IsValidId(candidate))
            return false;
        challengeId = candidate;
        return true;
    }
}
