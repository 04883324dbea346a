/*
 * Tests of the desktop app's account-related services against a fresh stubs/ApiServer instance per
 * test: the class implements IAsyncLifetime and xUnit makes a new instance for each test, so
 * InitializeAsync starts a server and DisposeAsync stops it around every test. InitializeAsync
 * also points the static eViewApiUrl at that server. The first two tests set the static
 * AccessPasswordService.MachineId to a new value before calling the services, so no machine id is
 * shared between them.
 */
using System.Diagnostics;
using MyDeskViewer.Stubs.ApiServer;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewer;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>
/// The desktop app's services that run without WPF, against stubs/ApiServer. DPAPI is missing on
/// Linux, so no session can be saved here: the signed-in paths stop at the MFA challenge.
/// </summary>
public class AppServicesTests : IAsyncLifetime
{
    private ApiServerApp _server;

    public async Task InitializeAsync()
    {
        _server = await ApiServerApp.StartAsync(["--port", "0"]);
        global::elmetix.secData.eViewApiUrl = _server.BaseUrl;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task AllowWithoutPromptFollowsServerAndGivesUpOnForeignSecret()
    {
        AccessPasswordService.MachineId = "access-" + Guid.NewGuid().ToString("N");
        // SetAsync returns the value now in force: true after setting true, false after setting
        // false, and GetAsync then reads false back.
        Assert.True(await AccessPreferenceService.SetAsync(true));
        Assert.False(await AccessPreferenceService.SetAsync(false));
        Assert.False(await AccessPreferenceService.GetAsync());

        // Another secret already holds this machine id: 12 tries 500 ms apart, then the refusal.
        AccessPasswordService.MachineId = "taken-" + Guid.NewGuid().ToString("N");
        // This call claims the new id with a different secret before the service makes its own
        // first call for it.
        using (var other = new api())
            await other.GetMachineAccessPreferenceAsync(AccessPasswordService.MachineId, "another-secret");
        var clock = Stopwatch.StartNew();
        var refused = await Assert.ThrowsAsync<EViewApiException>(() => AccessPreferenceService.GetAsync());
        Assert.Equal("machine_secret_rejected", refused.Code);
        // Twelve tries with 500 ms between them wait at least 5.5 s, above the 5 s lower bound;
        // the 20 s upper bound leaves room for slow requests.
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));
        Assert.False(AccessPreferenceService.CurrentAllowWithoutPassword);
    }

    [Fact]
    public async Task FriendlyIdIsAssignedOnceAndShownOnlyForThisMachine()
    {
        AccessPasswordService.MachineId = "friendly-" + Guid.NewGuid().ToString("N");
        // The pattern requires "desk" followed by a number without a leading zero, such as desk7
        // or desk120.
        await FriendlyMachineIdService.EnsureAssignedOnStartupAsync(CancellationToken.None);
        string friendly = FriendlyMachineIdService.GetDisplayId();
        Assert.Matches("^desk[1-9][0-9]*$", friendly);
        // An id passed in is returned trimmed and is not replaced by a friendly id, so the
        // friendly form applies only to this machine's own id.
        Assert.Equal("other-machine", FriendlyMachineIdService.GetDisplayId(" other-machine "));

        // ToggleDisplayMode returns true on each switch here; the first shows the raw machine id
        // and the second restores the friendly id, so the call flips the mode rather than setting
        // one.
        Assert.True(FriendlyMachineIdService.ToggleDisplayMode());
        Assert.Equal(AccessPasswordService.MachineId, FriendlyMachineIdService.GetDisplayId());
        Assert.True(FriendlyMachineIdService.ToggleDisplayMode());
        Assert.Equal(friendly, FriendlyMachineIdService.GetDisplayId());
    }

    [Fact]
    public async Task WithoutSavedSessionSignInAsksForMfaAndAccountCallsNeedSignIn()
    {
        var mfa = await Assert.ThrowsAsync<MfaChallengeRequiredException>(
            () => LoginSessionService.CreatePasswordSessionAsync("mfa@example.test", "demo", CancellationToken.None));
        Assert.NotNull(_server.State.MfaCode(mfa.ChallengeId));
        Assert.True(mfa.ExpiresAtUtc > DateTime.UtcNow);

        // The restore step at start, the relay credentials and the account settings all need a
        // saved session.
        await Assert.ThrowsAsync<LoginSessionRequiredException>(() => LoginSessionService.RestoreLocalSessionAsync(CancellationToken.None));
        await Assert.ThrowsAsync<LoginSessionRequiredException>(() => LoginSessionService.GetControlSessionCredentialsAsync(CancellationToken.None));
        // Preview(400) sets a value above the allowed range; after RefreshAsync fails for want of
        // a session, the test expects Percent at MaxPercent.
        MouseSpeedPreferences.Preview(400);
        await Assert.ThrowsAsync<LoginSessionRequiredException>(() => MouseSpeedPreferences.RefreshAsync());
        Assert.Equal(EViewMouseSpeed.MaxPercent, MouseSpeedPreferences.Percent);
    }
}
