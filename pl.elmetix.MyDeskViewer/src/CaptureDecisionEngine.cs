/*
 * Stateless decision helpers that turn timestamps and counters into yes/no choices for a capture
 * loop: when to force a full frame, reset native capture, or probe GDI recovery. Every method
 * reads only its arguments and keeps no state between calls. Tick differences are compared
 * directly against the interval and threshold arguments, so both must share one unit. A tick of
 * zero or less means the event has not happened yet.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace pl.elmetix.MyDeskViewer
{
    internal static class CaptureDecisionEngine
    {
        public static int GetEffectiveForcedFullFrameIntervalMs(StreamQualityProfile profile, bool isLanDirect, bool isVpnDirect)
        {
            // A non-positive profile interval disables forced full frames, and 0 is returned to
            // mean disabled.
            int interval = profile.ForcedFullFrameIntervalMs;
            if (interval <= 0)
                return 0;
            // LAN is checked first, so it wins when both flags are set. LAN raises the interval to
            // at least 90000 (30000 becomes 90000), while VPN caps it at 40000 (60000 becomes
            // 40000).
            if (isLanDirect)
                return Math.Max(interval, 90000);
            if (isVpnDirect)
                return Math.Min(interval, 40000);
            return interval;
        }

        public static bool ShouldForcePeriodicFull(
            long nowTick,
            long lastFullFrameSentTick,
            int forcedFullFrameIntervalMs,
            int pendingFullFrames)
        {
            // A periodic full frame is not forced while full frames are already pending, or before
            // the first full frame has been sent.
            return forcedFullFrameIntervalMs > 0 &&
                   pendingFullFrames <= 0 &&
                   lastFullFrameSentTick > 0 &&
                   nowTick - lastFullFrameSentTick >= forcedFullFrameIntervalMs;
        }

        public static bool ShouldForceFullForAckStall(
            long nowTick,
            long lastAckTick,
            int captureHeadSequence,
            int acknowledgedSequence,
            long lastAckRecoveryTick,
            int pendingFullFrames)
        {
            // Recovery only starts after at least one acknowledgement has arrived.
            if (pendingFullFrames > 0 || lastAckTick <= 0 || acknowledgedSequence <= 0)
                return false;

            // This is clamped to zero when the acknowledgement runs ahead of the head. With head
            // 20, ack 10, 3000 since the last ack and no earlier recovery, the result is true.
            int unackedSequences = Math.Max(0, captureHeadSequence - acknowledgedSequence);
            bool noAckTooLong = nowTick - lastAckTick >= 2500;
            bool backlogLarge = unackedSequences >= 8;
            bool recoveryCooledDown = lastAckRecoveryTick <= 0 || nowTick - lastAckRecoveryTick >= 8000;
            return noAckTooLong && backlogLarge && recoveryCooledDown;
        }

        public static bool ShouldReplaceLargeEcoDxWithFull(bool isWarmup, int payloadBytes, int payloadLimitBytes)
        {
            // Warmup frames are exempt, and a limit of zero or less disables the check.
            return !isWarmup &&
                   payloadLimitBytes > 0 &&
                   payloadBytes > payloadLimitBytes;
        }

        public static bool ShouldResetNative(
            long nowTick,
            long firstEmptyCaptureTick,
            long lastNativeResetTick,
            int resetAfterMs,
            int resetCooldownMs)
        {
            // Without an ongoing empty-capture streak, a reset is never requested.
            if (firstEmptyCaptureTick <= 0)
                return false;

            bool emptyLongEnough = nowTick - firstEmptyCaptureTick >= resetAfterMs;
            bool cooldownElapsed = lastNativeResetTick <= 0 || nowTick - lastNativeResetTick >= resetCooldownMs;
            return emptyLongEnough && cooldownElapsed;
        }

        public static bool ShouldProbeGdiRecovery(
            long nowTick,
            long fallbackStartedTick,
            long lastProbeTick,
            int probeAfterMs,
            int probeIntervalMs)
        {
            return fallbackStartedTick > 0 &&
                   nowTick - fallbackStartedTick >= probeAfterMs &&
                   (lastProbeTick <= 0 || nowTick - lastProbeTick >= probeIntervalMs);
        }

        public static bool ShouldScheduleEcoDxFailureFull(
            long nowTick,
            long lastEcoDxSuccessTick,
            long lastFailureFullTick,
            int failureAfterMs,
            int cooldownMs)
        {
            // If there has never been a success, that counts as failure, so a full frame can be
            // scheduled as soon as the cooldown allows.
            bool noRecentSuccess = lastEcoDxSuccessTick <= 0 || nowTick - lastEcoDxSuccessTick >= failureAfterMs;
            bool cooldownElapsed = lastFailureFullTick <= 0 || nowTick - lastFailureFullTick >= cooldownMs;
            return noRecentSuccess && cooldownElapsed;
        }

        public static bool ShouldScheduleNoChangeFull(
            bool initialHoldFinished,
            long nowTick,
            long lastUsefulFrameTick,
            long lastNoChangeFullTick,
            int noChangeAfterMs,
            int cooldownMs)
        {
            // Nothing is scheduled during the initial hold, or before any useful frame has been
            // seen.
            if (!initialHoldFinished || lastUsefulFrameTick <= 0)
                return false;

            bool noUsefulFrameTooLong = nowTick - lastUsefulFrameTick >= noChangeAfterMs;
            bool cooldownElapsed = lastNoChangeFullTick <= 0 || nowTick - lastNoChangeFullTick >= cooldownMs;
            return noUsefulFrameTooLong && cooldownElapsed;
        }
    }
}
