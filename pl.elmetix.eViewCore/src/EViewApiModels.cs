/*
 * Declares a machine-access response contract and fixed integer constants for one-time code login.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore;

public interface IEViewApiMachineAccessResponse
{
    bool Ok { get; }
    string Code { get; }
    string Error { get; }
}

public static class OneTimeCodeLoginPolicy
{
    public const int CodeLength = 6;
    public const int DisplaySeconds = 15;
    public const int CommunicationGraceSeconds = 3;
    public const int ApprovalSeconds = 30;
    public const int RedemptionSeconds = 10;
    /// <summary>
    /// Milliseconds, unlike the second-based constants above: 1000 is one second.
    /// </summary>
    public const int PollIntervalMs = 1000;
}
