/*
 * Holds one window of stream receive counters and derives throughput, estimated packet loss, and
 * traffic and input flags from them. The decision record carries a profile choice with its reason
 * and status text.
 */
#nullable enable

namespace pl.elmetix.MyDeskViewer;

internal sealed record AdaptiveStreamSample(
    long WindowMilliseconds,
    long BytesReceived,
    int CompletedFrames,
    int ChunkedFrames,
    int DroppedAssemblies,
    double AverageAssemblyMilliseconds,
    double MaximumAssemblyMilliseconds,
    long P2PReceivedPackets,
    long P2PMissingPackets,
    long P2POutOfOrderPackets,
    long MillisecondsSinceLastCompletedFrame,
    long MillisecondsSinceLastInput)
{
    /// <summary>
    /// Bits per millisecond divided by 1000 gives Mbit/s: 250,000 bytes over 1000 ms gives 2.0. An
    /// empty window gives 0.
    /// </summary>
    public double MegabitsPerSecond => WindowMilliseconds > 0
        ? BytesReceived * 8.0 / WindowMilliseconds / 1000.0
        : 0;

    /// <summary>
    /// Missing packets not explained by out-of-order arrivals count as lost: 10 missing and 4 out
    /// of order give 6.
    /// </summary>
    public long EstimatedLostPackets => Math.Max(
        0,
        P2PMissingPackets - Math.Min(P2PMissingPackets, P2POutOfOrderPackets));

    /// <summary>
    /// With 94 received and 6 lost, this gives 6.0.
    /// </summary>
    public double LossPercent => P2PReceivedPackets + EstimatedLostPackets > 0
        ? EstimatedLostPackets * 100.0 / (P2PReceivedPackets + EstimatedLostPackets)
        : 0;

    public bool HasMeaningfulTraffic => BytesReceived >= 192 * 1024 || CompletedFrames >= 2;
    public bool HasHeavyTraffic => BytesReceived >= 768 * 1024 || CompletedFrames >= 6;
    /// <summary>
    /// A negative value never counts as recent input.
    /// </summary>
    public bool HasRecentInput => MillisecondsSinceLastInput >= 0 && MillisecondsSinceLastInput <= 7000;
}

internal sealed record AdaptiveStreamDecision(
    bool ChangeProfile,
    int ProfileId,
    bool Severe,
    string Reason,
    string StatusText);
