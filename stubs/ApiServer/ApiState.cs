// Stand-in for the product's HTTP API, not the real server: the in-memory state behind the routes
// of ApiServerApp. Every call really changes or reads this state; one lock guards all of it.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using pl.elmetix.eViewCore;

namespace MyDeskViewer.Stubs.ApiServer;

public sealed partial class ApiState
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);

    private readonly object _sync = new();
    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Challenge> _challenges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Machine> _machines = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(EViewApiSurveyRequest Survey, long AccountId)> _surveys = new();
    private readonly List<(object Report, long AccountId)> _operational = new();
    private int _nextFriendly;

    public ApiState(ApiServerOptions options)
    {
        Options = options;
        foreach (var (email, password, mfa) in options.Accounts)
        {
            _accounts.Add(new Account(_accounts.Count + 1, email, password, mfa));
        }
        Updates = new UpdateStore(options);
    }

    public ApiServerOptions Options { get; }
    public UpdateStore Updates { get; }

    /// <summary>The code of a pending MFA challenge (also printed to the console when issued).</summary>
    public string? MfaCode(string challengeId)
    {
        lock (_sync) return _challenges.TryGetValue(challengeId, out var c) ? c.Code : null;
    }

    /// <summary>Operational events and crash reports received, with the signed-in account id (0 = anonymous).</summary>
    public IReadOnlyList<(object Report, long AccountId)> OperationalReports()
    {
        lock (_sync) return _operational.ToList();
    }

    public IReadOnlyList<(EViewApiSurveyRequest Survey, long AccountId)> Surveys()
    {
        lock (_sync) return _surveys.ToList();
    }

    // ---- sign-in and sessions ----

    internal IResult PasswordLogin(string email, string password, string deviceId)
    {
        lock (_sync)
        {
            var account = _accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is null || account.Password != password)
                return Fail(401, "invalid_credentials", "Wrong email or password.");
            return SignIn(account, deviceId);
        }
    }

    internal IResult ExternalLogin(Dictionary<string, string> tokens, string? token, string deviceId)
    {
        lock (_sync)
        {
            var account = tokens.TryGetValue(token ?? "", out var email)
                ? _accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase))
                : null;
            return account is null ? Fail(401, "external_token_rejected", "The sign-in token was not accepted.") : SignIn(account, deviceId);
        }
    }

    internal IResult VerifyMfa(string challengeId, string code, string deviceId)
    {
        lock (_sync)
        {
            if (!_challenges.TryGetValue(challengeId ?? "", out var challenge) || challenge.ExpiresAtUtc < DateTime.UtcNow)
                return Fail(401, "mfa_challenge_expired", "The sign-in challenge is unknown or expired.");
            if (challenge.Code != code?.Trim())
                return Fail(401, "mfa_code_invalid", "Wrong code.");
            _challenges.Remove(challengeId!);
            return Results.Json(NewSession(challenge.Account, deviceId));
        }
    }

    internal IResult Logout(string? bearer)
    {
        lock (_sync)
        {
            if (SessionOf(bearer) is null) return Unauthorized();
            _sessions.Remove(bearer!);
            return Results.Json(new { ok = true });
        }
    }

    internal IResult Validate(string? bearer, string email, long userId)
    {
        lock (_sync)
        {
            var session = SessionOf(bearer);
            if (session is null) return Unauthorized();
            if (session.Account.Id != userId || !string.Equals(session.Account.Email, email, StringComparison.OrdinalIgnoreCase))
                return Fail(401, "session_mismatch", "The session belongs to another account.");
            return Results.Json(new EViewApiSessionValidationResponse { Ok = true, User = session.Account.Dto(), ExpiresAtUtc = session.ExpiresAtUtc });
        }
    }

    private IResult SignIn(Account account, string deviceId)
    {
        if (!account.Mfa) return Results.Json(NewSession(account, deviceId));
        var challenge = new Challenge(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), account,
            RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"), DateTime.UtcNow + ChallengeLifetime);
        _challenges[challenge.Id] = challenge;
        Console.WriteLine($"ApiServer: MFA code for {account.Email}: {challenge.Code} (challenge {challenge.Id})");
        return Results.Json(new EViewApiLoginResponse
        {
            Ok = true,
            MfaRequired = true,
            MfaChallengeId = challenge.Id,
            MfaChallengeExpiresAtUtc = challenge.ExpiresAtUtc
        });
    }

    private EViewApiLoginResponse NewSession(Account account, string deviceId)
    {
        var session = new Session(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), account, deviceId ?? "", DateTime.UtcNow + SessionLifetime);
        _sessions[session.Token] = session;
        return new EViewApiLoginResponse { Ok = true, Token = session.Token, DeviceId = session.DeviceId, ExpiresAtUtc = session.ExpiresAtUtc, User = account.Dto() };
    }

    private Session? SessionOf(string? bearer) =>
        bearer is { Length: > 0 } && _sessions.TryGetValue(bearer, out var s) && s.ExpiresAtUtc > DateTime.UtcNow ? s : null;

    // ---- machine: alias, access preference, friendly id ----

    internal IResult GetAlias(string machineId, string secret)
    {
        lock (_sync)
        {
            if (MachineOf(machineId, secret, out var machine) is { } refused) return refused;
            return Results.Json(new EViewApiMachineAliasResponse { Ok = true, Available = true, MachineId = machineId, Alias = machine.Alias });
        }
    }

    internal IResult CheckAlias(string machineId, string secret, string alias)
    {
        lock (_sync)
        {
            if (MachineOf(machineId, secret, out _) is { } refused) return refused;
            if (!AliasRule().IsMatch(alias ?? "")) return AliasInvalid();
            bool taken = AliasHolder(alias!, machineId) is not null;
            return Results.Json(new EViewApiMachineAliasResponse { Ok = true, Available = !taken, Code = taken ? "alias_taken" : "", MachineId = machineId, Alias = alias! });
        }
    }

    /// <summary>An empty alias clears it.</summary>
    internal IResult SetAlias(string machineId, string secret, string alias)
    {
        lock (_sync)
        {
            if (MachineOf(machineId, secret, out var machine) is { } refused) return refused;
            alias ??= "";
            if (alias.Length > 0 && !AliasRule().IsMatch(alias)) return AliasInvalid();
            if (alias.Length > 0 && AliasHolder(alias, machineId) is not null)
                return Fail(409, "alias_taken", "Another machine holds this alias.");
            machine.Alias = alias;
            return Results.Json(new EViewApiMachineAliasResponse { Ok = true, Available = true, MachineId = machineId, Alias = alias });
        }
    }

    /// <summary>Reads the preference, or stores it first when allowWithoutPrompt has a value.</summary>
    internal IResult AccessPreference(string machineId, string secret, bool? allowWithoutPrompt)
    {
        lock (_sync)
        {
            if (MachineOf(machineId, secret, out var machine) is { } refused) return refused;
            if (allowWithoutPrompt is bool allow) machine.AllowWithoutPrompt = allow;
            return Results.Json(new EViewApiMachineAccessPreferenceResponse { Ok = true, AllowWithoutPrompt = machine.AllowWithoutPrompt });
        }
    }

    internal IResult FriendlyId(EViewApiFriendlyMachineIdRequest request)
    {
        lock (_sync)
        {
            if (MachineOf(request.MachineId, request.MachineSecret, out var machine) is { } refused) return refused;
            bool created = machine.FriendlyId.Length == 0;
            if (created) machine.FriendlyId = "desk" + ++_nextFriendly;
            return Results.Json(new EViewApiFriendlyMachineIdResponse
            {
                Ok = true, Created = created, MachineId = request.MachineId, FriendlyId = machine.FriendlyId, Language = request.Language
            });
        }
    }

    /// <summary>The first secret seen for a machine id is bound to it; another secret is refused.</summary>
    private IResult? MachineOf(string machineId, string secret, out Machine machine)
    {
        machine = null!;
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(secret))
            return Fail(400, "machine_id_required", "Machine id and secret are required.");
        if (!_machines.TryGetValue(machineId, out machine!))
            _machines[machineId] = machine = new Machine(secret);
        else if (machine.Secret != secret)
            return Fail(403, "machine_secret_rejected", "The machine secret does not match.");
        return null;
    }

    private string? AliasHolder(string alias, string machineId) =>
        _machines.FirstOrDefault(m => m.Value.Alias == alias && !string.Equals(m.Key, machineId, StringComparison.OrdinalIgnoreCase)).Key;

    [GeneratedRegex("^[a-z0-9]{3,32}$")]
    private static partial Regex AliasRule();

    private static IResult AliasInvalid() => Fail(400, "alias_invalid", "An alias is 3 to 32 characters a-z and 0-9.");

    // ---- account: survey, mouse speed, groups and peers ----

    internal IResult Survey(string? bearer, EViewApiSurveyRequest request)
    {
        lock (_sync)
        {
            _surveys.Add((request, SessionOf(bearer)?.Account.Id ?? 0));
            return Results.Json(new EViewApiSurveyResponse { Ok = true, Saved = true });
        }
    }

    /// <summary>Reads the speed, or stores it (clamped) first when speedPercent has a value.</summary>
    internal IResult MouseSpeed(string? bearer, int? speedPercent)
    {
        lock (_sync)
        {
            if (SessionOf(bearer) is not { } session) return Unauthorized();
            if (speedPercent is int speed) session.Account.MouseSpeed = EViewMouseSpeed.Normalize(speed);
            return Results.Json(new EViewApiMouseSpeedResponse { Ok = true, MachineId = session.DeviceId, SpeedPercent = session.Account.MouseSpeed });
        }
    }

    internal IResult Bootstrap(string? bearer)
    {
        lock (_sync)
        {
            if (SessionOf(bearer) is not { } session) return Unauthorized();
            var account = session.Account;
            return Results.Json(new EViewApiBootstrapResponse { Ok = true, Groups = account.Groups.ToList(), Peers = account.Peers.Select(p => p.Dto).ToList() });
        }
    }

    internal IResult EnsureGroup(string? bearer, string name)
    {
        lock (_sync)
        {
            if (SessionOf(bearer) is not { } session) return Unauthorized();
            if (string.IsNullOrWhiteSpace(name)) return Fail(400, "group_name_required", "A group needs a name.");
            return Results.Json(session.Account.EnsureGroup(name.Trim()));
        }
    }

    internal IResult UpsertPeer(string? bearer, EViewApiPeerUpsertRequest request)
    {
        lock (_sync)
        {
            if (SessionOf(bearer) is not { } session) return Unauthorized();
            var account = session.Account;
            if (string.IsNullOrWhiteSpace(request.MachineId)) return Fail(400, "machine_id_required", "A peer needs a machine id.");
            var peer = account.Peers.FirstOrDefault(p => p.Dto.Id == request.PeerId);
            if (request.PeerId > 0 && peer is null) return Fail(404, "peer_not_found", "No such peer in this account.");
            var group = account.Groups.FirstOrDefault(g => g.Id == request.GroupId)
                ?? (string.IsNullOrWhiteSpace(request.GroupName) ? account.Groups[0] : account.EnsureGroup(request.GroupName.Trim()));
            if (peer is null)
            {
                peer = new Peer { Dto = new EViewApiPeerDto { Id = account.Peers.Count == 0 ? 1 : account.Peers.Max(p => p.Dto.Id) + 1 } };
                account.Peers.Add(peer);
            }
            peer.Dto.MachineId = request.MachineId.Trim();
            peer.Dto.UserMachine = request.UserMachine ?? "";
            peer.Dto.OwnName = request.OwnName ?? "";
            peer.Dto.GroupId = group.Id;
            peer.Dto.Merge = request.Merge;
            peer.AccessPassword = request.AccessPassword ?? "";
            return Results.Json(peer.Dto);
        }
    }

    // ---- operational events and crash reports ----

    /// <summary>Anonymous reports are kept too; a bearer token that is not a live session gets 401.</summary>
    internal IResult Operational(string? bearer, object report)
    {
        lock (_sync)
        {
            var session = SessionOf(bearer);
            if (bearer is not null && session is null) return Unauthorized();
            _operational.Add((report, session?.Account.Id ?? 0));
            return Results.Json(new EViewApiOperationalResponse { Ok = true });
        }
    }

    internal static IResult Fail(int status, string code, string message) =>
        Results.Json(new { code, error = message }, statusCode: status);

    private static IResult Unauthorized() => Fail(401, "session_invalid", "The session is missing, expired or revoked.");

    private sealed class Account(long id, string email, string password, bool mfa)
    {
        public long Id { get; } = id;
        public string Email { get; } = email;
        public string Password { get; } = password;
        public bool Mfa { get; } = mfa;
        public int MouseSpeed { get; set; } = EViewMouseSpeed.DefaultPercent;
        public List<EViewApiGroupDto> Groups { get; } = new() { new EViewApiGroupDto { Id = 1, Name = "All" } };
        public List<Peer> Peers { get; } = new();

        public EViewApiUserDto Dto() => new() { Id = Id, Email = Email, DisplayName = Email.Split('@')[0] };

        public EViewApiGroupDto EnsureGroup(string name)
        {
            var group = Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            if (group is null) Groups.Add(group = new EViewApiGroupDto { Id = Groups.Max(g => g.Id) + 1, Name = name });
            return group;
        }
    }

    private sealed class Peer
    {
        public EViewApiPeerDto Dto { get; init; } = new();
        public string AccessPassword { get; set; } = "";
    }

    private sealed class Machine(string secret)
    {
        public string Secret { get; } = secret;
        public string Alias { get; set; } = "";
        public bool AllowWithoutPrompt { get; set; }
        public string FriendlyId { get; set; } = "";
    }

    private sealed record Session(string Token, Account Account, string DeviceId, DateTime ExpiresAtUtc);
    private sealed record Challenge(string Id, Account Account, string Code, DateTime ExpiresAtUtc);
}
