/*
 * Holds a fixed table of eleven stream quality profiles and resolves a numeric profile id to one
 * of them. Get clamps any id into the table's range and then indexes All by position, so each
 * entry's position and its id must stay in step. DefaultId and PacketType are constants published
 * alongside the table.
 */
namespace pl.elmetix.MyDeskViewer;

internal static class StreamQualityProfiles
{
    /// <summary>
    /// Because this is a const, its value is copied into each calling assembly at compile time, so
    /// changing it requires rebuilding every caller that uses it.
    /// </summary>
    public const byte PacketType = 63;

    // Fast balanced remains the default profile. LAN is selected manually.
    public const int DefaultId = 4;

    /// <summary>
    /// Never throws for an out-of-range id. Values below 1 resolve to Emergency and values above 11
    /// resolve to LAN, so a bad or stale id silently becomes an extreme profile rather than
    /// failing.
    /// </summary>
    public static StreamQualityProfile Get(int id)
    {
        // The upper bound 11 is written here by hand and must equal All.Count. Adding or removing
        // a profile without changing it either leaves entries unreachable or lets the index run
        // past the end. For example, id 0 clamps to 1, id 15 clamps to 11, and int.MinValue clamps
        // to 1.
        var clamped = Math.Clamp(id, 1, 11);
        // Ids are 1-based while the list is 0-based, so id 4 reads All[3], the Fast balanced entry
        // named by DefaultId. This works only because entries are stored in ascending id order
        // with no gaps.
        return All[clamped - 1];
    }

    /// <summary>
    /// Built once when the class is first used and then shared by every caller. The first argument
    /// of each entry equals its position plus one, which Get relies on. Arguments are positional,
    /// so each column must line up with the StreamQualityProfile constructor's parameter order.
    /// Because many neighbouring parameters are plain int values, a reordered constructor would
    /// still compile and silently shift values between them. Entries 9 to 11 pass false followed by
    /// zeros in the block where entries 1 to 8 pass true with nonzero sizes.
    /// </summary>
    public static IReadOnlyList<StreamQualityProfile> All { get; } =
    [
        new(
            1,
            "Emergency",
            "Emergency low-bandwidth mode. Low frame rate and small deltas for a seriously overloaded link.",
            8,
            140,
            2500,
            1160,
            1160,
            16 * 1024,
            256 * 1024,
            256 * 1024,
            2 * 1024 * 1024,
            true,
            32 * 1024,
            8,
            16,
            60000,
            250,
            15000,
            false,
            0),

        new(
            2,
            "Low bandwidth",
            "Low-bandwidth mode with reduced frame rate and aggressive compression.",
            12,
            80,
            6_000,
            1160,
            1160,
            16 * 1024,
            512 * 1024,
            448 * 1024,
            4 * 1024 * 1024,
            true,
            64 * 1024,
            10,
            24,
            50000,
            260,
            12000,
            false,
            0),

        new(
            3,
            "Fast",
            "Fast response with reduced image quality and moderate compression.",
            18,
            30,
            16_000,
            1160,
            1160,
            16 * 1024,
            768 * 1024,
            640 * 1024,
            5 * 1024 * 1024,
            true,
            96 * 1024,
            12,
            48,
            45000,
            260,
            9000,
            false,
            0),

        new(
            4,
            "Fast balanced",
            "Default manual profile. Fast response with moderate image quality.",
            24,
            38,
            18_000,
            1160,
            1160,
            16 * 1024,
            1024 * 1024,
            896 * 1024,
            6 * 1024 * 1024,
            true,
            96 * 1024,
            10,
            48,
            35000,
            320,
            7000,
            false,
            0),

        new(
            5,
            "Balanced",
            "Balanced response, quality and bandwidth usage.",
            32,
            48,
            22_000,
            1160,
            1160,
            16 * 1024,
            1536 * 1024,
            1280 * 1024,
            8 * 1024 * 1024,
            true,
            96 * 1024,
            10,
            56,
            30000,
            380,
            6000,
            false,
            0),

        new(
            6,
            "Enhanced",
            "More detail with a slightly slower response.",
            42,
            58,
            26_000,
            1160,
            1160,
            16 * 1024,
            2 * 1024 * 1024,
            1792 * 1024,
            10 * 1024 * 1024,
            true,
            128 * 1024,
            10,
            64,
            28000,
            450,
            5000,
            false,
            0),

        new(
            7,
            "Quality",
            "High detail and larger EcoDX frames.",
            55,
            68,
            32_000,
            1160,
            1160,
            16 * 1024,
            3 * 1024 * 1024,
            2560 * 1024,
            12 * 1024 * 1024,
            true,
            192 * 1024,
            12,
            64,
            25000,
            550,
            4000,
            false,
            0),

        new(
            8,
            "High quality",
            "High image quality for a strong Internet connection.",
            68,
            78,
            40_000,
            1160,
            1160,
            16 * 1024,
            4 * 1024 * 1024,
            3 * 1024 * 1024,
            12 * 1024 * 1024,
            true,
            256 * 1024,
            15,
            72,
            22000,
            650,
            3000,
            false,
            0),

        new(
            9,
            "Very high",
            "Very high quality with minimal compression latency.",
            82,
            90,
            50_000,
            1160,
            1160,
            16 * 1024,
            6 * 1024 * 1024,
            4 * 1024 * 1024,
            12 * 1024 * 1024,
            false,
            0,
            0,
            80,
            20000,
            800,
            2500,
            false,
            0),

        new(
            10,
            "Ultra",
            "Maximum test quality. Large frames and the highest bandwidth target.",
            95,
            110,
            60_000,
            1160,
            1160,
            16 * 1024,
            8 * 1024 * 1024,
            6 * 1024 * 1024,
            12 * 1024 * 1024,
            false,
            0,
            0,
            96,
            18000,
            1000,
            2000,
            false,
            0),

        new(
            11,
            "LAN",
            "Manual LAN profile. Uses a faster capture cadence and a 100 Mb/s transport ceiling only on confirmed direct LAN P2P.",
            90,
            24,
            60_000,
            1160,
            1160,
            16 * 1024,
            8 * 1024 * 1024,
            6 * 1024 * 1024,
            16 * 1024 * 1024,
            false,
            0,
            0,
            128,
            90000,
            500,
            1800,
            false,
            0),
    ];
}
