// Stand-in for the product's HTTP API (every route that pl.elmetix.eViewCore/src/api.cs calls),
// not the real server. It binds to 127.0.0.1 only and keeps all state in memory (ApiState).
//
// Options:
//   --port <n>                     port on 127.0.0.1 (default 5080; 0 picks a free one)
//   --account <email:password[:mfa]>  an account that can sign in (repeatable; without any, the
//                                  defaults demo@example.test:demo and mfa@example.test:demo:mfa)
//   --google-token <token=email>   a Google id token that signs in that account (repeatable)
//   --microsoft-token <token=email> a Microsoft access token that signs in that account (repeatable)
//   --update-files <dir>           update files, laid out <dir>/<appKind>/<platform>/<updateType>/<version>/<fileName>
//   --update-public-key <path>     where the update signing public key (PEM) is written
//                                  (default <temp>/MyDeskViewerApiServer/update-public.pem)
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using pl.elmetix.eViewCore;

namespace MyDeskViewer.Stubs.ApiServer;

public sealed class ApiServerOptions
{
    public int Port { get; set; } = 5080;
    public List<(string Email, string Password, bool Mfa)> Accounts { get; } = new();
    public Dictionary<string, string> GoogleTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> MicrosoftTokens { get; } = new(StringComparer.Ordinal);
    public string UpdateFilesDir { get; set; } = "";
    public string UpdatePublicKeyPath { get; set; } = Path.Combine(Path.GetTempPath(), "MyDeskViewerApiServer", "update-public.pem");

    public static ApiServerOptions Parse(string[] args)
    {
        var options = new ApiServerOptions();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(value); break;
                case "--account":
                    string[] parts = value.Split(':');
                    bool mfa = parts.Length > 2 && parts[^1] == "mfa";
                    options.Accounts.Add((parts[0], string.Join(':', parts[1..(mfa ? ^1 : ^0)]), mfa));
                    break;
                case "--google-token": AddToken(options.GoogleTokens, value); break;
                case "--microsoft-token": AddToken(options.MicrosoftTokens, value); break;
                case "--update-files": options.UpdateFilesDir = value; break;
                case "--update-public-key": options.UpdatePublicKeyPath = value; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        if (options.Accounts.Count == 0)
        {
            options.Accounts.Add(("demo@example.test", "demo", false));
            options.Accounts.Add(("mfa@example.test", "demo", true));
        }
        return options;
    }

    private static void AddToken(Dictionary<string, string> tokens, string value)
    {
        int at = value.IndexOf('=');
        tokens[value[..at]] = value[(at + 1)..];
    }
}

public sealed class ApiServerApp : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ApiServerApp(WebApplication app, ApiState state, string baseUrl)
    {
        _app = app;
        State = state;
        BaseUrl = baseUrl;
    }

    /// <summary>Base address with a trailing slash, e.g. http://127.0.0.1:5080/.</summary>
    public string BaseUrl { get; }
    public ApiState State { get; }

    public static async Task<ApiServerApp> StartAsync(string[] args)
    {
        var options = ApiServerOptions.Parse(args);
        var state = new ApiState(options);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        var app = builder.Build();
        Map(app, state);
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Console.WriteLine($"ApiServer (stand-in for the product's HTTP API) listening on {address}; update public key: {options.UpdatePublicKeyPath}");
        return new ApiServerApp(app, state, address.TrimEnd('/') + "/");
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static void Map(WebApplication app, ApiState s)
    {
        app.MapPost("api/auth/password", (PasswordLogin r) => s.PasswordLogin(r.Email, r.Password, r.DeviceId));
        app.MapPost("api/auth/google", (ExternalLogin r) => s.ExternalLogin(s.Options.GoogleTokens, r.IdToken, r.DeviceId));
        app.MapPost("api/auth/microsoft", (ExternalLogin r) => s.ExternalLogin(s.Options.MicrosoftTokens, r.AccessToken, r.DeviceId));
        app.MapPost("api/auth/mfa", (MfaLogin r) => s.VerifyMfa(r.ChallengeId, r.Code, r.DeviceId));
        app.MapPost("api/auth/logout", (HttpContext c) => s.Logout(Bearer(c)));
        app.MapPost("api/auth/validate", (HttpContext c, SessionCheck r) => s.Validate(Bearer(c), r.Email, r.UserId));

        app.MapPost("api/machine/access-preference/get", (AccessPreference r) => s.AccessPreference(r.MachineId, r.MachineSecret, null));
        app.MapPost("api/machine/access-preference/set", (AccessPreference r) => s.AccessPreference(r.MachineId, r.MachineSecret, r.AllowWithoutPrompt));
        app.MapPost("api/machine/alias/get", (EViewApiMachineAliasRequest r) => s.GetAlias(r.MachineId, r.MachineSecret));
        app.MapPost("api/machine/alias/check", (EViewApiMachineAliasRequest r) => s.CheckAlias(r.MachineId, r.MachineSecret, r.Alias));
        app.MapPost("api/machine/alias/set", (EViewApiMachineAliasRequest r) => s.SetAlias(r.MachineId, r.MachineSecret, r.Alias));
        app.MapPost("api/machine/friendly-id", (EViewApiFriendlyMachineIdRequest r) => s.FriendlyId(r));

        app.MapPost("api/survey", (HttpContext c, EViewApiSurveyRequest r) => s.Survey(Bearer(c), r));
        app.MapGet("api/account/mouse-speed", (HttpContext c) => s.MouseSpeed(Bearer(c), null));
        app.MapPost("api/account/mouse-speed", (HttpContext c, EViewApiMouseSpeedUpdateRequest r) => s.MouseSpeed(Bearer(c), r.SpeedPercent));
        app.MapGet("api/account/bootstrap", (HttpContext c) => s.Bootstrap(Bearer(c)));
        app.MapPost("api/account/groups", (HttpContext c, GroupRequest r) => s.EnsureGroup(Bearer(c), r.Name));
        app.MapPost("api/account/peers", (HttpContext c, EViewApiPeerUpsertRequest r) => s.UpsertPeer(Bearer(c), r));

        app.MapPost("api/operational/event", (HttpContext c, EViewApiOperationalEventRequest r) => s.Operational(Bearer(c), r));
        app.MapPost("api/operational/crash", (HttpContext c, EViewApiOperationalCrashRequest r) => s.Operational(Bearer(c), r));

        app.MapGet("api/update/manifest", (string? appKind, int? updateType, string? platform) => s.Updates.Manifest(appKind ?? "", updateType ?? 0, platform ?? ""));
        app.MapGet("api/update/file/{id:long}", (long id, string? sha256) => s.Updates.File(id, sha256 ?? ""));
    }

    /// <summary>The bearer token, "" without one, null for no Authorization header at all.</summary>
    private static string? Bearer(HttpContext c)
    {
        string header = c.Request.Headers.Authorization.ToString();
        if (header.Length == 0) return null;
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    }

    internal sealed record PasswordLogin(string Email, string Password, string DeviceId);
    internal sealed record ExternalLogin(string? IdToken, string? AccessToken, string DeviceId);
    internal sealed record MfaLogin(string ChallengeId, string Code, string DeviceId);
    internal sealed record SessionCheck(string Email, long UserId);
    internal sealed record AccessPreference(string MachineId, string MachineSecret, bool AllowWithoutPrompt);
    internal sealed record GroupRequest(string Name);
}
