/*
 * Runs the service host and its process-tracking helpers on Linux. The host test sets the static
 * worker settings and builds the host. It then polls the log until the worker's ExecuteAsync ends
 * and checks that the host stays up until StopAsync. The other tests point the session markers at
 * a fresh temporary folder and start real processes (true, sleep) to check that markers and path
 * lookups count only live processes.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerSvc;
using ServiceProgram = pl.elmetix.MyDeskViewerSvc.Program;
using Xunit;

namespace MyDeskViewer.Tests;

public class ServiceTests
{
    private static string TempDir()
    {
        // A GUID in the name keeps repeated or parallel runs from sharing a folder.
        string dir = Path.Combine(Path.GetTempPath(), "mdv-svc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task HostStartsWorkerWhichLogsAndStaysUpUntilStopped()
    {
        string dir = TempDir();
        // Every path lies under the temporary folder, so the run touches nothing else.
        ServiceProgram.Settings = new WorkerSettings
        {
            WorkingDirectory = Path.Combine(dir, "work"),
            CaptureDirectory = Path.Combine(dir, "capture"),
            LogFilePath = Path.Combine(dir, "log", "svc.log"),
        };
        using IHost host = ServiceProgram.BuildHost(Array.Empty<string>());
        await host.StartAsync();

        // On Linux the Worker's first Windows call (SystemEvents) throws; its own catch logs it and
        // ExecuteAsync ends, while the host stays up until it is stopped.
        string log = "";
        // Polls at most 200 times at 50 ms, about 10 s, and stops early once the exit line is
        // logged.
        for (int i = 0; i < 200 && !log.Contains("EXIT ExecuteAsync"); i++)
        {
            await Task.Delay(50);
            log = File.Exists(ServiceProgram.Settings.LogFilePath) ? File.ReadAllText(ServiceProgram.Settings.LogFilePath) : "";
        }
        Assert.Contains("ENTER ExecuteAsync", log);
        Assert.Contains("Creating WorkingDirectory=" + ServiceProgram.Settings.WorkingDirectory, log);
        Assert.Contains("FATAL ExecuteAsync exception", log);
        Assert.True(Directory.Exists(ServiceProgram.Settings.WorkingDirectory));
        Assert.True(Directory.Exists(ServiceProgram.Settings.CaptureDirectory));
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        // The worker's method has ended, yet the application is not stopping.
        Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);

        await host.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(lifetime.ApplicationStopped.IsCancellationRequested);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RemoteSessionStateFollowsTheGuardAndIgnoresMarkersOfDeadProcesses()
    {
        eViewRemoteSessionState.MarkerDirectory = TempDir();
        Assert.False(eViewRemoteSessionState.IsAnyActive());

        // Turns the marker for session 7 on; turning it off must clear the state again.
        eViewRemoteSessionState.SetActive(7, true);
        Assert.True(eViewRemoteSessionState.IsAnyActive());
        eViewRemoteSessionState.SetActive(7, false);
        Assert.False(eViewRemoteSessionState.IsAnyActive());

        // "true" exits at once, so after the wait its process id belongs to no running process.
        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        // A marker named after that dead process id must be ignored even though the file exists.
        File.WriteAllText(Path.Combine(eViewRemoteSessionState.MarkerDirectory, $"eViewRemoteSession-{gone.Id}.active"), "3");
        Assert.False(eViewRemoteSessionState.IsAnyActive());
    }

    [Fact]
    public void ProcessInstanceGuardFindsARunningProcessByItsPath()
    {
        const string exe = "/usr/bin/sleep";
        using var sleeping = Process.Start(exe, "30");
        try
        {
            // Item1 of each match is the process id.
            var found = ProcessInstanceGuard.FindAllMatchingProcesses(exe, "sleep").ToList();
            Assert.Contains(found, f => f.Item1 == sleeping.Id);
            Assert.True(ProcessInstanceGuard.FindBlockingProcessInSession(exe, "sleep", sleeping.SessionId) > 0);

            string notRunning = Path.Combine(Path.GetTempPath(), "nowhere", "sleep");
            Assert.Empty(ProcessInstanceGuard.FindAllMatchingProcesses(notRunning, "sleep"));
            // A result of zero or less means no blocking process was found.
            Assert.True(ProcessInstanceGuard.FindBlockingProcessInSession(notRunning, "sleep", sleeping.SessionId) <= 0);
        }
        finally
        {
            // Killed in finally so that the 30-second sleep does not outlive a failed assertion.
            sleeping.Kill();
        }
    }
}
