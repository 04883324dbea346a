/*
 * Decides, once per evaluation window, whether a stream should stay on its current numbered
 * quality profile, step down by one, or try one profile higher. Evaluate sorts each sample into
 * severe, bad, good or neutral, and keeps running counts of those windows in fields shared across
 * calls. Those counts, a warmup period and change cooldowns decide each move. An upward move is a
 * probe: it is held until the counts confirm or reject it, then the stream settles one profile
 * below the confirmed ceiling. Reset starts a session, or Evaluate calls it itself on first use,
 * and LastStatusText holds the latest one-line summary with a smoothed bitrate.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.MyDeskViewer {
    internal sealed class AdaptiveStreamQualityController {
        public const int StartProfileId = 3;
        /// <summary>
        /// Lowest profile the controller will pick. Evaluate lifts anything below it straight to
        /// this value, and no downgrade goes below it.
        /// </summary>
        public const int MinimumAutomaticProfileId = 3;
        public const int EvaluationIntervalMilliseconds = 5000;

        /// <summary>
        /// Measured from _startedTick, with the same units as nowTick, so ticks must be in
        /// milliseconds. During this time every window count is cleared on each call.
        /// </summary>
        private const int WarmupMilliseconds = 10000;
        /// <summary>
        /// Also the minimum time a probe runs before it is confirmed or rejected, because probes
        /// reuse this cooldown.
        /// </summary>
        private const int DowngradeCooldownMilliseconds = 15000;
        /// <summary>
        /// Gates starting a probe, counted from the last profile change of any kind.
        /// </summary>
        private const int UpgradeCooldownMilliseconds = 20000;
        private const int GoodWindowsRequiredForUpgrade = 3;
        /// <summary>
        /// At the floor profile only two good windows are needed instead of three, so recovery from
        /// P3 starts sooner.
        /// </summary>
        private const int GoodWindowsRequiredForFloorRecovery = 2;
        private const int BadWindowsRequiredForDowngrade = 2;
        private const int SevereWindowsRequiredForDowngrade = 2;

        /// <summary>
        /// Zero or less means not started, and Evaluate then calls Reset. A Reset at tick 0 leaves
        /// it at 0, so the next Evaluate resets again.
        /// </summary>
        private long _startedTick;
        /// <summary>
        /// Zero means no change yet, which Evaluate turns into an unlimited time since the last
        /// change, so the first cooldown check always passes.
        /// </summary>
        private long _lastProfileChangeTick;
        /// <summary>
        /// Window counters rise by one on a matching window, fall by one (not below zero) on some
        /// others, and are cleared by ResetWindows on every profile change.
        /// </summary>
        private int _badWindows;
        private int _severeWindows;
        private int _goodWindows;
        private double _smoothedMegabitsPerSecond;
        private double _smoothedGapPercent;
        private double _smoothedAssemblyMilliseconds;
        /// <summary>
        /// Highest profile treated as stable. Zero means unset, and Evaluate then adopts the
        /// current profile. Probes target this value plus one, and a finished probe returns to this
        /// value minus one.
        /// </summary>
        private int _confirmedStableCeilingProfileId;
        /// <summary>
        /// Nonzero while a probe is running, and holds the probed profile. While set, Evaluate only
        /// judges the probe.
        /// </summary>
        private int _probeProfileId;

        public string LastStatusText { get; private set; } = "AUTO warming up";

        /// <summary>
        /// Returns every field to its start state. The ceiling and probe go back to zero, so the
        /// next Evaluate adopts the current profile as the ceiling again.
        /// </summary>
        public void Reset(long nowTick) {
            _startedTick = nowTick;
            _lastProfileChangeTick = 0;
            _badWindows = 0;
            _severeWindows = 0;
            _goodWindows = 0;
            _smoothedMegabitsPerSecond = 0;
            _smoothedGapPercent = 0;
            _smoothedAssemblyMilliseconds = 0;
            _confirmedStableCeilingProfileId = 0;
            _probeProfileId = 0;
            LastStatusText = "AUTO warming up";
        }

        public AdaptiveStreamDecision Evaluate(
            AdaptiveStreamSample sample,
            int currentProfileId,
            long nowTick) {
            if (_startedTick <= 0)
                Reset(nowTick);

            // Smoothing runs before any early return, so warmup and floor recovery windows also
            // feed the averages.
            UpdateSmoothedValues(sample);

            // Below the floor, the result is a forced jump to P3 with no warmup or cooldown check.
            // This also cancels any probe and sets both the ceiling and the change time.
            if (currentProfileId < MinimumAutomaticProfileId) {
                LastStatusText = BuildStatusText(
                    $"recover P{currentProfileId}->P{MinimumAutomaticProfileId}",
                    sample);
                _lastProfileChangeTick = nowTick;
                _confirmedStableCeilingProfileId = MinimumAutomaticProfileId;
                _probeProfileId = 0;
                ResetWindows();
                return new AdaptiveStreamDecision(
                    true,
                    MinimumAutomaticProfileId,
                    false,
                    "automatic floor is P3",
                    LastStatusText);
            }

            if (_confirmedStableCeilingProfileId <= 0)
                _confirmedStableCeilingProfileId = currentProfileId;

            // Example with recent input: a last completed frame 2000 ms ago counts as a stall that
            // is bad but not severe, and 3500 ms ago counts as severe.
            bool recentHeavyInputStall = sample.HasRecentInput
                && sample.MillisecondsSinceLastCompletedFrame >= 1700;
            bool severeInputStall = sample.HasRecentInput
                && sample.MillisecondsSinceLastCompletedFrame >= 3200;
            bool heavyTrafficWithoutFrames = sample.HasHeavyTraffic
                && sample.CompletedFrames == 0;
            bool assemblyCollapse = sample.DroppedAssemblies >= 3
                && sample.MaximumAssemblyMilliseconds >= 1200;
            bool severeLossWithLongAssemblies = sample.HasHeavyTraffic
                && sample.LossPercent >= 15
                && sample.MaximumAssemblyMilliseconds >= 1200;
            bool severe = severeInputStall
                || heavyTrafficWithoutFrames
                || assemblyCollapse
                || severeLossWithLongAssemblies;
            bool ordinaryDegradation = sample.DroppedAssemblies >= 2
                && sample.MaximumAssemblyMilliseconds >= 850;
            bool ordinaryLoss = sample.HasHeavyTraffic
                && sample.LossPercent >= 7
                && sample.MaximumAssemblyMilliseconds >= 700;
            // Every severe window is also bad.
            bool bad = severe
                || recentHeavyInputStall
                || ordinaryDegradation
                || ordinaryLoss;
            // Good never overlaps bad, because each bad condition breaks one of these limits
            // (drops, loss, frame age or completed frames). A window can be neither, which makes
            // it neutral.
            bool good = sample.DroppedAssemblies <= 1
                && sample.LossPercent < 5
                && sample.MaximumAssemblyMilliseconds < 1400
                && (!sample.HasRecentInput || sample.MillisecondsSinceLastCompletedFrame < 1300)
                && sample.HasMeaningfulTraffic
                && sample.CompletedFrames >= 1;

            long sinceStart = nowTick - _startedTick;
            // Before the first change this is long.MaxValue, so no later subtraction can overflow
            // and every cooldown passes.
            long sinceChange = _lastProfileChangeTick <= 0
                ? long.MaxValue
                : nowTick - _lastProfileChangeTick;
            if (sinceStart < WarmupMilliseconds) {
                ResetWindows();
                LastStatusText = BuildStatusText("warming up", sample);
                return new AdaptiveStreamDecision(
                    false,
                    currentProfileId,
                    false,
                    "warmup",
                    LastStatusText);
            }

            // During a probe a neutral window leaves all three counters unchanged. A severe window
            // adds to both the severe and bad counts, so one severe window plus one bad window
            // already fails the probe.
            if (_probeProfileId > 0) {
                if (severe) {
                    _severeWindows += 1;
                    _badWindows += 1;
                    _goodWindows = 0;
                } else if (bad) {
                    _badWindows += 1;
                    _severeWindows = Math.Max(0, _severeWindows - 1);
                    _goodWindows = 0;
                } else if (good) {
                    _goodWindows += 1;
                    _badWindows = Math.Max(0, _badWindows - 1);
                    _severeWindows = Math.Max(0, _severeWindows - 1);
                }

                bool probeFailed = _severeWindows >= SevereWindowsRequiredForDowngrade
                    || _badWindows >= BadWindowsRequiredForDowngrade;
                bool probeConfirmed = _goodWindows >= GoodWindowsRequiredForUpgrade;
                // A verdict that arrives early is not acted on until the probe has run for the
                // downgrade cooldown, and the counters keep growing meanwhile.
                if ((probeFailed || probeConfirmed)
                    && sinceChange >= DowngradeCooldownMilliseconds) {
                    int probedProfile = _probeProfileId;
                    if (probeConfirmed)
                        _confirmedStableCeilingProfileId = Math.Max(
                            _confirmedStableCeilingProfileId,
                            probedProfile);
                    // Example: with a ceiling of P6, a confirmed probe of P7 raises the ceiling to
                    // P7 and returns to P6. A failed probe keeps the ceiling at P6 and returns to
                    // P5. At a ceiling of P3 both cases return to P3.
                    int returnedProfile = Math.Max(
                        MinimumAutomaticProfileId,
                        _confirmedStableCeilingProfileId - 1);
                    _probeProfileId = 0;
                    _lastProfileChangeTick = nowTick;
                    ResetWindows();
                    string probeText = probeConfirmed
                        ? $"headroom P{probedProfile}->P{returnedProfile}"
                        : $"probe failed P{probedProfile}->P{returnedProfile}";
                    LastStatusText = BuildStatusText(probeText, sample);
                    string probeReason = probeConfirmed
                        ? "one-profile automatic safety margin"
                        : BuildReason(sample, severe);
                    // The change flag is false when the current profile already equals the return
                    // target, but the probe still ends.
                    return new AdaptiveStreamDecision(
                        returnedProfile != currentProfileId,
                        returnedProfile,
                        severe,
                        probeReason,
                        LastStatusText);
                }

                // A failed probe that is still inside its cooldown is shown as settling.
                string probeState = probeFailed
                    ? "probe settling"
                    : good
                        ? $"probe good {_goodWindows}/{GoodWindowsRequiredForUpgrade}"
                        : "probe checking";
                LastStatusText = BuildStatusText($"P{_probeProfileId} {probeState}", sample);
                return new AdaptiveStreamDecision(
                    false,
                    currentProfileId,
                    severe,
                    severe || bad
                        ? BuildReason(sample, severe)
                        : "automatic headroom probe",
                    LastStatusText);
            }

            // Outside a probe, two severe windows move the profile down one step once the cooldown
            // allows. At the floor the count keeps rising without any change.
            if (severe) {
                _severeWindows += 1;
                _badWindows += 1;
                _goodWindows = 0;
                if (_severeWindows >= SevereWindowsRequiredForDowngrade
                    && currentProfileId > MinimumAutomaticProfileId
                    && sinceChange >= DowngradeCooldownMilliseconds) {
                    int target = Math.Max(
                        MinimumAutomaticProfileId,
                        currentProfileId - 1);
                    // A downgrade sets the ceiling to the level now used, so a later probe
                    // targets the level just left again. Going from P6 to P5 makes the ceiling P5,
                    // and the next probe is P6.
                    _confirmedStableCeilingProfileId = Math.Max(
                        MinimumAutomaticProfileId,
                        target);
                    _lastProfileChangeTick = nowTick;
                    ResetWindows();
                    LastStatusText = BuildStatusText(
                        $"down P{currentProfileId}->P{target}",
                        sample);
                    return new AdaptiveStreamDecision(
                        true,
                        target,
                        true,
                        BuildReason(sample, true),
                        LastStatusText);
                }

                // The decision still reports severe at the floor, even though the profile cannot
                // drop.
                string severeState = currentProfileId <= MinimumAutomaticProfileId
                    ? "P3 floor hold"
                    : $"severe {_severeWindows}/{SevereWindowsRequiredForDowngrade}";
                LastStatusText = BuildStatusText(severeState, sample);
                return new AdaptiveStreamDecision(
                    false,
                    currentProfileId,
                    true,
                    BuildReason(sample, true),
                    LastStatusText);
            }

            // A non-severe window wears the severe count down by one, so severe windows that are
            // not close together lose weight.
            _severeWindows = Math.Max(0, _severeWindows - 1);
            if (bad) {
                _badWindows += 1;
                _goodWindows = 0;
                if (_badWindows >= BadWindowsRequiredForDowngrade
                    && currentProfileId > MinimumAutomaticProfileId
                    && sinceChange >= DowngradeCooldownMilliseconds) {
                    int target = Math.Max(
                        MinimumAutomaticProfileId,
                        currentProfileId - 1);
                    // As with a severe downgrade, the ceiling drops to the new profile, so the
                    // next probe retries the profile just left.
                    _confirmedStableCeilingProfileId = Math.Max(
                        MinimumAutomaticProfileId,
                        target);
                    _lastProfileChangeTick = nowTick;
                    ResetWindows();
                    LastStatusText = BuildStatusText(
                        $"down P{currentProfileId}->P{target}",
                        sample);
                    return new AdaptiveStreamDecision(
                        true,
                        target,
                        false,
                        BuildReason(sample, false),
                        LastStatusText);
                }

                string badState = currentProfileId <= MinimumAutomaticProfileId
                    ? "P3 floor hold"
                    : $"bad {_badWindows}/{BadWindowsRequiredForDowngrade}";
                LastStatusText = BuildStatusText(badState, sample);
                return new AdaptiveStreamDecision(
                    false,
                    currentProfileId,
                    false,
                    BuildReason(sample, false),
                    LastStatusText);
            }

            // Reaching here means the window was not bad, so the bad count decays by one.
            _badWindows = Math.Max(0, _badWindows - 1);
            if (good) {
                _goodWindows += 1;
                int required = currentProfileId == MinimumAutomaticProfileId
                    ? GoodWindowsRequiredForFloorRecovery
                    : GoodWindowsRequiredForUpgrade;
                // Example: with a ceiling of P5, after three good windows and 20 s since the last
                // change, the next probe is P6. A ceiling of P10 blocks probing entirely.
                if (_goodWindows >= required
                    && _confirmedStableCeilingProfileId < 10
                    && sinceChange >= UpgradeCooldownMilliseconds) {
                    int probeTarget = Math.Min(
                        10,
                        _confirmedStableCeilingProfileId + 1);
                    _probeProfileId = probeTarget;
                    _lastProfileChangeTick = nowTick;
                    ResetWindows();
                    LastStatusText = BuildStatusText($"probe P{probeTarget}", sample);
                    // The probe target can equal the current profile when the current profile sits
                    // above the ceiling. The change flag is then false, but the probe still
                    // starts.
                    return new AdaptiveStreamDecision(
                        probeTarget != currentProfileId,
                        probeTarget,
                        false,
                        "testing one profile above the safe automatic target",
                        LastStatusText);
                }

                LastStatusText = BuildStatusText(
                    $"stable {_goodWindows}/{required}",
                    sample);
                return new AdaptiveStreamDecision(
                    false,
                    currentProfileId,
                    false,
                    "stable rendered stream",
                    LastStatusText);
            }

            // Neutral and idle windows have already decayed the severe and bad counts, and they
            // leave the good count unchanged.
            LastStatusText = BuildStatusText(
                sample.HasMeaningfulTraffic ? "neutral" : "idle",
                sample);
            return new AdaptiveStreamDecision(
                false,
                currentProfileId,
                false,
                sample.HasMeaningfulTraffic
                    ? "neutral stream"
                    : "not enough screen traffic",
                LastStatusText);
        }

        private void ResetWindows() {
            _badWindows = 0;
            _severeWindows = 0;
            _goodWindows = 0;
        }

        private void UpdateSmoothedValues(AdaptiveStreamSample sample) {
            // Each new reading moves the average 30% of the way toward itself.
            const double newValueWeight = 0.30;
            _smoothedMegabitsPerSecond = Smooth(
                _smoothedMegabitsPerSecond,
                sample.MegabitsPerSecond,
                newValueWeight);
            _smoothedGapPercent = Smooth(
                _smoothedGapPercent,
                sample.LossPercent,
                newValueWeight);
            _smoothedAssemblyMilliseconds = Smooth(
                _smoothedAssemblyMilliseconds,
                sample.AverageAssemblyMilliseconds,
                newValueWeight);
        }

        /// <summary>
        /// Example: current 10 and value 20 give 13. Zero or less counts as no history, so the
        /// value is taken directly, and a zero reading makes the next reading seed again.
        /// </summary>
        private static double Smooth(double current, double value, double alpha) {
            if (current <= 0)
                return value;
            return current + (value - current) * alpha;
        }

        private string BuildStatusText(string state, AdaptiveStreamSample sample) {
            // Assembly time is shown only when the sample had chunked frames, and the gap only
            // when any P2P packets were counted. Both use the raw sample values, while the bitrate
            // uses the smoothed value.
            string assemblyText = sample.ChunkedFrames > 0
                ? $", assembly {sample.AverageAssemblyMilliseconds:0} ms"
                : "";
            string gapText = sample.P2PReceivedPackets + sample.P2PMissingPackets > 0
                ? $", gap {sample.LossPercent:0.0}%"
                : "";
            return $"AUTO {state}: {_smoothedMegabitsPerSecond:0.0} Mb/s{gapText}{assemblyText}";
        }

        /// <summary>
        /// Lists each problem found in the sample, using thresholds partly lower than those that
        /// classify a window as bad. If nothing matches, it falls back to a generic phrase that
        /// states the severity.
        /// </summary>
        private static string BuildReason(
            AdaptiveStreamSample sample,
            bool severe) {
            var reasons = new List<string>();
            if (sample.DroppedAssemblies > 0)
                reasons.Add($"dropped assemblies={sample.DroppedAssemblies}");
            if (sample.LossPercent >= 5)
                reasons.Add($"sequence gap={sample.LossPercent:0.0}%");
            if (sample.MaximumAssemblyMilliseconds >= 700)
                reasons.Add($"max assembly={sample.MaximumAssemblyMilliseconds:0}ms");
            if (sample.HasRecentInput && sample.MillisecondsSinceLastCompletedFrame >= 1300)
                reasons.Add($"input frame age={sample.MillisecondsSinceLastCompletedFrame}ms");
            if (sample.HasHeavyTraffic && sample.CompletedFrames == 0)
                reasons.Add("no completed frame under traffic");
            if (reasons.Count == 0)
                reasons.Add(severe ? "severe rendered stream degradation" : "rendered stream degradation");
            return string.Join(", ", reasons);
        }
    }
}
