/*
 * Compares version strings numerically. The leading run of digits and dots is parsed as a
 * System.Version, and calendar-style eView versions are folded into a two-digit-year form. Strings
 * that do not parse rank below any that do, and two such strings compare equal.
 */
using System;

namespace pl.elmetix.eViewCore;

public static class eViewVersion
{
    public static bool TryParseComparable(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        var prefix = GetNumericPrefix(text);
        return prefix.Length > 0
               && Version.TryParse(prefix, out var parsed)
               && parsed is not null
               && (version = Normalize(parsed)) is var _;
    }

    /// <summary>Keeps existing x.y.z.build inputs unchanged; maps eView yyyy.mmdd.0 to yy.mmdd.0.0.</summary>
    public static Version Normalize(Version version)
    {
        var build = version.Build < 0 ? 0 : version.Build;
        var revision = version.Revision < 0 ? 0 : version.Revision;
        // The calendar form is recognised only when the year is 2000 to 2099, month 1 to 12 and
        // day 1 to 31: as yyyy.m.d, or as yyyy.mmdd.0.
        if (version.Major is >= 2000 and <= 2099
            && version.Minor is >= 1 and <= 12
            && build is >= 1 and <= 31)
        {
            // E.g. 2024.1.15 becomes 24.115.0.0.
            return new Version(version.Major % 100, version.Minor * 100 + build, revision, 0);
        }
        if (version.Major is >= 2000 and <= 2099
            && version.Minor / 100 is >= 1 and <= 12
            && version.Minor % 100 is >= 1 and <= 31
            && build == 0)
        {
            return new Version(version.Major % 100, version.Minor, revision, 0);
        }
        // Other versions keep their parts, with a missing build or revision set to 0, e.g. 1.2
        // becomes 1.2.0.0.
        return new Version(version.Major, version.Minor, build, revision);
    }

    public static int Compare(string? left, string? right)
    {
        var leftKnown = TryParseComparable(left, out var leftVersion);
        var rightKnown = TryParseComparable(right, out var rightVersion);
        if (leftKnown && rightKnown) return leftVersion.CompareTo(rightVersion);
        if (leftKnown) return 1;
        if (rightKnown) return -1;
        return 0;
    }

    public static bool IsNewer(string? candidate, string? reference) => Compare(candidate, reference) > 0;

    private static string GetNumericPrefix(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        var length = 0;
        while (length < value.Length && (char.IsDigit(value[length]) || value[length] == '.'))
            length++;
        // Anything after the first character that is not a digit or dot is dropped. E.g.
        // 1.4.2-beta gives 1.4.2, while v1.4 gives an empty prefix and does not parse.
        return value[..length].Trim('.');
    }
}
