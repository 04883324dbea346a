/*
 * Unit tests of eViewCore parsing and normalising code that need no server: access QR links, phone
 * sign-in links, server messages, settings values and version comparison. Most tests first check a
 * round trip or a normalised value, then a set of inputs that must be refused or must throw.
 */
using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

public class CoreLogicTests
{
    [Fact]
    public void AccessQrLinkRoundTripsAndRefusesMalformedLinks()
    {
        // The round trip lowercases the machine id, keeps the space and & in the password, and
        // turns the line break in the name into a space: "PC-01" comes back as "pc-01" and
        // "Office\nPC" as "Office PC".
        var link = AccessQrPayload.CreateLink("PC-01", "pa ss&1", "Office\nPC");
        Assert.True(AccessQrPayload.TryParse(link, out var payload));
        Assert.Equal(new AccessQrPayload("pc-01", "pa ss&1", "Office PC"), payload);
        // The plain text form with "Machine ID:" and "Password:" lines is accepted too, and its id
        // is lowercased the same way.
        Assert.True(AccessQrPayload.TryParse("Machine ID: Box7\nPassword: secret", out payload));
        Assert.Equal("box7", payload!.MachineId);

        // Changing v=1 to v=2 is refused, so an unknown version makes the link invalid rather than
        // being read as version 1.
        Assert.False(AccessQrPayload.TryParse(link.Replace("v=1", "v=2"), out _));
        Assert.False(AccessQrPayload.TryParse("mydeskviewer://open/#v=1&id=pc&pw=secret", out _));
        // A machine id with a space is refused in the plain text form, and an empty name makes
        // CreateLink throw rather than build a link.
        Assert.False(AccessQrPayload.TryParse("Machine ID: pc 1\nPassword: secret", out _));
        Assert.Throws<ArgumentException>(() => AccessQrPayload.CreateLink("pc", "pw", ""));
    }

    [Fact]
    public void PhoneLoginLinkRoundTripsAndRefusesMalformedLinks()
    {
        // The id is 43 characters: 42 'a' and an underscore.
        var id = new string('a', 42) + "_";
        Assert.True(PhoneLoginPayload.TryParse(PhoneLoginPayload.CreateLink(id), out var parsed));
        Assert.Equal(id, parsed);
        Assert.True(PhoneLoginPayload.TryParse("mydeskviewer://login/#login=" + id, out _));

        // A query string before the fragment is refused, and so is an id one character shorter, 42
        // characters, which is the only change in the second case.
        Assert.False(PhoneLoginPayload.TryParse("https://qr-connect.example/qr/?x=1#login=" + id, out _));
        Assert.False(PhoneLoginPayload.TryParse("https://qr-connect.example/qr/#login=" + id[1..], out _));
        // An id with '!' appended makes CreateLink throw.
        Assert.Throws<ArgumentException>(() => PhoneLoginPayload.CreateLink(id + "!"));
    }

    [Fact]
    public void ServerMessageRoundTripsAndRefusesBadPayloads()
    {
        var encoded = ServerMessageProtocol.Encode(new ServerMessage { Type = ServerMessageProtocol.CleanTempProgress, Int1 = 42, String1 = "C:\\Temp" });
        Assert.True(ServerMessageProtocol.TryDecode(encoded, out var message));
        Assert.Equal((ServerMessageProtocol.CleanTempProgress, 42, "C:\\Temp"), (message.Type, message.Int1, message.String1));

        // Valid base64 whose bytes are not an acceptable message, and text that is not base64 at
        // all, both make TryDecode return false rather than throw.
        Assert.False(ServerMessageProtocol.TryDecode(Convert.ToBase64String([0x7B, 0xFF, 0x7D]), out _));
        Assert.False(ServerMessageProtocol.TryDecode("not base64!", out _));
        // Encode checks its input and throws ArgumentException for a type with a space or a
        // String2 of 1025 characters.
        Assert.Throws<ArgumentException>(() => ServerMessageProtocol.Encode(new ServerMessage { Type = "bad type" }));
        Assert.Throws<ArgumentException>(() => ServerMessageProtocol.Encode(new ServerMessage { Type = "x", String2 = new string('s', 1025) }));
    }

    [Fact]
    public void SettingsValuesAreNormalised()
    {
        // Normalize clamps to the range 50 to 150: 5 becomes 50, 900 becomes 150 and 100 stays.
        Assert.Equal((50, 100, 150), (EViewMouseSpeed.Normalize(5), EViewMouseSpeed.Normalize(100), EViewMouseSpeed.Normalize(900)));
        // TryNormalize trims the input; on a value it does not know it returns false but still
        // sets the out value to System, and Normalize maps "auto" to System as well.
        Assert.True(EViewThemeMode.TryNormalize(" Dark ", out var mode));
        Assert.Equal(EViewThemeMode.Dark, mode);
        Assert.False(EViewThemeMode.TryNormalize("purple", out mode));
        Assert.Equal(EViewThemeMode.System, mode);
        Assert.Equal(EViewThemeMode.System, EViewThemeMode.Normalize("auto"));
        // EViewAppType.Normalize trims and lowercases, and gives "" for a value it does not know,
        // such as "windows".
        Assert.Equal("msix", EViewAppType.Normalize(" MSIX "));
        Assert.Equal("", EViewAppType.Normalize("windows"));
    }

    [Fact]
    public void CalendarVersionIsComparedAfterMapping()
    {
        // 2026.1.5 maps to 26.105: older than 26.200, though 2026 > 26 unmapped.
        Assert.False(eViewVersion.IsNewer("2026.1.5", "26.200"));
        // The yyyy.mmdd.0 form maps to yy.mmdd.0.0 as well.
        Assert.False(eViewVersion.IsNewer("2026.1213.0", "26.1214"));
        // The first argument is the candidate: with "garbage" as the second, which cannot be
        // parsed, "1.0" counts as newer.
        Assert.True(eViewVersion.IsNewer("1.0", "garbage"));
        Assert.False(eViewVersion.TryParseComparable("not a version", out _));
    }
}
