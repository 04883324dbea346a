/*
 * Creates and reads the payload of a machine-access QR code. CreateLink writes a versioned https
 * link whose fragment carries id, pw and an optional name. TryParse accepts that link, the same
 * fields under the mydeskviewer scheme with host add, or plain text lines of the form Machine ID:,
 * Password:, Name:. Both paths apply the same machine ID and password checks and the same name
 * cleaning, so a link from CreateLink parses back, with the machine ID lowercased.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Payload kodu "Connect to My Machine" - zawiera Machine ID i Access Password.
/// Format URI jest wspolny z mobile i jawnie rozpoznawany przez desktopowy QR reader.
/// </summary>
public sealed record AccessQrPayload(string MachineId, string Password, string DisplayName)
{
    private const int MaxInputLength = 4096;

    /// <summary>Buduje publiczny link QR eView dla mobilnego desktop-manager.</summary>
    public static string CreateLink(string machineId, string password, string displayName)
    {
        if (!IsValidMachineId(machineId) || !IsValidPassword(password))
            throw new ArgumentException("Invalid machine access credentials.");

        var name = CleanName(displayName);
        // EscapeDataString encodes a plus sign as %2B, so the plus-to-space step in TryParse
        // leaves passwords intact, e.g. pw=a%2Bb reads back as a+b.
        return "https://qr-connect.example/qr/#v=1"
            + "&id=" + Uri.EscapeDataString(machineId.Trim())
            + "&pw=" + Uri.EscapeDataString(password)
            + (name.Length == 0 ? "" : "&name=" + Uri.EscapeDataString(name));
    }

    /// <summary>Parsuje odczytany kod. Akceptuje nowy link eView oraz stary format Machine ID/Password.</summary>
    public static bool TryParse(string value, out AccessQrPayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxInputLength)
            return false;

        value = value.Trim();
        var id = "";
        var password = "";
        var name = "";

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme.Equals("mydeskviewer", StringComparison.OrdinalIgnoreCase)
                || (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                    && uri.Host.Equals("qr-connect.example", StringComparison.OrdinalIgnoreCase)
                    && (uri.AbsolutePath.Equals("/qr", StringComparison.OrdinalIgnoreCase)
                        || uri.AbsolutePath.Equals("/qr/", StringComparison.OrdinalIgnoreCase)))))
        {
            if (uri.Scheme.Equals("mydeskviewer", StringComparison.OrdinalIgnoreCase) && !uri.Host.Equals("add", StringComparison.OrdinalIgnoreCase))
                return false;

            // Fields are read from the fragment; the query is used only when the fragment is
            // empty.
            var fragment = uri.Fragment.TrimStart('#');
            if (fragment.Length == 0)
                fragment = uri.Query.TrimStart('?');

            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in fragment.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the first '=' keeps any later '=' in the value, so pw=a=b yields
                // a=b; pieces with no '=' are ignored, and a repeated key keeps its last value.
                var pair = part.Split('=', 2);
                if (pair.Length != 2)
                    continue;

                try
                {
                    fields[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
                }
                catch (UriFormatException)
                {
                    return false;
                }
            }

            // Only version 1 is accepted, and a missing v field fails too.
            if (!fields.TryGetValue("v", out var version) || version != "1")
                return false;

            id = fields.GetValueOrDefault("id") ?? "";
            password = fields.GetValueOrDefault("pw") ?? "";
            name = fields.GetValueOrDefault("name") ?? "";
        }
        else
        {
            // In the plain-text form, carriage returns are dropped so CRLF text works. Each line
            // splits at its first colon, and keys match case-insensitively. Values are trimmed,
            // and a later line with the same key overrides an earlier one.
            foreach (var lineText in value.Replace("\r", "").Split('\n'))
            {
                var sep = lineText.IndexOf(':');
                if (sep <= 0) continue;
                var key = lineText[..sep].Trim();
                var val = lineText[(sep + 1)..].Trim();
                if (key.Equals("Machine ID", StringComparison.OrdinalIgnoreCase))
                    id = val;
                else if (key.Equals("Password", StringComparison.OrdinalIgnoreCase))
                    password = val;
                else if (key.Equals("Name", StringComparison.OrdinalIgnoreCase))
                    name = val;
            }
        }

        if (!IsValidMachineId(id) || !IsValidPassword(password))
            return false;

        payload = new AccessQrPayload(id.Trim().ToLowerInvariant(), password, CleanName(name));
        return true;
    }

    private static bool IsValidMachineId(string? value)
    {
        // An ID needs 1 to 128 characters, each an ASCII letter or digit, '-', '.' or '_', so any
        // whitespace makes it fail.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
            return false;
        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')
                return false;
        }
        return true;
    }

    private static bool IsValidPassword(string? value)
        => !string.IsNullOrEmpty(value)
           && value.Length is >= 3 and <= 128
           && value.IndexOfAny(['\r', '\n', '\0']) < 0;

    /// <summary>
    /// Interior CR, LF and NUL become spaces after trimming, and the result is cut to at most 100
    /// characters.
    /// </summary>
    private static string CleanName(string? value)
    {
        var clean = (value ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ');
        return clean.Length <= 100 ? clean : clean[..100];
    }
}
