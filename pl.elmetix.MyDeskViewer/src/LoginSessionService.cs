/*
 * Signs the user in through one of four server calls, then writes the returned token, identity and
 * expiry to a per-user file encrypted with Windows DPAPI. Later it reads that file back to
 * restore, re-check, hand out or revoke the session. Every login path ends in
 * StoreAuthenticatedSessionAsync, which validates the returned user and saves the file. If saving
 * fails, it logs the server session out again. Restoring is serialized by a one-slot semaphore and
 * re-validates online on a schedule, rewriting the file with the server's expiry. Read paths that
 * find a damaged, mismatched or stale file delete it and throw LoginSessionRequiredException.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using elmetix;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// Native eView login/session client.
///
/// Login credentials are never stored locally.
/// The flow is:
/// 1. The user signs in to the eView authentication API.
/// 2. The API returns a session token plus identity/status data.
/// 3. The client stores only that server-issued session token locally.
/// </summary>
internal static class LoginSessionService
{
	/// <summary>
	/// Written into each saved record and compared on read; a file with any other value fails the
	/// structural check and is discarded, so changing this invalidates every existing saved
	/// session.
	/// </summary>
	private const int SessionVersion = 1;
	/// <summary>
	/// Source label passed to every elog.log call, giving "LoginSessionService.cs".
	/// </summary>
	private const string elogPrefix = nameof(LoginSessionService) + ".cs";
	/// <summary>
	/// When the saved expiry is this close or closer, restore validates online even if the last
	/// check was recent; for example, 20 hours left forces a check.
	/// </summary>
	private static readonly TimeSpan SessionRenewalThreshold = TimeSpan.FromHours(24);
	/// <summary>
	/// Maximum age of LastOnlineValidationUtc before restore asks the server again: a check 13
	/// hours ago triggers one, 11 hours ago does not unless the renewal threshold applies.
	/// </summary>
	private static readonly TimeSpan SessionValidationInterval = TimeSpan.FromHours(12);
	/// <summary>
	/// Admits one restore at a time, so concurrent restores cannot validate and rewrite the file in
	/// parallel; the login paths do not take it.
	/// </summary>
	private static readonly SemaphoreSlim SessionValidationLock = new(1, 1);
	/// <summary>
	/// The same options serve writing and reading; case-insensitive matching lets property names
	/// that differ only in casing still bind.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// The entropy below is not a secret. Its purpose is to bind the local session file
	/// to this application identity while using Windows DPAPI for protection.
	/// </summary>
	private static readonly byte[] AdditionalEntropy = SHA256.HashData(
		Encoding.UTF8.GetBytes("elmetix.pl|MyDeskViewer|session-v1"));

	/// <summary>
	/// Per-user local application data folder; it is created on each save and is not removed by
	/// DeleteLocalSession.
	/// </summary>
	private static string SessionDirectoryPath =>
		Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"elmetix.pl",
			"MyDeskViewer");

	/// <summary>
	/// A sibling file with a ".tmp" suffix exists only while SaveLocalSession is writing or after
	/// an interrupted write.
	/// </summary>
	private static string SessionFilePath =>
		Path.Combine(SessionDirectoryPath, "session.v1.dat");

	/// <summary>
	/// Exchanges a Google ID token for a server session. The stored DeviceId is the one the server
	/// echoes back, and it must equal CreateDeviceId() or the next read discards the file. When MFA
	/// is demanded nothing is stored; the exception carries the challenge ID and expiry for
	/// CompleteMfaSessionAsync.
	/// </summary>
	public static async Task<LoginSessionInfo> CreateGoogleSessionAsync(
		string googleIdToken,
		CancellationToken cancellationToken)
	{
		var deviceId = CreateDeviceId();

		using var apiClient = new api();

		var loginResponse = await apiClient.GoogleLoginAsync(
			googleIdToken,
			deviceId,
			cancellationToken);

		if (loginResponse.MfaRequired)
		{
			throw new MfaChallengeRequiredException(
				loginResponse.MfaChallengeId,
				loginResponse.MfaChallengeExpiresAtUtc);
		}

		return await StoreAuthenticatedSessionAsync(
			from: nameof(CreateGoogleSessionAsync),
			token: loginResponse.Token,
			deviceId: loginResponse.DeviceId,
			user: loginResponse.User,
			expiresAtUtcValue: loginResponse.ExpiresAtUtc,
			mfaSetupSuggested: loginResponse.MfaSetupSuggested,
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Same flow as the Google path, with a Microsoft access token as the credential.
	/// </summary>
	public static async Task<LoginSessionInfo> CreateMicrosoftSessionAsync(
		string accessToken,
		CancellationToken cancellationToken)
	{
		var deviceId = CreateDeviceId();

		using var apiClient = new api();

		var loginResponse = await apiClient.MicrosoftLoginAsync(
			accessToken,
			deviceId,
			cancellationToken);

		if (loginResponse.MfaRequired)
		{
			throw new MfaChallengeRequiredException(
				loginResponse.MfaChallengeId,
				loginResponse.MfaChallengeExpiresAtUtc);
		}

		return await StoreAuthenticatedSessionAsync(
			from: nameof(CreateMicrosoftSessionAsync),
			token: loginResponse.Token,
			deviceId: loginResponse.DeviceId,
			user: loginResponse.User,
			expiresAtUtcValue: loginResponse.ExpiresAtUtc,
			mfaSetupSuggested: loginResponse.MfaSetupSuggested,
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Same flow with email and password; both go only to the server call and never into the saved
	/// record.
	/// </summary>
	public static async Task<LoginSessionInfo> CreatePasswordSessionAsync(
		string email,
		string password,
		CancellationToken cancellationToken)
	{
		var deviceId = CreateDeviceId();

		using var apiClient = new api();

		var loginResponse = await apiClient.PasswordLoginAsync(
			email,
			password,
			deviceId,
			cancellationToken);

		if (loginResponse.MfaRequired)
		{
			throw new MfaChallengeRequiredException(
				loginResponse.MfaChallengeId,
				loginResponse.MfaChallengeExpiresAtUtc);
		}

		return await StoreAuthenticatedSessionAsync(
			from: nameof(CreatePasswordSessionAsync),
			token: loginResponse.Token,
			deviceId: loginResponse.DeviceId,
			user: loginResponse.User,
			expiresAtUtcValue: loginResponse.ExpiresAtUtc,
			mfaSetupSuggested: loginResponse.MfaSetupSuggested,
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Second step after MfaChallengeRequiredException, sending a freshly computed device ID. There
	/// is no MfaRequired check here, so the response goes straight to user validation and storage.
	/// </summary>
	public static async Task<LoginSessionInfo> CompleteMfaSessionAsync(
		string challengeId,
		string code,
		CancellationToken cancellationToken)
	{
		var deviceId = CreateDeviceId();

		using var apiClient = new api();

		var loginResponse = await apiClient.VerifyMfaLoginAsync(
			challengeId,
			code,
			deviceId,
			cancellationToken);

		return await StoreAuthenticatedSessionAsync(
			from: nameof(CompleteMfaSessionAsync),
			token: loginResponse.Token,
			deviceId: loginResponse.DeviceId,
			user: loginResponse.User,
			expiresAtUtcValue: loginResponse.ExpiresAtUtc,
			mfaSetupSuggested: loginResponse.MfaSetupSuggested,
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Shared tail of every login path. It rejects a missing user or blank email with
	/// InvalidOperationException before anything is written, and a blank display name falls back to
	/// the email. LastOnlineValidationUtc starts equal to the creation time, so the next restore
	/// skips the server unless 24 hours or less remain.
	/// </summary>
	private static async Task<LoginSessionInfo> StoreAuthenticatedSessionAsync(
		string from,
		string token,
		string deviceId,
		EViewApiUserDto? user,
		DateTime expiresAtUtcValue,
		bool mfaSetupSuggested,
		CancellationToken cancellationToken)
	{
		if (user is null)
		{
			throw new InvalidOperationException("The eView API returned no authenticated user.");
		}

		var email = user.Email?.Trim() ?? "";
		if (email.Length == 0)
		{
			throw new InvalidOperationException("The eView API returned an authenticated user without an email address.");
		}

		var displayName = string.IsNullOrWhiteSpace(user.DisplayName)
			? email
			: user.DisplayName.Trim();

		var now = DateTime.UtcNow;
		// Normalizes the Kind of the server expiry before it is saved and compared.
		var expiresAtUtc = AsUtc(expiresAtUtcValue);
		var storedSession = new StoredSession(
			Version: SessionVersion,
			Token: token,
			UserId: user.Id,
			Email: email,
			DisplayName: displayName,
			DeviceId: deviceId,
			CreatedAtUtc: now,
			ExpiresAtUtc: expiresAtUtc,
			LastOnlineValidationUtc: now);

		try
		{
			SaveLocalSession(storedSession);
		}
		catch
		{
			// Without this the freshly issued server session would be orphaned. It is logged out
			// with CancellationToken.None so a cancelled caller cannot skip the revocation, and
			// the original write exception is then rethrown.
			try
			{
				using var revokeClient = new api();
				revokeClient.SetSession(token, deviceId);
				await revokeClient.LogoutAsync(CancellationToken.None);
			}
			catch
			{
				// A failed revocation must not hide the original write failure.
			}

			throw;
		}

		// Only the first 12 characters of the device ID are logged; Math.Min avoids a range
		// exception for a shorter ID. The token itself is not logged.
		await LogAsync(
			from,
			$"Server-authenticated session created, userId={user.Id}, deviceId={deviceId[..Math.Min(12, deviceId.Length)]}, expiresAtUtc={expiresAtUtc:O}, mfaSetupSuggested={mfaSetupSuggested}.");

		// MfaSetupSuggested is reported only from a fresh login; restored sessions always return
		// false.
		return new LoginSessionInfo(
			UserId: user.Id,
			Email: email,
			DisplayName: displayName,
			ExpiresAtUtc: expiresAtUtc,
			RestoredFromLocalSession: false,
			MfaSetupSuggested: mfaSetupSuggested);
	}

	/// <summary>
	/// The file is removed before any network call, so local sign-out holds even if the server is
	/// unreachable or cancellation fires. A read failure leaves storedSession null, which skips
	/// revocation.
	/// </summary>
	public static async Task SignOutAsync(CancellationToken cancellationToken)
	{
		const string from = nameof(SignOutAsync);

		StoredSession? storedSession = null;

		try
		{
			storedSession = ReadLocalSession();
		}
		catch
		{
			// A damaged local session must still be removed on sign-out.
		}

		DeleteLocalSession();

		// Without a readable token there is nothing to revoke on the server.
		if (storedSession is null ||
			string.IsNullOrWhiteSpace(storedSession.Token))
		{
			return;
		}

		try
		{
			using var apiClient = new api();
			apiClient.SetSession(
				storedSession.Token,
				storedSession.DeviceId);

			await apiClient.LogoutAsync(cancellationToken);

			await LogAsync(
				from,
				$"Session revoked, userId={storedSession.UserId}.");
		}
		catch (Exception ex)
		{
			// Every failure, including cancellation, is logged rather than thrown, so sign-out
			// does not fail after the local file is gone.
			await LogAsync(
				from,
				"Local session was removed, but API revocation failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Maps known refusals to Invalid results: pending deletion, disabled account and HTTP 401. Any
	/// other exception, such as a network error or another status code, propagates, and the caller
	/// treats that as offline.
	/// </summary>
	private static async Task<OnlineValidationResult> ValidateSessionOnlineAsync(
		StoredSession storedSession,
		CancellationToken cancellationToken)
	{
		using var apiClient = new api();
		apiClient.SetSession(
			storedSession.Token,
			storedSession.DeviceId);

		try
		{
			var sessionResponse = await apiClient.ValidateSessionAsync(
				storedSession.Email,
				storedSession.UserId,
				cancellationToken);

			// A user ID of zero or below counts as a refusal, matching the UserId > 0 rule of the
			// structural check.
			if (!sessionResponse.Ok ||
				sessionResponse.User is null ||
				sessionResponse.User.Id <= 0)
			{
				return OnlineValidationResult.Invalid("The saved session could not be validated.");
			}

			// The server's expiry replaces the saved one; this is the only way a saved session is
			// renewed.
			return OnlineValidationResult.Valid(
				sessionResponse.User.Id,
				AsUtc(sessionResponse.ExpiresAtUtc));
		}
		catch (EViewApiException ex) when (
			string.Equals(ex.Code, "account_deletion_pending", StringComparison.OrdinalIgnoreCase))
		{
			return OnlineValidationResult.Invalid("This account is currently pending deletion.");
		}
		catch (EViewApiException ex) when (
			string.Equals(ex.Code, "account_disabled", StringComparison.OrdinalIgnoreCase))
		{
			return OnlineValidationResult.Invalid("This account is disabled.");
		}
		catch (EViewApiException ex) when (
			ex.StatusCode == HttpStatusCode.Unauthorized)
		{
			// Reached only when the error code matched neither filter above, so a 401 carrying one
			// of those codes gets the more specific reason.
			return OnlineValidationResult.Invalid(
				"The saved session is invalid, expired or revoked.");
		}
	}
	/// <summary>
	/// Restores the saved session at start. It is checked with the server once
	/// SessionValidationInterval has passed since the last check, or sooner when less than
	/// SessionRenewalThreshold is left; a valid answer carries the server's expiry, which renews
	/// the saved one. When the server cannot be reached the unexpired session is used offline
	/// (Offline = true); a session the server refuses is deleted and LoginSessionRequiredException
	/// is thrown.
	/// </summary>
	public static async Task<(LoginSessionInfo Session, bool Offline)> RestoreLocalSessionAsync(
		CancellationToken cancellationToken)
	{
		const string from = nameof(RestoreLocalSessionAsync);

		// If cancellation fires while waiting, the semaphore is not acquired and the finally block
		// is never entered, so no release occurs.
		await SessionValidationLock.WaitAsync(cancellationToken);
		try
		{
			// Deletes the file and throws LoginSessionRequiredException when it is missing,
			// unreadable or structurally invalid.
			var storedSession = ReadUsableLocalSessionOrThrow();
			var now = DateTime.UtcNow;
			// Expiry is checked locally before any network call, so an expired session cannot
			// reach the offline fallback below.
			if (storedSession.ExpiresAtUtc <= now)
			{
				DeleteLocalSession();
				throw new LoginSessionRequiredException(
					"The saved eView session has expired. Sign in again.");
			}

			var offline = false;
			// Example: last check 5 hours ago with 3 days left skips the server. Last check 5
			// hours ago with 10 hours left, or 12 hours ago with any time left, triggers it.
			if (now - storedSession.LastOnlineValidationUtc >= SessionValidationInterval ||
				storedSession.ExpiresAtUtc - now <= SessionRenewalThreshold)
			{
				OnlineValidationResult? validation = null;
				try
				{
					validation = await ValidateSessionOnlineAsync(storedSession, cancellationToken);
				}
				catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
				{
					// Only exceptions escaping ValidateSessionOnlineAsync land here, meaning the
					// server gave no verdict. When cancellation was requested the filter lets the
					// exception propagate instead of falling back offline.
					offline = true;
					await LogAsync(from, "Session could not be validated online, using it offline: " + ex.Message);
				}

				// An explicit refusal deletes the file. In the offline case the file and its
				// LastOnlineValidationUtc stay unchanged, so the next restore tries the server
				// again.
				if (validation is { IsValid: false })
				{
					DeleteLocalSession();
					await LogAsync(from, "Saved session refused: " + validation.Reason);
					throw new LoginSessionRequiredException(validation.Reason);
				}

				if (validation is not null)
				{
					// User ID and expiry come from the server, and the check time is reset,
					// restarting the 12-hour interval.
					storedSession = storedSession with
					{
						UserId = validation.UserId,
						ExpiresAtUtc = validation.ExpiresAtUtc,
						LastOnlineValidationUtc = now
					};
					// A write failure here propagates to the caller even though the server
					// accepted the session.
					SaveLocalSession(storedSession);
				}
			}

			await LogAsync(
				from,
				$"Saved session restored, userId={storedSession.UserId}, offline={offline}, expiresAtUtc={storedSession.ExpiresAtUtc:O}.");

			// MfaSetupSuggested is always false here because the saved record does not keep it.
			return (new LoginSessionInfo(
				UserId: storedSession.UserId,
				Email: storedSession.Email,
				DisplayName: storedSession.DisplayName,
				ExpiresAtUtc: storedSession.ExpiresAtUtc,
				RestoredFromLocalSession: true,
				MfaSetupSuggested: false), offline);
		}
		finally
		{
			SessionValidationLock.Release();
		}
	}

	/// <summary>
	/// Runs the restore step first, so the relay gets a session that is re-checked on the same
	/// schedule as at start.
	/// </summary>
	public static async Task<ControlSessionCredentials> GetControlSessionCredentialsAsync(
		CancellationToken cancellationToken)
	{
		await RestoreLocalSessionAsync(cancellationToken);
		// Reads the file again after restore may have rewritten it, so the credentials carry any
		// user ID the server returned.
		return GetControlSessionCredentials();
	}

	/// <summary>
	/// Returns a client bound to the saved token and device ID without any expiry or online check;
	/// the caller owns the returned disposable client.
	/// </summary>
	public static api CreateAuthenticatedApi()
	{
		var storedSession = ReadUsableLocalSessionOrThrow();
		var apiClient = new api();

		apiClient.SetSession(
			storedSession.Token,
			storedSession.DeviceId);

		return apiClient;
	}

	/// <summary>
	/// Synchronous variant with no expiry or online check; only the structural check applies.
	/// </summary>
	public static ControlSessionCredentials GetControlSessionCredentials()
	{
		var storedSession = ReadUsableLocalSessionOrThrow();

		return new ControlSessionCredentials(
			Token: storedSession.Token,
			DeviceId: storedSession.DeviceId,
			UserId: storedSession.UserId);
	}

	/// <summary>
	/// Non-throwing probe: unlike ReadUsableLocalSessionOrThrow it never deletes the file, and any
	/// read or decryption error yields false.
	/// </summary>
	public static bool HasNonExpiredLocalSession()
	{
		try
		{
			var storedSession = ReadLocalSession();
			if (storedSession is null)
			{
				return false;
			}

			if (!IsStoredSessionStructurallyValid(storedSession))
			{
				return false;
			}

			return storedSession.ExpiresAtUtc > DateTime.UtcNow;
		}
		catch
		{
			return false;
		}
	}

	public static void ForgetLocalSession()
	{
		DeleteLocalSession();
	}

	/// <summary>
	/// Separates a file that cannot be read or decrypted ("damaged") from one that is absent or
	/// structurally invalid; both cases delete the file before throwing.
	/// </summary>
	private static StoredSession ReadUsableLocalSessionOrThrow()
	{
		StoredSession? storedSession;

		try
		{
			storedSession = ReadLocalSession();
		}
		catch
		{
			DeleteLocalSession();
			throw new LoginSessionRequiredException(
				"The saved eView session is damaged. Sign in again.");
		}

		if (storedSession is null ||
			!IsStoredSessionStructurallyValid(storedSession))
		{
			DeleteLocalSession();
			throw new LoginSessionRequiredException(
				"No usable eView session is available. Sign in again.");
		}

		return storedSession;
	}

	/// <summary>
	/// Encrypts the JSON for the current Windows user with the fixed entropy, writes it to the temp
	/// file, then moves it over the real file. The real file is therefore replaced in one move
	/// rather than rewritten in place.
	/// </summary>
	private static void SaveLocalSession(StoredSession storedSession)
	{
		Directory.CreateDirectory(SessionDirectoryPath);

		var json = JsonSerializer.SerializeToUtf8Bytes(storedSession, JsonOptions);
		var protectedData = ProtectedData.Protect(
			json,
			AdditionalEntropy,
			DataProtectionScope.CurrentUser);

		var tempFilePath = SessionFilePath + ".tmp";
		File.WriteAllBytes(tempFilePath, protectedData);
		File.Move(tempFilePath, SessionFilePath, overwrite: true);
	}

	/// <summary>
	/// Returns null when no file exists or the JSON is a literal null. A decryption failure, such
	/// as from another Windows user or different entropy, throws, and so does malformed JSON.
	/// </summary>
	private static StoredSession? ReadLocalSession()
	{
		if (!File.Exists(SessionFilePath))
		{
			return null;
		}

		var protectedData = File.ReadAllBytes(SessionFilePath);
		var json = ProtectedData.Unprotect(
			protectedData,
			AdditionalEntropy,
			DataProtectionScope.CurrentUser);

		return JsonSerializer.Deserialize<StoredSession>(json, JsonOptions);
	}

	/// <summary>
	/// Also removes a temp file left by an interrupted save; every error is swallowed.
	/// </summary>
	private static void DeleteLocalSession()
	{
		try
		{
			if (File.Exists(SessionFilePath))
			{
				File.Delete(SessionFilePath);
			}

			var tempFilePath = SessionFilePath + ".tmp";
			if (File.Exists(tempFilePath))
			{
				File.Delete(tempFilePath);
			}
		}
		catch
		{
			// Session cleanup should not prevent the application from starting.
		}
	}

	/// <summary>
	/// Rejects a record whose version differs, whose user ID is not positive, or whose token, email
	/// or device ID is blank. It also rejects one whose expiry is not after its creation time, or
	/// whose device ID differs from the one computed now. That last rule means renaming the
	/// machine, domain or Windows user invalidates the saved session.
	/// </summary>
	private static bool IsStoredSessionStructurallyValid(StoredSession storedSession)
	{
		return storedSession.Version == SessionVersion &&
			   storedSession.UserId > 0 &&
			   !string.IsNullOrWhiteSpace(storedSession.Token) &&
			   !string.IsNullOrWhiteSpace(storedSession.Email) &&
			   !string.IsNullOrWhiteSpace(storedSession.DeviceId) &&
			   storedSession.ExpiresAtUtc > storedSession.CreatedAtUtc &&
			   string.Equals(
				   storedSession.DeviceId,
				   CreateDeviceId(),
				   StringComparison.Ordinal);
	}

	private static string CreateDeviceId()
	{
		// This is a pseudonymous stable device identifier, not a hardware identifier.
		var value = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.UserName}";
		// Lowercase hex of a SHA-256 hash gives 64 characters; the same machine, domain and user
		// names always give the same ID.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
	}

	private static DateTime AsUtc(DateTime value)
	{
		// Relabels without time-zone conversion: a Local value of 10:00 becomes 10:00 UTC.
		return value.Kind == DateTimeKind.Utc
			? value
			: DateTime.SpecifyKind(value, DateTimeKind.Utc);
	}

	private static async Task LogAsync(string from, string message)
	{
		try
		{
			// Callers await this after the real work, so swallowing here keeps a logging fault
			// from turning a completed login, restore or sign-out into a failure.
			await elog.log(
				elogPrefix,
				from,
				message,
				inputFromDebug: false,
				inputFromMethod: nameof(LogAsync));
		}
		catch
		{
			// Logging must never affect authentication.
		}
	}

	/// <summary>
	/// Shape of the encrypted JSON. CreatedAtUtc is set once at login; UserId, ExpiresAtUtc and
	/// LastOnlineValidationUtc change on each successful online check.
	/// </summary>
	private sealed record StoredSession(
		int Version,
		string Token,
		long UserId,
		string Email,
		string DisplayName,
		string DeviceId,
		DateTime CreatedAtUtc,
		DateTime ExpiresAtUtc,
		DateTime LastOnlineValidationUtc);

	/// <summary>
	/// Outcome of an online check that reached a verdict. Invalid carries only a reason, with zero
	/// ID and DateTime.MinValue, which restore never reads.
	/// </summary>
	private sealed record OnlineValidationResult(
		bool IsValid,
		long UserId,
		DateTime ExpiresAtUtc,
		string Reason)
	{
		public static OnlineValidationResult Valid(
			long userId,
			DateTime expiresAtUtc) =>
			new(
				IsValid: true,
				UserId: userId,
				ExpiresAtUtc: expiresAtUtc,
				Reason: "");

		public static OnlineValidationResult Invalid(string reason) =>
			new(
				IsValid: false,
				UserId: 0,
				ExpiresAtUtc: DateTime.MinValue,
				Reason: reason);
	}
}
