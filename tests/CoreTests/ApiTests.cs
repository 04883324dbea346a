/*
 * Integration tests of the api client against one stubs/ApiServer instance shared by the three
 * test classes in the "Api" collection. ApiServerFixture starts the server once for the collection
 * with two accounts, one of them marked for MFA, points the static eViewApiUrl at it, and on
 * dispose stops it and removes its temp folder. Because the server and its state live for the
 * whole collection, tests that could meet each other's data use new GUID-based ids, and parallel
 * runs are turned off for the collection. SignInAsync gives a test its own client signed in to the
 * first account.
 */
using System.Net;
using MyDeskViewer.Stubs.ApiServer;
using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>Starts stubs/ApiServer in this process on a free port and points the api client at it.</summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The --update-public-key path points inside this folder, and DisposeAsync deletes the folder
    /// with everything in it.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ApiTests-" + Guid.NewGuid().ToString("N"));
    public ApiServerApp Server = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Dir);
        // Each --account takes email:password with an optional third field; "mfa" there makes
        // PasswordLoginAsync return a challenge instead of a token, as
        // MfaAccountGetsChallengeThatOnlyItsCodeCompletes checks.
        Server = await ApiServerApp.StartAsync(new[]
        {
            "--port", "0", "--account", "user@example.test:pw1", "--account", "mfa@example.test:pw2:mfa",
            "--update-public-key", Path.Combine(Dir, "update-public.pem")
        });
        global::elmetix.secData.eViewApiUrl = Server.BaseUrl;
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Dir, true);
    }

    public async Task<api> SignInAsync()
    {
        var client = new api();
        var login = await client.PasswordLoginAsync("user@example.test", "pw1", "dev-1");
        client.SetSession(login.Token, login.DeviceId);
        return client;
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running at the same time as other collections;
/// eViewApiUrl is one static value, and another server start in the same process would overwrite
/// it.
/// </summary>
[CollectionDefinition("Api", DisableParallelization = true)]
public sealed class ApiCollection : ICollectionFixture<ApiServerFixture>
{
}

[Collection("Api")]
public class ApiMachineTests(ApiServerFixture fixture)
{
    private static string NewId() => "m-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task AliasIsSetCheckedAndClearedAndRefusedWhenTakenOrInvalid()
    {
        using var client = new api();
        // A random six-digit alias and new machine ids keep this test clear of aliases and
        // machines left by other tests on the shared server; "sa" and "sb" are passed with a and b
        // respectively.
        string a = NewId(), b = NewId(), alias = "desk" + Random.Shared.Next(100000, 999999);

        Assert.Equal(alias, (await client.SetMachineAliasAsync(a, "sa", alias)).Alias);
        Assert.Equal(alias, (await client.GetMachineAliasAsync(a, "sa")).Alias);
        var check = await client.CheckMachineAliasAsync(b, "sb", alias);
        // Asking for b about an alias that a holds gives Available false with code alias_taken,
        // and setting it anyway throws with that code and 409 Conflict.
        Assert.False(check.Available);
        Assert.Equal("alias_taken", check.Code);
        var taken = await Assert.ThrowsAsync<EViewApiException>(() => client.SetMachineAliasAsync(b, "sb", alias));
        Assert.Equal(("alias_taken", HttpStatusCode.Conflict), (taken.Code, taken.StatusCode));
        var invalid = await Assert.ThrowsAsync<EViewApiException>(() => client.SetMachineAliasAsync(b, "sb", "Desk 1"));
        Assert.Equal(("alias_invalid", HttpStatusCode.BadRequest), (invalid.Code, invalid.StatusCode));

        // Setting an empty alias clears it: the response shows "", and the alias is free again
        // when b checks it.
        Assert.Equal("", (await client.SetMachineAliasAsync(a, "sa", "")).Alias);
        Assert.True((await client.CheckMachineAliasAsync(b, "sb", alias)).Available);
    }


    [Fact]
    public async Task SurveyIsSavedAnonymously()
    {
        // With null token and device the client has no session, and the saved survey carries
        // AccountId 0, which is how the test tells it was stored without an account.
        using var client = new api(null, null);
        string id = NewId();

        Assert.True((await client.SubmitSurveyAsync(1, 5, id)).Saved);
        Assert.Contains(fixture.Server.State.Surveys(), s => s.Survey.MachineId == id && s.Survey.Value1 == 5 && s.AccountId == 0);
    }
}

[Collection("Api")]
public class ApiAccountTests(ApiServerFixture fixture)
{
    [Fact]
    public async Task PasswordSignInValidatesAndLogoutRevokes()
    {
        using var client = new api();
        // A wrong password gives 401 as a thrown EViewApiException, not as a login result.
        var wrong = await Assert.ThrowsAsync<EViewApiException>(() => client.PasswordLoginAsync("user@example.test", "nope", "dev-1"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var login = await client.PasswordLoginAsync("user@example.test", "pw1", "dev-1");
        Assert.False(login.MfaRequired);
        client.SetSession(login.Token, login.DeviceId);
        var valid = await client.ValidateSessionAsync("user@example.test", login.User!.Id);
        Assert.Equal("user@example.test", valid.User!.Email);

        await client.LogoutAsync();
        // After LogoutAsync the same client with the same token gets 401, so the test expects the
        // session to be unusable after logout.
        var revoked = await Assert.ThrowsAsync<EViewApiException>(() => client.ValidateSessionAsync("user@example.test", login.User.Id));
        Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
    }

    [Fact]
    public async Task MfaAccountGetsChallengeThatOnlyItsCodeCompletes()
    {
        using var client = new api();
        var challenge = await client.PasswordLoginAsync("mfa@example.test", "pw2", "dev-2");
        Assert.True(challenge.MfaRequired);
        // A challenge carries MfaRequired and an empty Token, so a caller must check the flag
        // before using the token.
        Assert.Equal("", challenge.Token);

        string code = fixture.Server.State.MfaCode(challenge.MfaChallengeId)!;
        // The wrong code is the right one plus one, wrapped at 1,000,000 and padded to six digits:
        // 041234 becomes 041235 and 999999 becomes 000000, so it always differs yet keeps the
        // format.
        string wrongCode = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        await Assert.ThrowsAsync<EViewApiException>(() => client.VerifyMfaLoginAsync(challenge.MfaChallengeId, wrongCode, "dev-2"));
        // The correct code still completes the challenge after one wrong attempt.
        var login = await client.VerifyMfaLoginAsync(challenge.MfaChallengeId, code, "dev-2");
        Assert.Equal("mfa@example.test", login.User!.Email);
        Assert.NotEqual("", login.Token);
    }

    [Fact]
    public async Task MouseSpeedIsStoredClampedPerAccount()
    {
        using var client = await fixture.SignInAsync();

        // 300 is above the range, so the set call answers with MaxPercent and the get call reads
        // the same clamped value back, which shows the clamped value is what is stored.
        Assert.Equal(EViewMouseSpeed.MaxPercent, (await client.SetMouseSpeedAsync(300)).SpeedPercent);
        Assert.Equal(EViewMouseSpeed.MaxPercent, (await client.GetMouseSpeedAsync()).SpeedPercent);
    }

    [Fact]
    public async Task BootstrapEnsureGroupAndUpsertPeer()
    {
        using var client = await fixture.SignInAsync();
        // Group 1 named "All" is present for the signed-in account without being created in this
        // test.
        Assert.Contains((await client.GetBootstrapAsync()).Groups, g => g.Id == 1 && g.Name == "All");

        var auto = await client.EnsureGroupAsync("Auto");
        // EnsureGroupAsync returns the existing group for a name already used, so a second call
        // with "Auto" gives the same id.
        Assert.Equal(auto.Id, (await client.EnsureGroupAsync("Auto")).Id);
        string machineId = "peer-" + Guid.NewGuid().ToString("N");
        var added = await client.UpsertPeerAsync(new EViewApiPeerUpsertRequest { MachineId = machineId, OwnName = "Office", GroupId = auto.Id });
        // Passing PeerId updates that peer instead of adding one: the id stays the same and
        // bootstrap lists a single peer for the machine id, now named "Home".
        var renamed = await client.UpsertPeerAsync(new EViewApiPeerUpsertRequest { PeerId = added.Id, MachineId = machineId, OwnName = "Home", GroupId = auto.Id });

        Assert.Equal(added.Id, renamed.Id);
        var peer = Assert.Single((await client.GetBootstrapAsync()).Peers, p => p.MachineId == machineId);
        Assert.Equal(("Home", auto.Id), (peer.OwnName, peer.GroupId));
    }
}

[Collection("Api")]
public class ApiOperationalAndUpdateTests(ApiServerFixture fixture)
{
    [Fact]
    public async Task ReporterDropsDisallowedEventAndRetriesAllowedOneAnonymouslyAfter401()
    {
        string correlation = Guid.NewGuid().ToString("N");
        // The factory builds a client with a made-up token, so the send of the allowed event gets
        // 401 and the test expects the reporter to send it again without a session, which the stub
        // records as AccountId 0; "app.debug" is expected never to arrive.
        var reporter = new EViewOperationalReporter(() => new api("revoked-token", "dev-3"));
        reporter.Record(new EViewApiOperationalEventRequest { EventType = "app.debug", CorrelationId = correlation });
        reporter.Record(new EViewApiOperationalEventRequest { EventType = "app.login", CorrelationId = correlation });

        IReadOnlyList<(object Report, long AccountId)> mine = [];
        // Record returns before delivery, so the test polls the stub's reports up to 100 times
        // with 100 ms delays, about 10 s in all, keeping only reports with its own correlation id.
        for (int i = 0; i < 100 && mine.Count == 0; i++, await Task.Delay(100))
            mine = fixture.Server.State.OperationalReports().Where(r => (r.Report as EViewApiOperationalEventRequest)?.CorrelationId == correlation).ToList();

        var delivered = Assert.Single(mine);
        Assert.Equal("app.login", ((EViewApiOperationalEventRequest)delivered.Report).EventType);
        Assert.Equal(0, delivered.AccountId);
    }

}
