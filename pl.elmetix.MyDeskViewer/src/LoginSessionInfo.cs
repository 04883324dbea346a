namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The signed-in account as LoginSessionService returns it after a sign-in or a restore.
/// </summary>
internal sealed record LoginSessionInfo(
	long UserId,
	string Email,
	string DisplayName,
	DateTime ExpiresAtUtc,
	bool RestoredFromLocalSession,
	bool MfaSetupSuggested);

/// <summary>
/// What the relay's AUTH line needs from the saved session.
/// </summary>
internal sealed record ControlSessionCredentials(
	string Token,
	string DeviceId,
	long UserId);
