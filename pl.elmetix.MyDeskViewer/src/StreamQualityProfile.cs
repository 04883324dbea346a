namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// One stream quality level, in the argument order of the levels in StreamQualityProfiles.
/// CaptureDecisionEngine reads ForcedFullFrameIntervalMs; the other names follow the values the
/// levels pass (the last two are false and 0 on every level and nothing reads them).
/// </summary>
internal sealed record StreamQualityProfile(
    int Id,
    string Name,
    string Description,
    int JpegQuality,
    int CaptureIntervalMs,
    int TargetKbps,
    int DatagramPayloadBytes,
    int ChunkPayloadBytes,
    int MinFrameBytes,
    int MaxFrameBytes,
    int EcoDxPayloadLimitBytes,
    int MaxBytesPerSecond,
    bool LimitDeltas,
    int DeltaBudgetBytes,
    int DeltaMaxRegions,
    int MaxPendingFrames,
    int ForcedFullFrameIntervalMs,
    int AckTimeoutMs,
    int StallRecoveryMs,
    bool UnusedFlag,
    int UnusedValue);
