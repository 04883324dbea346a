/*
 * Runs as a hosted background service that keeps one sender process running in the interactive
 * console session and checks for updates on a schedule. ExecuteAsync prepares directories,
 * subscribes to session-switch events and logs the environment. StartServiceLogicAsync then
 * refuses to run as a duplicate, picks the connection address, kills leftover MyDeskViewer
 * processes and starts the watchdog and update loops on a linked cancellation source. The
 * session-switch handler shares three Interlocked fields with the watchdog loop: the requested
 * desktop mode, a restart flag and a switch timestamp. When the host stops, the finally block
 * cancels both loops and unsubscribes the handler.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using pl.elmetix.eViewCore;
using pl.elmetix.eViewSafe;
using System.Diagnostics;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using elmetix;

namespace pl.elmetix.MyDeskViewerSvc;

/// <summary>
/// Chooses which desktop the sender is launched into. The value is stored as an int in
/// requestedDesktopMode so it can be swapped atomically, and any int outside these members is read
/// back as Auto.
/// </summary>
public enum InteractiveDesktopMode
{
    Auto = 0,
    Winlogon = 1,
    Default = 2
}

public sealed class Worker : BackgroundService
{
    private readonly WorkerSettings settings;
    private CancellationTokenSource? appCts;

    /// <summary>
    /// int.MinValue means no PID has been logged yet, so the first sender PID found always counts
    /// as new and gets logged.
    /// </summary>
    private int lastLoggedSenderPid = int.MinValue;
    /// <summary>
    /// Description of the launch target used for the last launch or log. Resetting it to empty
    /// makes it differ from any non-empty target description, so the watchdog treats the target as
    /// changed.
    /// </summary>
    private string lastLaunchTarget = "";
    /// <summary>
    /// 1 means a restart is pending and 0 means none. It starts at 1, so the watchdog's first pass
    /// kills every matching sender and launches a fresh one.
    /// </summary>
    private int forceSenderRestart = 1;
    /// <summary>
    /// Written by the session-switch handler on the SystemEvents thread and read by the watchdog
    /// loop, which is why it is an int accessed through Interlocked.
    /// </summary>
    private int requestedDesktopMode = (int)InteractiveDesktopMode.Auto;
    /// <summary>
    /// Environment.TickCount64 at the last session switch, where 0 means no switch yet. It is read
    /// with Interlocked.Read so the 64-bit value is never torn.
    /// </summary>
    private long lastSessionSwitchTick;
    private const InteractiveDesktopMode StartupDesktopMode = InteractiveDesktopMode.Auto;
    /// <summary>
    /// While less than 1200 ms have passed since the last switch, the watchdog polls every 250 ms
    /// instead of acting. A burst of events, such as a lock followed by a disconnect, therefore
    /// produces a single restart.
    /// </summary>
    private const int SessionSwitchDebounceMs = 1200;
    /// <summary>
    /// Pause between killing the old senders and launching the new one.
    /// </summary>
    private const int SenderRestartDelayMs = 900;

    /// <summary>
    /// Update schedule: the first check runs 2 minutes after start and then hourly. It retries
    /// after 10 minutes when blocked by an active session and after 15 minutes when the check
    /// fails.
    /// </summary>
    private static readonly TimeSpan UpdateInitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan UpdateRegularInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan UpdateBlockedRetryInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan UpdateErrorRetryInterval = TimeSpan.FromMinutes(15);
    private static readonly string elogPrefix = "Worker.cs";

    public Worker(WorkerSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// sessionSwitchRegistered lets the finally block unsubscribe only if the subscription actually
    /// happened. Cancellation, errors and a duplicate-instance early return all end in that same
    /// finally block.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        bool sessionSwitchRegistered = false;
        Program.DebugFileLog("ExecuteAsync", "ENTER ExecuteAsync");

        try
        {
            Program.DebugFileLog("ExecuteAsync", "Creating WorkingDirectory=" + settings.WorkingDirectory);
            Directory.CreateDirectory(settings.WorkingDirectory);
            Program.DebugFileLog("ExecuteAsync", "Creating CaptureDirectory=" + settings.CaptureDirectory);
            Directory.CreateDirectory(settings.CaptureDirectory);

            Program.DebugFileLog("ExecuteAsync", "Registering SystemEvents.SessionSwitch");
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            sessionSwitchRegistered = true;

            Program.DebugFileLog("ExecuteAsync", "Setting CurrentDirectory=" + AppContext.BaseDirectory);
            // Makes relative paths resolve against the executable's folder rather than the
            // directory the service host started in.
            Environment.CurrentDirectory = AppContext.BaseDirectory;

            await elog.log(elogPrefix, nameof(ExecuteAsync), "Worker.ExecuteAsync entered.");
            await elog.log(elogPrefix, nameof(ExecuteAsync), "ServiceName: " + settings.ServiceName);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "WorkingDirectory: " + settings.WorkingDirectory);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "CaptureDirectory: " + settings.CaptureDirectory);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "LogFilePath: " + settings.LogFilePath);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "AppContext.BaseDirectory: " + AppContext.BaseDirectory);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "Environment.CurrentDirectory: " + Environment.CurrentDirectory);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "User: " + GetCurrentUser());
            await elog.log(elogPrefix, nameof(ExecuteAsync), "ProcessId: " + Environment.ProcessId);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "Is64BitProcess: " + Environment.Is64BitProcess);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "OSVersion: " + Environment.OSVersion);

            // Returns once the background loops are started, or at once if another instance is
            // running. The loop below only keeps ExecuteAsync alive until the host stops. The
            // cancelled Task.Delay then throws TaskCanceledException, which the first catch
            // handles.
            await StartServiceLogicAsync(stoppingToken, nameof(StartServiceLogicAsync));

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(1000, stoppingToken);
            }
        }
        catch (TaskCanceledException tcx)
        {
            Program.DebugFileLog("ExecuteAsync", "ExecuteAsync canceled", tcx);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "Worker.ExecuteAsync canceled.");
        }
        catch (Exception ex)
        {
            Program.DebugFileLog("ExecuteAsync", "FATAL ExecuteAsync exception", ex);
            await elog.log(elogPrefix, nameof(ExecuteAsync), "Worker.ExecuteAsync fatal exception: " + ex);
        }
        finally
        {
            Program.DebugFileLog("ExecuteAsync", "ENTER finally");
            try
            {
                // Runs on every exit path. It cancels appCts, which stops both background loops.
                await StopServiceLogicAsync(nameof(StopServiceLogicAsync));
            }
            catch (Exception ex)
            {
                Program.DebugFileLog("ExecuteAsync", "StopServiceLogicAsync failed in finally", ex);
            }

            if (sessionSwitchRegistered)
            {
                try
                {
                    // SystemEvents is static and would otherwise keep this Worker reachable and
                    // keep invoking the handler after the service has stopped.
                    SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                    Program.DebugFileLog("ExecuteAsync", "SystemEvents.SessionSwitch unregistered");
                }
                catch (Exception ex)
                {
                    Program.DebugFileLog("ExecuteAsync", "SystemEvents.SessionSwitch unregister failed", ex);
                }
            }

            try
            {
                await elog.log(elogPrefix, nameof(ExecuteAsync), "Worker.ExecuteAsync stopped.");
            }
            catch (Exception ex)
            {
                Program.DebugFileLog("ExecuteAsync", "Final elog failed", ex);
            }

            Program.DebugFileLog("ExecuteAsync", "EXIT ExecuteAsync");
        }
    }

    /// <summary>
    /// Any exception is logged and swallowed. A failure part-way through therefore leaves
    /// ExecuteAsync idling with whichever loops had already been started.
    /// </summary>
    private async Task StartServiceLogicAsync(CancellationToken stoppingToken, [CallerMemberName] string from = "")
    {
        Program.DebugFileLog("StartServiceLogicAsync", "ENTER from=" + from);

        try
        {
            // Environment.ProcessPath can be null, so the configured service executable path is
            // the fallback.
            string currentProcessPath = Environment.ProcessPath ?? eSettings.locationServiceEXE;
            Program.DebugFileLog("StartServiceLogicAsync", "currentProcessPath=" + currentProcessPath);

            Program.DebugFileLog("StartServiceLogicAsync", "BEFORE IsAlreadyRunning");
            if (tools.IsAlreadyRunning(currentProcessPath, true))
            {
                Program.DebugFileLog("StartServiceLogicAsync", "Another instance is already running");
                await elog.log(elogPrefix, from, "Another instance is already running. currentProcessPath=" + currentProcessPath);
                // Returning here skips the loops entirely, and the service stays up doing nothing
                // until it is stopped.
                return;
            }
            Program.DebugFileLog("StartServiceLogicAsync", "AFTER IsAlreadyRunning - no duplicate");

            string deviceIdCache = tools.GetBestDeviceId(from);
            Program.DebugFileLog("StartServiceLogicAsync", "Stable machine ID cache ready: " + deviceIdCache);
            await elog.log(elogPrefix, from, "Stable machine ID cache ready: " + deviceIdCache);

            // The refresh is fire-and-forget so startup does not wait on the network. Exceptions
            // thrown inside it are not observed here.
            _ = Task.Run(async () =>
            {
                await tools.net.refreshServerIPasync(nameof(StartServiceLogicAsync));
                await elog.log(elogPrefix, from, "secData.serverIP: " + secData.serverIP);
            });

            Program.DebugFileLog("StartServiceLogicAsync", "BEFORE isNetworkELMETIXasync");
            bool isElmeTix = await tools.net.isNetworkELMETIXasync(nameof(StartServiceLogicAsync));
            Program.DebugFileLog("StartServiceLogicAsync", "AFTER isNetworkELMETIXasync result=" + isElmeTix);

            // The result of the network check selects which of the two tools addresses the UDP
            // sender connects to.
            UdpSenderQueued.connIP = isElmeTix
                ? tools.addrLogLocal
                : tools.addrExternal;

            Program.DebugFileLog("StartServiceLogicAsync", "UdpSenderQueued.connIP=" + UdpSenderQueued.connIP);

            Program.DebugFileLog("StartServiceLogicAsync", "BEFORE killProcessNameAsync MyDeskViewer");
            // Clears MyDeskViewer processes by name before the watchdog starts, so the watchdog
            // begins with no sender running.
            await tools.killProcessNameAsync("MyDeskViewer", nameof(StartServiceLogicAsync));
            Program.DebugFileLog("StartServiceLogicAsync", "AFTER killProcessNameAsync MyDeskViewer");

            tools.startedAt = DateTime.Now;
            tools.version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0";

            await elog.log(elogPrefix, from, "Started as service");
            await elog.log(elogPrefix, from, "UdpSenderQueued.connIP=" + UdpSenderQueued.connIP);
            await elog.log(elogPrefix, from, "tools.version=" + tools.version);

            Program.DebugFileLog("StartServiceLogicAsync", "BEFORE CreateLinkedTokenSource");
            // Cancelled either when the host's stoppingToken fires or when StopServiceLogicAsync
            // cancels it directly. It has to exist before the Task.Run lambdas below read
            // appCts.Token.
            appCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            Program.DebugFileLog("StartServiceLogicAsync", "AFTER CreateLinkedTokenSource");

            Program.DebugFileLog("StartServiceLogicAsync", "Starting SenderWatchdogLoopAsync");
            _ = Task.Run(() => SenderWatchdogLoopAsync(appCts.Token, nameof(SenderWatchdogLoopAsync)));
            await elog.log(elogPrefix, from, "Sender watchdog started");

            Program.DebugFileLog("StartServiceLogicAsync", "Starting UpdateCheckLoopAsync");
            _ = Task.Run(() => UpdateCheckLoopAsync(appCts.Token, nameof(UpdateCheckLoopAsync)));
            await elog.log(elogPrefix, from, $"Service update loop started. firstDelay={UpdateInitialDelay}, interval={UpdateRegularInterval}, preference={eViewUpdatePreference.PreferencePath}");

            Program.DebugFileLog("StartServiceLogicAsync", "EXIT success");
        }
        catch (Exception ex)
        {
            Program.DebugFileLog("StartServiceLogicAsync", "EXCEPTION", ex);

            try
            {
                await elog.log(elogPrefix, from, "StartServiceLogicAsync exception: " + ex);
            }
            catch (Exception ex2)
            {
                Program.DebugFileLog("StartServiceLogicAsync", "elog failed while logging exception", ex2);
            }
        }
    }

    /// <summary>
    /// Cancellation during the initial 2-minute wait exits quietly without running any check.
    /// </summary>
    private async Task UpdateCheckLoopAsync(CancellationToken ct, [CallerMemberName] string from = "")
    {
        Program.DebugFileLog("UpdateCheckLoopAsync", "ENTER from=" + from);
        await elog.log(elogPrefix, from, $"Hourly update checker waiting {UpdateInitialDelay}. appDir={eSettings.locationSenderDIR}, preference={eViewUpdatePreference.PreferencePath}");

        try
        {
            await Task.Delay(UpdateInitialDelay, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            // Each pass starts from the hourly interval, and the branches below shorten it when an
            // update is blocked or fails.
            TimeSpan nextDelay = UpdateRegularInterval;

            try
            {
                // No update is attempted while a remote session is active; the loop retries after
                // 10 minutes.
                if (eViewRemoteSessionState.IsAnyActive())
                {
                    nextDelay = UpdateBlockedRetryInterval;
                    await elog.log(elogPrefix, from, $"Hourly update skipped because a remote session is active. retry={nextDelay}");
                }
                else
                {
                    int updateType = eViewUpdatePreference.Read();
                    Program.DebugFileLog("UpdateCheckLoopAsync", $"BEFORE CheckAndApplyAsync updateType={updateType} ({eViewUpdatePreference.Name(updateType)})");

                    var result = await eViewUpdateManager.CheckAndApplyAsync(
                        eSettings.locationSenderDIR,
                        "MyDeskViewerSvc-hourly",
                        updateType,
                        null,
                        ct);

                    Program.DebugFileLog("UpdateCheckLoopAsync", $"AFTER CheckAndApplyAsync updateType={updateType}, status={result.Status}, updated={result.UpdatedCount}, errors={result.ErrorCount}");
                    await elog.log(elogPrefix, from, $"Hourly update result updateType={updateType} ({eViewUpdatePreference.Name(updateType)}), status={result.Status}, checked={result.CheckedCount}, updated={result.UpdatedCount}, skipped={result.SkippedCount}, deleted={result.DeletedCount}, errors={result.ErrorCount}, message={result.Message}");

                    // The launched apply script is expected to stop and restart the service. The
                    // loop parks until cancellation and then exits, so no further check can start
                    // while the update is being applied.
                    if (result.Status == eViewUpdateStatus.ApplyStarted)
                    {
                        await elog.log(elogPrefix, from, "Apply script launched: " + result.ApplyScriptPath + ". Waiting for the script to stop and restart the service.");
                        try
                        {
                            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        break;
                    }
                    else if (result.Status == eViewUpdateStatus.RemoteSessionActive || result.Status == eViewUpdateStatus.LocalConsoleSessionActive)
                    {
                        nextDelay = UpdateBlockedRetryInterval;
                    }
                    else if (result.Status == eViewUpdateStatus.Failed)
                    {
                        nextDelay = UpdateErrorRetryInterval;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Program.DebugFileLog("UpdateCheckLoopAsync", "Loop exception", ex);
                nextDelay = UpdateErrorRetryInterval;
                await elog.log(elogPrefix, from, $"Hourly update checker error: {ex}");
            }

            try
            {
                await Task.Delay(nextDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Each pass runs these steps in order: wait out the session-switch debounce, resolve the
    /// launch target, kill and relaunch on request or target change, then start or log the sender
    /// in the target session. The loop sleeps 2.5 s between passes.
    /// </summary>
    private async Task SenderWatchdogLoopAsync(CancellationToken ct, [CallerMemberName] string from = "")
    {
        Program.DebugFileLog("SenderWatchdogLoopAsync", "ENTER from=" + from);
        await elog.log(elogPrefix, from, "Sender watchdog v5 - session switch hard restart + desktop aware launcher");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Example: with a switch at tick 10000 and the current tick at 10500, elapsed is
                // 500, below 1200, so the pass waits 250 ms and checks again. From tick 11200
                // onward it proceeds. The elapsedMs >= 0 check ignores a timestamp that lies in
                // the future.
                long lastSwitch = Interlocked.Read(ref lastSessionSwitchTick);

                if (lastSwitch > 0)
                {
                    long elapsedMs = Environment.TickCount64 - lastSwitch;

                    if (elapsedMs >= 0 && elapsedMs < SessionSwitchDebounceMs)
                    {
                        await Task.Delay(250, ct);
                        continue;
                    }
                }

                // Mode and target are resolved on every pass, and target.Description serves as the
                // key for detecting a change of session or desktop.
                var mode = GetRequestedDesktopMode();
                var target = InteractiveSystemProcess.GetActiveConsoleLaunchTarget(mode);
                string targetKey = target.Description;

                // Exchange reads and clears the flag in one step. A request that arrives after
                // this point sets it again and is handled on the next pass instead of being lost.
                bool restartRequested = Interlocked.Exchange(ref forceSenderRestart, 0) == 1;
                bool targetChanged = !string.Equals(lastLaunchTarget, targetKey, StringComparison.OrdinalIgnoreCase);

                if (restartRequested || targetChanged)
                {
                    Program.DebugFileLog("SenderWatchdogLoopAsync", $"Restart requested={restartRequested}, targetChanged={targetChanged}, target={targetKey}");

                    int killedAll = 0;

                    // Kills every matching sender, whatever its session, including child
                    // processes. Processes that exit first or cannot be killed are skipped, and
                    // killedAll counts only the successful kills.
                    foreach (var item in ProcessInstanceGuard
                        .FindAllMatchingProcesses(eSettings.locationSenderEXE, "MyDeskViewer"))
                    {
                        try
                        {
                            using var p = Process.GetProcessById(item.Pid);
                            p.Kill(entireProcessTree: true);
                            killedAll++;
                        }
                        catch
                        {
                        }
                    }

                    await elog.log(elogPrefix, from, $"Sender hard restart. reason restartRequested={restartRequested}, targetChanged={targetChanged}, killedAll={killedAll}, newTarget={targetKey}, oldTarget={lastLaunchTarget}");

                    // Clearing both values guarantees that the launch or "already running" step
                    // below logs the new state.
                    lastLoggedSenderPid = int.MinValue;
                    lastLaunchTarget = "";

                    await Task.Delay(SenderRestartDelayMs, ct);
                }

                // Searches only the target session; a result of 0 or less means no sender is
                // running there.
                int pid = ProcessInstanceGuard.FindBlockingProcessInSession(
                    eSettings.locationSenderEXE,
                    "MyDeskViewer",
                    (int)target.SessionId);

                if (pid <= 0)
                {
                    // Called before every sender launch, with this caller tag, no true flag and
                    // the loop's token.
                    await RedAlertSafe.CheckAndApplyAsync("Worker-before-sender-launch", false, ct);
                    Program.DebugFileLog("SenderWatchdogLoopAsync", $"Launching sender target={targetKey}, mode={mode}");
                    await elog.log(elogPrefix, from, $"No Sender running in target session. launching target={targetKey}, mode={mode}");

                    int launchedPid = InteractiveSystemProcess.StartInActiveConsole(eSettings.locationSenderEXE, "", mode);

                    Program.DebugFileLog("SenderWatchdogLoopAsync", $"Sender launch returned PID={launchedPid}");
                    lastLoggedSenderPid = launchedPid;
                    lastLaunchTarget = targetKey;

                    await elog.log(elogPrefix, from, $"Sender started PID={launchedPid}, target={targetKey}, mode={mode}");
                }
                else if (pid != lastLoggedSenderPid || !string.Equals(lastLaunchTarget, targetKey, StringComparison.OrdinalIgnoreCase))
                {
                    lastLoggedSenderPid = pid;
                    lastLaunchTarget = targetKey;
                    await elog.log(elogPrefix, from, $"Sender already running PID={pid}, target={targetKey}, mode={mode}");
                }
            }
            catch (Exception ex)
            {
                Program.DebugFileLog("SenderWatchdogLoopAsync", "Watchdog exception", ex);
                await elog.log(elogPrefix, from, $"Watchdog error: {ex}");
            }

            // This delay sits outside the try block, so cancellation here throws out of the method
            // and ends the watchdog.
            await Task.Delay(2500, ct);
        }
    }

    private InteractiveDesktopMode GetRequestedDesktopMode()
    {
        // CompareExchange with 0 and 0 never changes the value and serves as an atomic read. An
        // undefined int falls back to Auto.
        int value = Interlocked.CompareExchange(ref requestedDesktopMode, 0, 0);

        if (Enum.IsDefined(typeof(InteractiveDesktopMode), value))
        {
            return (InteractiveDesktopMode)value;
        }

        return InteractiveDesktopMode.Auto;
    }

    /// <summary>
    /// Called from the session-switch handler. It stores the mode, raises the restart flag and
    /// stamps the time, so the watchdog waits 1200 ms and then kills and relaunches the sender. The
    /// log call is not awaited because the event handler is synchronous.
    /// </summary>
    private void RequestSenderRestart(InteractiveDesktopMode mode, string reason)
    {
        Interlocked.Exchange(ref requestedDesktopMode, (int)mode);
        Interlocked.Exchange(ref forceSenderRestart, 1);
        Interlocked.Exchange(ref lastSessionSwitchTick, Environment.TickCount64);
        lastLaunchTarget = "";

        string text = $"RequestSenderRestart reason={reason}, requestedDesktopMode={mode}";
        Program.DebugFileLog(nameof(RequestSenderRestart), text);
        _ = elog.log(elogPrefix, nameof(RequestSenderRestart), text, true, nameof(RequestSenderRestart));
    }

    /// <summary>
    /// Cancel and Dispose each have their own try block, so Dispose still runs if Cancel throws.
    /// Setting appCts to null makes a second call do nothing.
    /// </summary>
    private async Task StopServiceLogicAsync([CallerMemberName] string from = "")
    {
        Program.DebugFileLog("StopServiceLogicAsync", "ENTER from=" + from);

        try
        {
            try
            {
                appCts?.Cancel();
            }
            catch
            {
            }

            try
            {
                appCts?.Dispose();
            }
            catch
            {
            }

            appCts = null;

            await elog.log(elogPrefix, from, "Stopped");
            Program.DebugFileLog("StopServiceLogicAsync", "EXIT success");
        }
        catch (Exception ex)
        {
            Program.DebugFileLog("StopServiceLogicAsync", "EXCEPTION", ex);
            await elog.log(elogPrefix, from, "StopServiceLogicAsync ex: " + ex);
        }
    }

    /// <summary>
    /// Logs overlay visibility and text without awaiting; any exception is swallowed.
    /// </summary>
    private void OnSessionOverlayChanged(bool visible, string text)
    {
        try
        {
            string log = "visible=" + visible + ", text=" + text;
            _ = elog.log(elogPrefix, nameof(OnSessionOverlayChanged), log, true, nameof(OnSessionOverlayChanged));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lock, logoff and disconnect request a restart on the Winlogon desktop. Logon, unlock and
    /// connect request the Default desktop, and any other reason requests Auto. Exceptions are
    /// logged and not rethrown, so they never escape onto the SystemEvents thread.
    /// </summary>
    private void SystemEvents_SessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        try
        {
            string inf = "Reason=" + e.Reason;
            Program.DebugFileLog(nameof(SystemEvents_SessionSwitch), inf);
            _ = elog.log(elogPrefix, nameof(SystemEvents_SessionSwitch), inf, true, nameof(SystemEvents_SessionSwitch));

            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                case SessionSwitchReason.SessionLogoff:
                case SessionSwitchReason.SessionLock:
                    RequestSenderRestart(InteractiveDesktopMode.Winlogon, e.Reason.ToString());
                    break;

                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                case SessionSwitchReason.SessionLogon:
                case SessionSwitchReason.SessionUnlock:
                    RequestSenderRestart(InteractiveDesktopMode.Default, e.Reason.ToString());
                    break;

                default:
                    RequestSenderRestart(InteractiveDesktopMode.Auto, e.Reason.ToString());
                    break;
            }
        }
        catch (Exception ex)
        {
            Program.DebugFileLog(nameof(SystemEvents_SessionSwitch), "EXCEPTION", ex);
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    private enum SystemMetric
    {
        SM_CXSCREEN = 0,
        SM_CYSCREEN = 1
    }

    /// <summary>
    /// Returns an error text instead of throwing, so the startup logging in ExecuteAsync cannot
    /// fail on this call.
    /// </summary>
    private static string GetCurrentUser()
    {
        try
        {
            return WindowsIdentity.GetCurrent().Name;
        }
        catch (Exception ex)
        {
            return "Cannot get user: " + ex.Message;
        }
    }
}
