/*
 * Checks the embedded language tables: which resource is present, and how codes are normalised and
 * resolved. It also covers how a missing language or key falls back, and that the sign-in text
 * sets return the English instance for unknown codes.
 */
using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

public class LanguageTests
{
    [Fact]
    public void EnglishFileIsEmbeddedAndServesKnownKeys()
    {
        Assert.Contains("EViewCore.Languages.en.json", typeof(LanguageFiles).Assembly.GetManifestResourceNames());
        // English is listed first among the available codes.
        Assert.Equal("en", LanguageFiles.GetAvailableCodes()[0]);
        Assert.True(LanguageFiles.TryGet("en", "AccentColorTitle", out var title));
        Assert.Equal("Accent colour", title);
        // A language without a file resolves to English.
        Assert.False(LanguageFiles.HasExact("xx"));
        // Both the region suffix and the unknown base language fall through to English.
        Assert.Equal("Custom ID", LanguageFiles.Get("xx-YY", "CustomIdLabel"));
        // The approval text is built from the template with the Allow and Cancel labels.
        var approval = LanguageFiles.GetMaui("de", "MachineNoPasswordApproval");
        Assert.Contains("(Allow / Cancel)", approval);
    }

    [Fact]
    public void CodesAreNormalised()
    {
        // Normalising lower-cases, trims and turns an underscore into a hyphen, so "pt_BR" becomes
        // "pt-br"; "jp" is mapped to "ja".
        Assert.Equal("pt-br", LanguageFiles.NormalizeCode("pt-BR"));
        Assert.Equal("pt-br", LanguageFiles.NormalizeCode(" pt_BR "));
        Assert.Equal("ja-jp", LanguageFiles.NormalizeCode("jp-JP"));
        // Both "Auto" and null mean the system default rather than a language.
        Assert.Equal(LanguageFiles.SystemDefault, LanguageFiles.NormalizeCode("Auto"));
        Assert.Equal(LanguageFiles.SystemDefault, LanguageFiles.NormalizeCode(null));
        Assert.Equal(LanguageFiles.English, LanguageFiles.ResolveAvailableCode("system", true));
        Assert.Equal("en", LanguageFiles.ResolveAvailableCode("en-GB", false));
    }

    [Fact]
    public void MissingKeyGivesEmptyValueOrTheKey()
    {
        Assert.False(LanguageFiles.TryGet("en", "NoSuchKey", out var value));
        Assert.Equal("", value);
        // The system-default code has no table of its own, so a lookup through it fails instead of
        // falling back.
        Assert.False(LanguageFiles.TryGet("system", "AccentColorTitle", out _));
        Assert.Equal("NoSuchKey", LanguageFiles.Get("en", "NoSuchKey"));
        // A blank key gives an empty string, not the key itself.
        Assert.Equal("", LanguageFiles.Get("en", " "));
    }

    [Fact]
    public void SignInTextsFallBackToEnglish()
    {
        var english = PhoneLoginText.ForLanguage("en");
        Assert.NotEqual(english, PhoneLoginText.ForLanguage("pl-PL"));
        // Assert.Same shows that an unknown code returns the very English object.
        Assert.Same(english, PhoneLoginText.ForLanguage("xx_YY"));
        // Confirm takes four arguments in every language.
        Assert.Contains("1234", string.Format(PhoneLoginText.ForLanguage("ja").Confirm, "a", "b", "c", "1234"));
        var code = OneTimeCodeLoginText.ForLanguage("en");
        Assert.NotEqual(code, OneTimeCodeLoginText.ForLanguage("pl"));
        Assert.Same(code, OneTimeCodeLoginText.ForLanguage("qq"));
    }
}
