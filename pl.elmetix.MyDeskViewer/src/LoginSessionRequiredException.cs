/*
 * InvalidOperationException subtype carrying only a message, so callers can catch it separately.
 */
namespace pl.elmetix.MyDeskViewer;

internal sealed class LoginSessionRequiredException : InvalidOperationException
{
	public LoginSessionRequiredException(string message) : base(message)
	{
	}
}
