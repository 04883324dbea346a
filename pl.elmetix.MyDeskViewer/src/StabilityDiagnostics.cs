/*
 * Appends optional diagnostic lines to a per-user log file, but only when debugging is switched on
 * by a callback or a marker file. Initialize stores the callback and data directory, attaches
 * handlers for unhandled and unobserved task exceptions once per process, and logs a start line.
 * Write, Error and those handlers all pass text through Redact before appending. Appends are
 * serialized by a lock, and the file is rotated to a single .previous copy near 8 MiB.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// Opt-in file diagnostics for stability investigations.
    /// Debug output is disabled by default and known credential patterns are redacted.
    /// </summary>
    internal static class StabilityDiagnostics
    {
        /// <summary>
        /// Guards directory creation, rotation and the append, so concurrent writers in this
        /// process do not interleave lines or race on the rotation.
        /// </summary>
        private static readonly object Sync = new();
        private static Func<bool> _userDebugEnabled;
        private static string _dataDirectory;
        /// <summary>
        /// Set to 1 by the first Initialize, so the exception handlers are attached once even if
        /// Initialize runs again.
        /// </summary>
        private static int _installed;
        private const long MaxLogBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Keeps the key name and separator (group 1) and replaces only the value, quoted or up to
        /// whitespace, comma or semicolon; a Bearer or Basic scheme is replaced with its credential.
        /// </summary>
        private static readonly Regex KeyValueSecret = new(
            @"(?i)(\b(?:password|passwd|passphrase|token|access_token|refresh_token|secret|authorization|cookie|cryptokey|p2p_key|guestpass|api_key|apikey|pin)\b\s*[:=]\s*)(?:""[^""]*""|'[^']*'|(?:(?:Bearer|Basic)\s+)?[^\s,;]+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// Replaces a scheme or command word and the token after it, for example "AUTH abc123 dev1"
        /// becomes "[AUTH REDACTED] dev1".
        /// </summary>
        private static readonly Regex AuthSecret = new(
            @"(?i)\b(?:Bearer|Basic|AUTH|GUESTPASS|TOKEN|CRYPTOKEY|P2P_KEY)\s+[^\s,;]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// Keeps the ?name= or &amp;name= prefix, for example "?token=abc&amp;x=1" becomes
        /// "?token=[REDACTED]&amp;x=1".
        /// </summary>
        private static readonly Regex UrlSecret = new(
            @"(?i)([?&](?:password|token|access_token|refresh_token|key|secret)=)[^\s&#]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// Checked on every Write, so adding or deleting a marker file takes effect without a
        /// restart. Any exception while checking counts as disabled.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                try
                {
                    if (_userDebugEnabled?.Invoke() == true) return true;

                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!string.IsNullOrEmpty(home) &&
                        (File.Exists(Path.Combine(home, ".debug"))))
                        return true;
                    // This fixed marker path is checked only on Windows.
                    if (OperatingSystem.IsWindows() && File.Exists(@"C:\SYS\debug"))
                        return true;
                    if (!string.IsNullOrEmpty(_dataDirectory) &&
                        (File.Exists(Path.Combine(_dataDirectory, ".debug")) ||
                         File.Exists(Path.Combine(_dataDirectory, "debug"))))
                        return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Computed on each access, and on Android it depends on the data directory given to
        /// Initialize. The directory itself is created by Write, not here.
        /// </summary>
        public static string LogPath
        {
            get
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string directory;
                if (OperatingSystem.IsMacOS())
                    directory = Path.Combine(home, "Library", "Logs", "MyDeskViewerP");
                else if (OperatingSystem.IsWindows())
                    directory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "elmetix.pl", "MyDeskViewer", "logs");
                else if (OperatingSystem.IsAndroid())
                    directory = Path.Combine(_dataDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "logs");
                else
                    directory = Path.Combine(home, ".local", "state", "elmetix.pl", "MyDeskViewer", "logs");
                return Path.Combine(directory, "stability.log");
            }
        }

        /// <summary>
        /// Later calls replace the callback and data directory, which changes Enabled and, on
        /// Android, LogPath.
        /// </summary>
        public static void Initialize(Func<bool> userDebugEnabled = null, string dataDirectory = null)
        {
            _userDebugEnabled = userDebugEnabled;
            _dataDirectory = dataDirectory;
            if (Interlocked.Exchange(ref _installed, 1) == 0)
            {
                AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                    Write("Crash", "Unhandled exception; terminating=" + args.IsTerminating + "; " + SafeException(args.ExceptionObject as Exception), "ERROR");
                TaskScheduler.UnobservedTaskException += (_, args) =>
                    Write("Task", "Unobserved task exception: " + SafeException(args.Exception), "ERROR");
            }

            // Goes through Write, so it appears only when Enabled is true.
            Write("Lifecycle", "Diagnostics active; version=" + typeof(StabilityDiagnostics).Assembly.GetName().Version +
                "; os=" + Environment.OSVersion.Platform + "; path=" + LogPath);
        }

        public static void Write(string stage, string message, string level = "INFO")
        {
            // Every failure while logging is swallowed, so Write never throws into its callers.
            if (!Enabled) return;
            try
            {
                string safeMessage = Redact(message);
                string path = LogPath;
                // Each line holds a round-trip UTC timestamp, the process and thread ids, the
                // level, the redacted stage, and the redacted message.
                string line = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} tid={Environment.CurrentManagedThreadId} {level} [{Redact(stage)}] {safeMessage}{Environment.NewLine}");
                lock (Sync)
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                        // Outside Windows, the directory is limited to owner access and the file
                        // below to owner read and write. Failures to set these modes are ignored.
                        if (!OperatingSystem.IsWindows())
                        {
                            try { File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
                            catch { }
                        }
                    }
                    // Compares character count rather than encoded bytes. When the file plus the
                    // new line would pass 8 MiB, the file replaces any earlier .previous copy and
                    // a new log starts.
                    if (File.Exists(path) && new FileInfo(path).Length + line.Length > MaxLogBytes)
                    {
                        string previous = path + ".previous";
                        File.Move(path, previous, overwrite: true);
                    }
                    File.AppendAllText(path, line);
                    if (!OperatingSystem.IsWindows())
                    {
                        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        public static void Error(string stage, Exception exception) => Write(stage, SafeException(exception), "ERROR");

        /// <summary>
        /// Null gives "unknown". The stack trace is included and is redacted together with the
        /// message.
        /// </summary>
        private static string SafeException(Exception exception) =>
            exception == null ? "unknown" : exception.GetType().FullName + ": " + exception.Message + "; stack=" + exception.StackTrace;

        private static string Redact(string input)
        {
            try
            {
                // Line breaks become spaces so one entry stays on one log line. Key=value patterns
                // are replaced first, keeping key names, then scheme words, then URL parameters.
                string value = (input ?? "").Replace('\r', ' ').Replace('\n', ' ');
                value = KeyValueSecret.Replace(value, "$1[REDACTED]");
                value = AuthSecret.Replace(value, "[AUTH REDACTED]");
                value = UrlSecret.Replace(value, "$1[REDACTED]");
                // Text over 2400 characters is cut. A regex timeout or any other failure replaces
                // the whole message.
                return value.Length <= 2400 ? value : value[..2400] + " [TRUNCATED]";
            }
            catch { return "[LOG REDACTED: invalid or unsafe content]"; }
        }
    }
}
