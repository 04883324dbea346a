using System.Text.Json;

namespace elmetix;

/// <summary>
/// The log front of every part: builds one JSON record and hands it to elogService. Never throws.
/// </summary>
public static class elog
{
    private static int _appliedLocalPort;

    /// <summary>inputFromDebug also writes the record to the local trace; inputFromMethod names the member; omitload leaves out the process load.</summary>
    public static Task log(string prefix, string from, string msg, bool inputFromDebug = false, string inputFromMethod = "", bool omitload = false)
    {
        try
        {
            int port = eSettings.logLocalReceiverPort;
            if (port > 0 && Interlocked.Exchange(ref _appliedLocalPort, port) != port) elogService.ConfigureLocalReceiver(port);

            var record = new Dictionary<string, object?>
            {
                ["time"] = DateTime.UtcNow.ToString("O"),
                ["prefix"] = prefix,
                ["from"] = from,
                ["msg"] = msg,
                ["member"] = inputFromMethod,
                ["machine"] = Environment.MachineName,
                ["pid"] = Environment.ProcessId,
                ["version"] = tools.version2
            };
            if (!omitload) record["workingSetMb"] = Environment.WorkingSet / (1024 * 1024);
            string json = JsonSerializer.Serialize(record);
            if (inputFromDebug) System.Diagnostics.Trace.WriteLine(json);
            elogService.TryEnqueue(json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("elog failed: " + ex.Message);
        }
        return Task.CompletedTask;
    }
}
