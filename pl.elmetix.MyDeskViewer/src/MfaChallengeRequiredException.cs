namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The server wants a second factor: the challenge id goes to CompleteMfaSessionAsync with the
/// user's code before ExpiresAtUtc.
/// </summary>
internal sealed class MfaChallengeRequiredException : Exception
{
	public MfaChallengeRequiredException(string challengeId, DateTime expiresAtUtc)
		: base("A verification code is required to finish signing in.")
	{
		ChallengeId = challengeId;
		ExpiresAtUtc = expiresAtUtc;
	}

	public string ChallengeId { get; }
	public DateTime ExpiresAtUtc { get; }
}
