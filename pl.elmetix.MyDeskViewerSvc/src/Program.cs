using elmetix;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace pl.elmetix.MyDeskViewerSvc;

/// <summary>
/// Paths of the service. Kept out of eSettings.locationSenderDIR: the update cleans every
/// subfolder and every unknown file there.
/// </summary>
public sealed class WorkerSettings
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elmetix.pl", Program.ServiceName);

    public string WorkingDirectory { get; set; } = settingsFile.Get("ServiceWorkingDir", Path.Combine(Root, "work"));
    public string CaptureDirectory { get; set; } = settingsFile.Get("ServiceCaptureDir", Path.Combine(Root, "capture"));
    public string ServiceName { get; set; } = Program.ServiceName;
    public string LogFilePath { get; set; } = settingsFile.Get("ServiceLogFile", Path.Combine(Root, "MyDeskViewerSvc.log"));
}

public static class Program
{
    /// <summary>The update's apply script runs sc stop / sc start on this name.</summary>
    public const string ServiceName = "MyDeskViewerSvc";

    /// <summary>Read from the settings file; a test may set its own before BuildHost.</summary>
    public static WorkerSettings Settings = new();

    private static readonly object LogLock = new();

    public static void Main(string[] args) => BuildHost(args).Run();

    public static IHost BuildHost(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);
        builder.Services.AddSingleton(Settings);
        builder.Services.AddHostedService<Worker>();
        return builder.Build();
    }

    /// <summary>Appends one line to the service log file. Never throws: the Worker calls it in its catch and finally blocks.</summary>
    public static void DebugFileLog(string area, string message, Exception? ex = null)
    {
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {area}: {message}{(ex == null ? "" : " | " + ex)}{Environment.NewLine}";
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Settings.LogFilePath))!);
                File.AppendAllText(Settings.LogFilePath, line);
            }
        }
        catch
        {
        }
    }
}
