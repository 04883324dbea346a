/*
 * Unit tests that call the app's logic directly, with no server: chat packets, encrypted
 * peer-to-peer datagrams, stream quality profiles, the adaptive quality controller and log
 * redaction. The protocol tests check a round trip first, then alter one input and expect refusal.
 * The controller test depends on call order, because each Evaluate sees the time and state left by
 * the calls before it on the same controller. The redaction test reaches a private method by
 * reflection.
 */
using System.Reflection;
using pl.elmetix.MyDeskViewer;
using Xunit;

namespace MyDeskViewer.Tests;

public class AppLogicTests
{
    [Fact]
    public void ChatPacketsRoundTripAndRefuseBadInput()
    {
        var id = Guid.NewGuid();
        // The text holds characters outside ASCII, so the round trip covers text that is not plain
        // ASCII.
        var packet = DirectChatProtocol.CreateMessage(id, "zażółć");
        Assert.True(DirectChatProtocol.TryRead(packet, out var readId, out var text, out var isAck));
        Assert.Equal((id, "zażółć", false), (readId, text, isAck));
        Assert.True(DirectChatProtocol.TryRead(DirectChatProtocol.CreateAcknowledgement(id), out _, out _, out isAck) && isAck);
        // The closing bracket and line break in the sender name are not in the name read back:
        // "Ann]\n" comes out as "Ann".
        Assert.True(DirectChatProtocol.TryReadForwardedMessage(DirectChatProtocol.FormatForwardedMessage("Ann]\n", "hi"), out var sender, out var message));
        Assert.Equal(("Ann", "hi"), (sender, message));

        // The text is ASCII, so characters equal bytes here; one byte over MaxTextBytes makes
        // CreateMessage return null instead of throwing.
        Assert.Null(DirectChatProtocol.CreateMessage(id, new string('x', DirectChatProtocol.MaxTextBytes + 1)));
        // A valid packet with one zero byte appended must be refused, for messages and
        // acknowledgements alike, so trailing bytes after a complete packet are not ignored.
        Assert.False(DirectChatProtocol.TryRead([.. packet, 0], out _, out _, out _));
        Assert.False(DirectChatProtocol.TryRead([.. DirectChatProtocol.CreateAcknowledgement(id), 0], out _, out _, out _));
    }

    [Fact]
    public void P2PDatagramDecryptsOnlyUntampered()
    {
        const string token = "00112233445566778899aabbccddeeff";
        var key = new string('7', 64);
        // Of the numbers, 5 comes back as the session id, 11 as the source and 1 as the sequence
        // number; 22 is not returned but is passed again to TryDecryptDatagram.
        var datagram = P2PTransportCrypto.TryEncryptDatagram(token, key, 5, 11, 22, 1, [1, 2, 3]);
        Assert.True(P2PTransportCrypto.IsEncryptedDatagram(datagram));
        Assert.True(P2PTransportCrypto.TryDecryptDatagram(datagram, key, 22, 1024, out var readToken, out var sid, out var source, out var seq, out var payload));
        Assert.Equal((token, 5, 11, 1), (readToken, sid, source, seq));
        Assert.Equal([1, 2, 3], payload);

        // The same bytes with the same key fail to decrypt when 33 is passed in place of 22.
        Assert.False(P2PTransportCrypto.TryDecryptDatagram(datagram, key, 33, 1024, out _, out _, out _, out _, out _));
        // Flipping the lowest bit of the last byte stands for tampering; the decrypt must fail and
        // also leave payload null, not return partly decrypted data.
        datagram[^1] ^= 1;
        Assert.False(P2PTransportCrypto.TryDecryptDatagram(datagram, key, 22, 1024, out _, out _, out _, out _, out payload));
        Assert.Null(payload);
        // A session id of 0 makes TryEncryptDatagram return null instead of a datagram.
        Assert.Null(P2PTransportCrypto.TryEncryptDatagram(token, key, 0, 11, 22, 1, [1]));
    }

    [Fact]
    public void ProfilesClampAndFullFrameIntervalFollowsThePath()
    {
        Assert.Equal("Fast balanced", StreamQualityProfiles.Get(StreamQualityProfiles.DefaultId).Name);
        // Ids outside the range are clamped, not refused: -3 gives profile 1 and 99 gives profile
        // 11.
        Assert.Equal((1, 11), (StreamQualityProfiles.Get(-3).Id, StreamQualityProfiles.Get(99).Id));
        var emergency = StreamQualityProfiles.Get(1);
        // Profile 1 gives 90000 ms with the flags (true, false) and 40000 ms with (false, true); a
        // copy made with "with" whose own interval is 0 gets 0 back with (true, false), so 0 is
        // passed through and not replaced by either value.
        Assert.Equal(90000, CaptureDecisionEngine.GetEffectiveForcedFullFrameIntervalMs(emergency, true, false));
        Assert.Equal(40000, CaptureDecisionEngine.GetEffectiveForcedFullFrameIntervalMs(emergency, false, true));
        Assert.Equal(0, CaptureDecisionEngine.GetEffectiveForcedFullFrameIntervalMs(emergency with { ForcedFullFrameIntervalMs = 0 }, true, false));
    }

    [Fact]
    public void AutomaticQualityRecoversFloorWaitsWarmupAndStepsDown()
    {
        // The three samples differ only in the third, fifth and seventh values: stalled has zeros
        // there, good sets the third to 10, and bad also sets the fifth to 2 and the seventh to
        // 900.
        var stalled = new AdaptiveStreamSample(5000, 1024 * 1024, 0, 0, 0, 0, 0, 0, 0, 0, 0, -1);
        var controller = new AdaptiveStreamQualityController();
        // A fresh controller given profile 1 at t=1000 moves straight to
        // MinimumAutomaticProfileId, with no warm-up wait.
        var floor = controller.Evaluate(stalled, 1, 1000);
        Assert.Equal((true, AdaptiveStreamQualityController.MinimumAutomaticProfileId), (floor.ChangeProfile, floor.ProfileId));

        // Trace after Reset(1000): the call at 6000 is in warm-up, the one at 11000 keeps profile
        // 5, and the one at 16000 steps 5 down to 4 and marks it severe, so one stalled evaluation
        // after warm-up does not yet change the profile.
        controller.Reset(1000);
        Assert.Equal("warmup", controller.Evaluate(stalled, 5, 6000).Reason);
        Assert.False(controller.Evaluate(stalled, 5, 11000).ChangeProfile);
        var down = controller.Evaluate(stalled, 5, 16000);
        Assert.Equal((true, 4, true), (down.ChangeProfile, down.ProfileId, down.Severe));
        Assert.Contains("no completed frame under traffic", down.Reason);

        // The probe after a downgrade retries the level just left: P5 after P5->P4 (severe),
        // P4 after P4->P3 (bad windows).
        var good = new AdaptiveStreamSample(5000, 1024 * 1024, 10, 0, 0, 0, 0, 0, 0, 0, 0, -1);
        AdaptiveStreamDecision probe = null;
        // Only the decision at 36000 is kept, so the test pins that a step up has come by the
        // fourth good evaluation, not at which one; the current profile stays 4 in every call
        // because earlier decisions are never applied.
        for (long t = 21000; t <= 36000; t += 5000) probe = controller.Evaluate(good, 4, t);
        Assert.Equal((true, 5), (probe.ChangeProfile, probe.ProfileId));
        var bad = new AdaptiveStreamSample(5000, 1024 * 1024, 10, 0, 2, 0, 900, 0, 0, 0, 0, -1);
        // A second run on the same controller, with no warm-up call: bad evaluations at 11000 and
        // 16000 step 4 down to 3, and the result at 11000 is not checked.
        controller.Reset(1000);
        controller.Evaluate(bad, 4, 11000);
        Assert.Equal(3, controller.Evaluate(bad, 4, 16000).ProfileId);
        for (long t = 21000; t <= 36000; t += 5000) probe = controller.Evaluate(good, 3, t);
        Assert.Equal((true, 4), (probe.ChangeProfile, probe.ProfileId));
    }

    [Fact]
    public void DiagnosticsMaskTheCredentialAfterAnAuthorizationScheme()
    {
        // GetMethod returns null if the method is renamed or no longer private and static; the
        // null-forgiving operator only silences the warning, so the test then fails at Invoke with
        // a NullReferenceException.
        var redact = typeof(StabilityDiagnostics).GetMethod("Redact", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The first call compiles the patterns, which can pass their 100 ms limit on a loaded machine.
        redact.Invoke(null, ["warm-up"]);
        string line = (string)redact.Invoke(null, ["GET /api Authorization: Bearer abc123"]);
        Assert.DoesNotContain("abc123", line);
        // The test keeps the text up to and including "Authorization: " and only requires the
        // credential to be gone, so whether the "Bearer" scheme survives is left open.
        Assert.StartsWith("GET /api Authorization: ", line);
    }
}
