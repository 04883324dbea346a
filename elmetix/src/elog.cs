using System.Text.Json;

namespace elmetix;

/// <summary>
/// The log front of every part: builds one JSON record and hands it to elogService. Never throws.
/// </summary>
public static class elog
{
    private static readonly object Gate = new();
    private static int _appliedLocalPort;

    /// <summary>inputFromDebug also writes the record to the local trace; inputFromMethod names the member; omitload leaves out the process load.</summary>
    public static Task log(string prefix, string from, string msg, bool inputFromDebug = false, string inputFromMethod = "", bool omitload = false)
    {
        try
        {
            int port = eSettings.logLocalReceiverPort;
            // The receiver is set before the port counts as applied, so no record leaves for the default host first.
            if (port > 0 && Volatile.Read(ref _appliedLocalPort) != port)
            {
                lock (Gate)
                {
                    if (_appliedLocalPort != port)
                    {
                        elogService.ConfigureLocalReceiver(port);
                        Volatile.Write(ref _appliedLocalPort, port);
                    }
                }
            }

            var record = new Dictionary<string, object?>
            {
                ["time"] = DateTime.UtcNow.ToString("O"),
                ["prefix"] = prefix,
                ["from"] = from,
                ["msg"] = msg,
                ["member"] = inputFromMethod,
                ["machine"] = Environment.MachineName,
                ["pid"] = Environment.ProcessId,
                ["version"] = tools.version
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
