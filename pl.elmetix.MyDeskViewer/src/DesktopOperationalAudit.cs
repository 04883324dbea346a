/*
 * Sends operational events and a single fatal crash report through one shared reporter, whose
 * client comes from CreateClient. Event drops any type the policy rejects and otherwise adds the
 * current machine, login name, version and "windows" platform. Crash builds a hashed signature of
 * the failure and waits at most three seconds for an immediate report.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

internal static class DesktopOperationalAudit
{
    private static readonly EViewOperationalReporter Reporter = new(CreateClient);
    private static int _fatalCrashReported;

    /// <summary>
    /// Uses the signed-in session only when the running App is authenticated and online. In any
    /// other case, or if creating the session throws, it returns an api built with null arguments.
    /// </summary>
    private static api CreateClient()
    {
        try
        {
            // Use the authenticated device session whenever it exists.
            return System.Windows.Application.Current is App app &&
                app.IsAuthenticated &&
                !app.AuthenticatedOffline
                ? LoginSessionService.CreateAuthenticatedApi()
                : new api(null, null);
        }
        catch (Exception)
        {
            return new api(null, null);
        }
    }

    /// <summary>
    /// Falls back to "0" when there is no entry assembly or no version.
    /// </summary>
    private static string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";

    public static void Event(string type, string outcome, string reason = "", string targetMachineId = "", string targetLocalUser = "", string correlationId = "")
    {
        if (!EViewOperationalEventPolicy.IsAllowed(type))
        {
            return;
        }

        Reporter.Record(new EViewApiOperationalEventRequest
        {
            EventType = type,
            Outcome = outcome,
            ReasonCode = reason,
            MachineId = DeviceUserIdentity.CurrentMachineId(),
            LocalUser = DeviceUserIdentity.CurrentLoginName(),
            TargetMachineId = targetMachineId,
            TargetLocalUser = targetLocalUser,
            CorrelationId = correlationId,
            ClientVersion = Version,
            Platform = "windows"
        });
    }

    public static void Crash(string component, Exception error, bool fatal = false)
    {
        // Non-fatal errors are ignored, and Interlocked.Exchange lets only the first fatal call
        // through per process, even across threads. The flag is set before sending, so a failed
        // send is not repeated.
        if (error is null || !fatal || Interlocked.Exchange(ref _fatalCrashReported, 1) != 0)
        {
            return;
        }

        // The signature covers the component, exception type, throwing method and HResult but not
        // the message, so repeats of one failure hash alike; an HResult of -1 appears as FFFFFFFF.
        var signatureSource = string.Join("|", component, error.GetType().FullName, error.TargetSite?.DeclaringType?.FullName, error.TargetSite?.Name, error.HResult.ToString("X8"));
        var signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signatureSource)));
        var request = new EViewApiOperationalCrashRequest
        {
            MachineId = DeviceUserIdentity.CurrentMachineId(),
            LocalUser = DeviceUserIdentity.CurrentLoginName(),
            ClientVersion = Version,
            Platform = "windows",
            Component = component,
            ExceptionType = error.GetType().Name,
            ExceptionSignature = signature,
            ErrorCode = "0x" + error.HResult.ToString("X8")
        };

        try
        {
            // A UI-thread fatal path must not wait for ordinary telemetry retries.
            // Report the explicit crash signal immediately with a short bound.
            _ = Task.Run(async () =>
            {
                // The body runs on the thread pool, so its await does not need a blocked UI thread
                // to resume, and the token bounds it to the same three seconds as the Wait.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await Reporter.ReportCrashImmediatelyAsync(request, timeout.Token);
            }).Wait(TimeSpan.FromSeconds(3));
        }
        catch (Exception)
        {
            // A crash reporter is best-effort and must not create a second failure
            // while the host process is already handling a fatal error.
        }
    }
}
