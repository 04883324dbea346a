/*
 * Converts small server messages to and from Base64-encoded UTF-8 JSON, rejecting anything
 * malformed or oversized. Encode validates the fields, serializes, checks the byte limit and
 * returns Base64. TryDecode reverses those steps, turns format, UTF-8 and JSON errors into false,
 * and applies the same IsValid check and 4096-byte limit.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore;

public sealed class ServerMessage
{
    public string Type { get; set; } = "";
    /// <summary>
    /// The integers default to -1 and the strings to empty, so properties missing from incoming
    /// JSON keep these values.
    /// </summary>
    public int Int1 { get; set; } = -1;
    public int Int2 { get; set; } = -1;
    public int Int3 { get; set; } = -1;
    public string String1 { get; set; } = "";
    public string String2 { get; set; } = "";
}

public static class ServerMessageProtocol
{
    public const string CleanTempRequest = "clnTemp";
    public const string CleanUserTempResult = "clnTemp1";
    public const string CleanTempProgress = "clnTempProgress";
    public const string CleanWindowsTempResult = "clnTemp2";

    public const int MaxPayloadBytes = 4096;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string Encode(ServerMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsValid(message))
        {
            throw new ArgumentException("Invalid server message payload.", nameof(message));
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        if (bytes.Length > MaxPayloadBytes)
        {
            throw new ArgumentException("Server message exceeds payload limit.", nameof(message));
        }

        return Convert.ToBase64String(bytes);
    }

    public static bool TryDecode(string encoded, out ServerMessage message)
    {
        message = new ServerMessage();
        // Caps the Base64 text before decoding. 4096 bytes encode to 5464 characters, so every
        // payload within the byte limit fits under 6000.
        if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > 6000)
        {
            return false;
        }

        try
        {
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length == 0 || bytes.Length > MaxPayloadBytes)
            {
                return false;
            }

            // Strict decoding throws on invalid UTF-8 rather than substituting replacement
            // characters.
            var text = StrictUtf8.GetString(bytes);
            // A JSON null literal yields a default message, whose empty Type then fails
            // validation.
            message = JsonSerializer.Deserialize<ServerMessage>(text) ?? new ServerMessage();
            return IsValid(message);
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException or JsonException)
        {
            return false;
        }
    }

    private static bool IsValid(ServerMessage message)
    {
        return !string.IsNullOrWhiteSpace(message.Type)
            && message.Type.Length <= 64
            && message.Type.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            && message.String1 is not null
            && message.String1.Length <= 1024
            && message.String2 is not null
            && message.String2.Length <= 1024;
    }
}
