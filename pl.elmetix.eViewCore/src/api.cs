/*
 * A thin JSON client of the HTTP API. Every public method names a route and a body, then hands
 * both to SendAsync, which calls SendRawAsync and deserializes the reply. SendRawAsync builds each
 * request from the stored token and device id set by the constructor or SetSession, so a later
 * SetSession changes every call that follows. A non-success status becomes an EViewApiException.
 * Timeouts and transport failures come out of HttpClient unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Client of the product's HTTP API (base address: secData.eViewApiUrl). Every call is JSON; a
/// session call sends the token as a bearer and the device id beside it. A refused call throws
/// EViewApiException with the server's code and the HTTP status.
/// </summary>
public sealed class api : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive reading and numbers read from
    /// strings, both for request bodies and for replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HttpClient per api instance, released by Dispose.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read at every send in SendRawAsync, never cached per request.
    /// </summary>
    private string? _token;
    private string? _deviceId;

    /// <summary>
    /// No session: the sign-in routes need none, and no bearer or device header is sent.
    /// </summary>
    public api() : this(null, null)
    {
    }

    public api(string? token, string? deviceId)
    {
        // Routes are relative and resolve against this base. A call running past 30 s is cancelled
        // by HttpClient and raises TaskCanceledException, not EViewApiException.
        _http = new HttpClient { BaseAddress = new Uri(global::elmetix.secData.eViewApiUrl), Timeout = TimeSpan.FromSeconds(30) };
        SetSession(token, deviceId);
    }

    /// <summary>
    /// A token that is empty or only whitespace counts as no session, so no Authorization header is
    /// sent.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(_token);

    /// <summary>
    /// Either value may be null. A blank device id drops the X-Device-Id header, independent of the
    /// token.
    /// </summary>
    public void SetSession(string? token, string? deviceId)
    {
        _token = token;
        _deviceId = deviceId;
    }

    /// <summary>
    /// The anonymous body is serialized with camelCase keys, e.g. {"idToken":…,"deviceId":…}. The
    /// device id in the body is separate from the X-Device-Id header.
    /// </summary>
    public Task<EViewApiLoginResponse> GoogleLoginAsync(string idToken, string deviceId, CancellationToken ct = default) =>
        SendAsync<EViewApiLoginResponse>(HttpMethod.Post, "api/auth/google", new { IdToken = idToken, DeviceId = deviceId }, ct);

    public Task<EViewApiLoginResponse> MicrosoftLoginAsync(string accessToken, string deviceId, CancellationToken ct = default) =>
        SendAsync<EViewApiLoginResponse>(HttpMethod.Post, "api/auth/microsoft", new { AccessToken = accessToken, DeviceId = deviceId }, ct);

    public Task<EViewApiLoginResponse> PasswordLoginAsync(string email, string password, string deviceId, CancellationToken ct = default) =>
        SendAsync<EViewApiLoginResponse>(HttpMethod.Post, "api/auth/password", new { Email = email, Password = password, DeviceId = deviceId }, ct);

    public Task<EViewApiLoginResponse> VerifyMfaLoginAsync(string challengeId, string code, string deviceId, CancellationToken ct = default) =>
        SendAsync<EViewApiLoginResponse>(HttpMethod.Post, "api/auth/mfa", new { ChallengeId = challengeId, Code = code, DeviceId = deviceId }, ct);

    /// <summary>
    /// The reply is parsed as a JsonElement and dropped. The stored token stays set afterwards.
    /// </summary>
    public Task LogoutAsync(CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/auth/logout", null, ct);

    public Task<EViewApiSessionValidationResponse> ValidateSessionAsync(string email, long userId, CancellationToken ct = default) =>
        SendAsync<EViewApiSessionValidationResponse>(HttpMethod.Post, "api/auth/validate", new { Email = email, UserId = userId }, ct);

    /// <summary>
    /// Machine calls carry machineId and machineSecret in the body. A bearer is still added
    /// whenever a session is set.
    /// </summary>
    public Task<EViewApiMachineAccessPreferenceResponse> GetMachineAccessPreferenceAsync(string machineId, string machineSecret, CancellationToken ct = default) =>
        SendAsync<EViewApiMachineAccessPreferenceResponse>(HttpMethod.Post, "api/machine/access-preference/get", new { MachineId = machineId, MachineSecret = machineSecret }, ct);

    public Task<EViewApiMachineAccessPreferenceResponse> SetMachineAccessPreferenceAsync(string machineId, string machineSecret, bool allowWithoutPrompt, CancellationToken ct = default) =>
        SendAsync<EViewApiMachineAccessPreferenceResponse>(HttpMethod.Post, "api/machine/access-preference/set", new { MachineId = machineId, MachineSecret = machineSecret, AllowWithoutPrompt = allowWithoutPrompt }, ct);

    /// <summary>
    /// The alias and survey calls take no CancellationToken and send with default, so they can be
    /// stopped only by the 30 s timeout.
    /// </summary>
    public Task<EViewApiMachineAliasResponse> GetMachineAliasAsync(string machineId, string machineSecret) =>
        SendAsync<EViewApiMachineAliasResponse>(HttpMethod.Post, "api/machine/alias/get", new EViewApiMachineAliasRequest { MachineId = machineId, MachineSecret = machineSecret }, default);

    public Task<EViewApiMachineAliasResponse> CheckMachineAliasAsync(string machineId, string machineSecret, string alias) =>
        SendAsync<EViewApiMachineAliasResponse>(HttpMethod.Post, "api/machine/alias/check", new EViewApiMachineAliasRequest { MachineId = machineId, MachineSecret = machineSecret, Alias = alias }, default);

    /// <summary>An empty alias clears it.</summary>
    public Task<EViewApiMachineAliasResponse> SetMachineAliasAsync(string machineId, string machineSecret, string alias) =>
        SendAsync<EViewApiMachineAliasResponse>(HttpMethod.Post, "api/machine/alias/set", new EViewApiMachineAliasRequest { MachineId = machineId, MachineSecret = machineSecret, Alias = alias }, default);

    public Task<EViewApiFriendlyMachineIdResponse> GetFriendlyMachineIdAsync(EViewApiFriendlyMachineIdRequest request, CancellationToken ct = default) =>
        SendAsync<EViewApiFriendlyMachineIdResponse>(HttpMethod.Post, "api/machine/friendly-id", request, ct);

    public Task<EViewApiSurveyResponse> SubmitSurveyAsync(int survId, int value, string machineId) =>
        SendAsync<EViewApiSurveyResponse>(HttpMethod.Post, "api/survey", new EViewApiSurveyRequest { SurvId = survId, Value1 = value, MachineId = machineId }, default);

    /// <summary>
    /// Get and set share one route, told apart by GET or POST.
    /// </summary>
    public Task<EViewApiMouseSpeedResponse> GetMouseSpeedAsync(CancellationToken ct = default) =>
        SendAsync<EViewApiMouseSpeedResponse>(HttpMethod.Get, "api/account/mouse-speed", null, ct);

    public Task<EViewApiMouseSpeedResponse> SetMouseSpeedAsync(int speedPercent, CancellationToken ct = default) =>
        SendAsync<EViewApiMouseSpeedResponse>(HttpMethod.Post, "api/account/mouse-speed", new EViewApiMouseSpeedUpdateRequest { SpeedPercent = speedPercent }, ct);

    /// <summary>
    /// GET calls pass a null body, so the request has no content.
    /// </summary>
    public Task<EViewApiBootstrapResponse> GetBootstrapAsync(CancellationToken ct = default) =>
        SendAsync<EViewApiBootstrapResponse>(HttpMethod.Get, "api/account/bootstrap", null, ct);

    public Task<EViewApiGroupDto> EnsureGroupAsync(string name, CancellationToken ct = default) =>
        SendAsync<EViewApiGroupDto>(HttpMethod.Post, "api/account/groups", new { Name = name }, ct);

    public Task<EViewApiPeerDto> UpsertPeerAsync(EViewApiPeerUpsertRequest request, CancellationToken ct = default) =>
        SendAsync<EViewApiPeerDto>(HttpMethod.Post, "api/account/peers", request, ct);

    public Task<EViewApiOperationalResponse> ReportOperationalEventAsync(EViewApiOperationalEventRequest request, CancellationToken ct = default) =>
        SendAsync<EViewApiOperationalResponse>(HttpMethod.Post, "api/operational/event", request, ct);

    public Task<EViewApiOperationalResponse> ReportOperationalCrashAsync(EViewApiOperationalCrashRequest request, CancellationToken ct = default) =>
        SendAsync<EViewApiOperationalResponse>(HttpMethod.Post, "api/operational/crash", request, ct);

    /// <summary>
    /// Strings are escaped for the query and updateType is sent as its integer, e.g. appKind "a b"
    /// becomes appKind=a%20b.
    /// </summary>
    public Task<EViewApiUpdateManifestResponse> GetUpdateManifestAsync(string appKind, int updateType, string platform, CancellationToken ct = default) =>
        SendAsync<EViewApiUpdateManifestResponse>(HttpMethod.Get,
            $"api/update/manifest?appKind={Uri.EscapeDataString(appKind)}&updateType={updateType}&platform={Uri.EscapeDataString(platform)}", null, ct);

    public async Task<byte[]> DownloadUpdateFileAsync(long id, string sha256, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendRawAsync(HttpMethod.Get, $"api/update/file/{id}?sha256={Uri.EscapeDataString(sha256)}", null, ct);
        // The whole file is returned as one array held in memory.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public void Dispose() => _http.Dispose();

    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendRawAsync(method, route, body, ct);
        // The null-forgiving operator only quiets the compiler: a reply of JSON null still returns
        // null.
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        // The request is disposed once sent. A successful response is returned to the caller, who
        // must dispose it.
        using var request = new HttpRequestMessage(method, route);
        // Serialized by the body's runtime type with the Web options, so anonymous objects keep
        // all their members.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        if (HasSession) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
        if (!string.IsNullOrWhiteSpace(_deviceId)) request.Headers.Add("X-Device-Id", _deviceId);
        // Sent on every request, with or without a session.
        request.Headers.Add("X-App-Type", EViewAppType.Current);

        // By default HttpClient buffers the whole body before returning, so the later reads do not
        // wait on the network.
        HttpResponseMessage response = await _http.SendAsync(request, ct);
        // Any 2xx status goes back undisposed; SendAsync and DownloadUpdateFileAsync dispose it
        // with using.
        if (response.IsSuccessStatusCode) return response;

        // Fallbacks before the body is read: a 503 without JSON gives code "http_503" and the
        // reason phrase as message.
        string code = "http_" + (int)response.StatusCode, message = response.ReasonPhrase ?? code;
        try
        {
            using JsonDocument error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Keys are matched case-sensitively and only non-empty strings win. For example,
            // {"code":"some_code","error":"text"} replaces both fallbacks.
            if (error.RootElement.TryGetProperty("code", out JsonElement c) && c.GetString() is { Length: > 0 } serverCode) code = serverCode;
            if (error.RootElement.TryGetProperty("error", out JsonElement e) && e.GetString() is { Length: > 0 } serverMessage) message = serverMessage;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // No JSON error body: the status gives the code.
        }
        // The status is kept before disposing, because this failed response is not handed to any
        // caller.
        HttpStatusCode status = response.StatusCode;
        response.Dispose();
        throw new EViewApiException(code, message, status);
    }
}
