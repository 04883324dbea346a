/*
 * Encodes and decodes direct chat packets. A message is a type byte, a 16-byte GUID, a 2-byte
 * big-endian byte count and up to 640 bytes of UTF-8 text. An acknowledgement is the type byte and
 * the GUID only, 17 bytes in all. The forwarded-message helpers add and strip a "[From: name]"
 * first line inside the text.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace pl.elmetix.MyDeskViewer;

internal static class DirectChatProtocol
{
    internal const byte Message = 0x73;
    internal const byte Acknowledgement = 0x74;
    internal const int MaxTextBytes = 640;
    private const int HeaderBytes = 1 + 16 + 2;

    internal static bool IsChatPacket(byte[] data) => data != null && data.Length > 0 && (data[0] == Message || data[0] == Acknowledgement);
    /// <summary>
    /// Returns null for invalid UTF-16 such as a lone surrogate, for empty text, or for text over
    /// 640 bytes; "hi" gives 19 + 2 = 21 bytes with count bytes 00 02.
    /// </summary>
    internal static byte[] CreateMessage(Guid id, string text)
    {
        byte[] textBytes;
        try { textBytes = new UTF8Encoding(false, true).GetBytes(text); }
        catch (EncoderFallbackException) { return null; }
        if (textBytes.Length == 0 || textBytes.Length > MaxTextBytes)
        {
            return null;
        }
        var packet = new byte[HeaderBytes + textBytes.Length];
        packet[0] = Message;
        if (!id.TryWriteBytes(packet.AsSpan(1, 16)))
        {
            return null;
        }
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(17, 2), (ushort)textBytes.Length);
        textBytes.AsSpan().CopyTo(packet.AsSpan(HeaderBytes));
        return packet;
    }

    internal static string FormatForwardedMessage(string senderName, string message)
    {
        var safeName = string.IsNullOrWhiteSpace(senderName) ? "Host" : senderName.Trim();
        // Removing ']' and line breaks keeps the name from ending the label early.
        safeName = safeName.Replace('\r', ' ').Replace('\n', ' ').Replace(']', ' ');
        if (safeName.Length > 64)
        {
            // A pair split at the cut would leave a lone surrogate that CreateMessage refuses.
            safeName = safeName.Substring(0, char.IsHighSurrogate(safeName[63]) ? 63 : 64);
        }

        var label = $"[From: {safeName}]\n";
        // When the label would push the total past 640 bytes it is dropped, so the label alone
        // never makes CreateMessage refuse the text.
        if (Encoding.UTF8.GetByteCount(label) + Encoding.UTF8.GetByteCount(message) > MaxTextBytes)
        {
            return message;
        }
        return label + message;
    }

    internal static bool TryReadForwardedMessage(string text, out string senderName, out string message)
    {
        senderName = "";
        message = text;
        if (!text.StartsWith("[From: ", StringComparison.Ordinal))
        {
            return false;
        }
        var closing = text.IndexOf("]\n", StringComparison.Ordinal);
        // "[From: " fills indexes 0 to 6, so a closing at 8 leaves a one-character name, and 72
        // allows 65 characters, one more than FormatForwardedMessage writes.
        if (closing is < 8 or > 72)
        {
            return false;
        }
        var candidateName = text.Substring(7, closing - 7).Trim();
        if (candidateName.Length == 0)
        {
            return false;
        }
        senderName = candidateName;
        message = text[(closing + 2)..];
        return true;
    }

    internal static byte[] CreateAcknowledgement(Guid id)
    {
        var packet = new byte[17];
        packet[0] = Acknowledgement;
        id.TryWriteBytes(packet.AsSpan(1, 16));
        return packet;
    }

    internal static bool TryRead(byte[] packet, out Guid id, out string text, out bool isAck)
    {
        id = Guid.Empty; text = null; isAck = false;
        // Rejects packets shorter than an acknowledgement, with an unknown type byte, or with an
        // empty GUID; an acknowledgement must be exactly 17 bytes.
        if (packet.Length < 17 || !IsChatPacket(packet)) return false;
        id = new Guid(packet.AsSpan(1, 16));
        if (id == Guid.Empty) return false;
        isAck = packet[0] == Acknowledgement;
        if (isAck) return packet.Length == 17;
        if (packet.Length < HeaderBytes) return false;
        var length = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(17, 2));
        // The count must be 1 to 640 and match the bytes present exactly; whitespace-only text and
        // invalid UTF-8 are rejected.
        if (length == 0 || length > MaxTextBytes || packet.Length != HeaderBytes + length)
        {
            return false;
        }
        try { text = new UTF8Encoding(false, true).GetString(packet, HeaderBytes, length); return !string.IsNullOrWhiteSpace(text); }
        catch (DecoderFallbackException) { return false; }
    }
}
