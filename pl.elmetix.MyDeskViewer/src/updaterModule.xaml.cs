/*
 * A WPF window that runs the shared eViewCore update check-and-apply, either silently or with a
 * live view of per-file rows, total progress, a summary line and a timestamped log. The static
 * flag guarded by _updateLock lets only one update run at a time in the process, whichever window
 * or entry point started it. RunUpdateCoreAsync builds a callback set and hands it to the update
 * manager, and every UI callback re-posts itself to the window's dispatcher when it is called off
 * the UI thread. When the manager reports that the apply script has started, the tray icon is
 * disposed and the whole process exits. When the update completes cleanly, an auto-closing window
 * counts down and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace pl.elmetix.MyDeskViewer;

public partial class updaterModule : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Application directory passed on to the update manager as the install location to check and
    /// update.
    /// </summary>
    private readonly string _originalAppDir;
    /// <summary>
    /// When true, a clean Completed result closes the window after a ten-second countdown.
    /// </summary>
    private readonly bool _autoCloseWhenDone;
    /// <summary>
    /// Gates the ContentRendered handler: only windows built with this set start an update once
    /// they are shown.
    /// </summary>
    private readonly bool _runUiUpdateOnRender;
    /// <summary>
    /// When set, RunUpdateCoreAsync calls the CheckAndApplyAsync overload that takes this age. When
    /// null, it calls the overload without it.
    /// </summary>
    private readonly TimeSpan? _recentMarkerAgeOverride;
    /// <summary>
    /// Stops the ContentRendered handler from starting a second run for the same window.
    /// </summary>
    private bool _started;
    /// <summary>
    /// An int, not a bool, so Interlocked.Exchange and Volatile.Read can use it across callback
    /// threads. It is set to 1 by the first Error progress event, and nothing here resets it.
    /// </summary>
    private int _problemDetected;
    private static readonly string elogPrefix = "updaterModule.xaml.cs";
    /// <summary>
    /// Static, so it is shared by every updaterModule instance. It is read and written only inside
    /// _updateLock, through TryEnterUpdate and LeaveUpdate.
    /// </summary>
    private static bool _updateRunning = false;
    private static readonly object _updateLock = new object();
    private string _exitCountdownText = "";
    private string _summaryText = "Waiting...";
    private string _totalProgressText = "0%";
    private string _logText = "";
    private double _totalProgress = 0;

    /// <summary>
    /// Bound list of per-file rows. It is rebuilt by BuildUiRows and changed only on the UI thread.
    /// </summary>
    public ObservableCollection<UpdateFileRow> Files { get; } = new();

    public string ExitCountdownText
    {
        get => _exitCountdownText;
        set { _exitCountdownText = value; OnPropertyChanged(); }
    }

    public string SummaryText
    {
        get => _summaryText;
        set { _summaryText = value; OnPropertyChanged(); }
    }

    public string TotalProgressText
    {
        get => _totalProgressText;
        set { _totalProgressText = value; OnPropertyChanged(); }
    }

    public string LogText
    {
        get => _logText;
        set { _logText = value; OnPropertyChanged(); }
    }

    public double TotalProgress
    {
        get => _totalProgress;
        set { _totalProgress = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Uses the running app's base directory and leaves both auto-close and run-on-render off, so
    /// this window starts no update by itself.
    /// </summary>
    public updaterModule()
        : this(AppContext.BaseDirectory, false, false)
    {
    }

    public updaterModule(string originalAppDir, bool autoCloseWhenDone = false,
        bool runUiUpdateOnRender = false, TimeSpan? recentMarkerAgeOverride = null)
    {
        InitializeComponent();
        // Shows the executing assembly version in the title, or "0" when the assembly has no
        // version.
        this.Title = "MyDeskViewer/Update " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0");
        // The window is its own binding source, so the properties below raise PropertyChanged for
        // the XAML.
        this.DataContext = this;
        InputClipboardMenus.Enable(this);

        _originalAppDir = originalAppDir;
        _autoCloseWhenDone = autoCloseWhenDone;
        _runUiUpdateOnRender = runUiUpdateOnRender;
        _recentMarkerAgeOverride = recentMarkerAgeOverride;

        // Makes the window as tall as the screen's work area, which excludes the taskbar.
        this.Height = System.Windows.SystemParameters.WorkArea.Height;

        this.ContentRendered += async (_, _) =>
        {
            if (!_runUiUpdateOnRender || _started) return;
            _started = true;
            // The short delay lets the first frame finish before the update starts writing to the
            // bound properties.
            await Task.Delay(150);
            await RunDownloadAsync();
        };
    }

    /// <summary>
    /// Returns true when the trimmed machine name matches one of two fixed names (compared ignoring
    /// case), or when allow is true. Each call, and its result, is logged.
    /// </summary>
    public static bool IsUpdaterUiAllowed(bool allow = false)
    {
        string machineName = System.Environment.MachineName.Trim();
        bool isAllowed =
            string.Equals(machineName, "devbox-one.example", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(machineName, "devbox-two.example", StringComparison.OrdinalIgnoreCase) ||
            allow;

        _ = global::elmetix.elog.log(elogPrefix, "IsUpdaterUiAllowed",
            "MachineName=" + machineName + ", allow=" + allow + ", allowed=" + isAllowed, 
                false, nameof(IsUpdaterUiAllowed));
        return isAllowed;
    }

    /// <summary>
    /// Silent entry point: it passes showUi false, so no rows, log or countdown callbacks are
    /// wired. Exceptions are logged rather than thrown, and LeaveUpdate runs in finally so a
    /// failure does not leave the updater flagged as running.
    /// </summary>
    public async Task StartUpdateAndForget(string originalAppDir, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (!TryEnterUpdate())
        {
            await global::elmetix.elog.log(elogPrefix, from, "Silent update skipped because updater is already running.", false, nameof(StartUpdateAndForget));
            return;
        }

        try
        {
            await RunUpdateCoreAsync(originalAppDir, false, from);
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, from, "Silent update failed: " + ex, false, nameof(StartUpdateAndForget));
        }
        finally
        {
            LeaveUpdate();
        }
    }

    public static void ShowDebugWindow(string originalAppDir)
    {
        ShowDebugWindow(originalAppDir, false);
    }

    public static void ShowDebugWindow(string originalAppDir, bool allow)
    {
        ShowDebugWindow(originalAppDir, allow, null);
    }

    /// <summary>
    /// Every public Show* overload ends here. The machine check runs first, and the window is then
    /// created on the application dispatcher, so callers may be on any thread.
    /// </summary>
    private static void ShowDebugWindow(string originalAppDir, bool allow, TimeSpan? recentMarkerAgeOverride)
    {
        if (!IsUpdaterUiAllowed(allow))
        {
            _ = global::elmetix.elog.log(elogPrefix, "ShowDebugWindow", "Updater UI skipped on machine: " + System.Environment.MachineName,
                    false, nameof(ShowDebugWindow));
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Formats the override as whole seconds for the log; for example, one minute logs as
            // "60s".
            string recentText = recentMarkerAgeOverride.HasValue
                ? recentMarkerAgeOverride.Value.TotalSeconds.ToString("0") + "s"
                : "default";

            _ = global::elmetix.elog.log(elogPrefix, nameof(ShowDebugWindow), $"Updater UI showing on machine: {System.Environment.MachineName}, allow={allow}, recentMarkerAge={recentText}",
                false, nameof(ShowDebugWindow));
            // Built with auto-close and run-on-render both on, so showing it starts the update.
            var window = new updaterModule(originalAppDir, true, true, recentMarkerAgeOverride);
            window.Show();
            window.Activate();
            // Setting Topmost on and then off brings the window in front of others without leaving
            // it pinned above them.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        });
    }

    public static void ShowDebugWindowAndForget(string originalAppDir)
    {
        ShowDebugWindow(originalAppDir, false);
    }

    public static void ShowDebugWindowAndForget(string originalAppDir, bool allow)
    {
        ShowDebugWindow(originalAppDir, allow);
    }

    /// <summary>
    /// Skips the machine check (allow is true) and uses a one-minute marker age instead of the
    /// manager's default.
    /// </summary>
    public static void ShowUpdateWindowFromContextMenu(string originalAppDir)
    {
        ShowDebugWindow(originalAppDir, true, TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// UI entry point, started from ContentRendered. Unlike the silent path, an exception is shown
    /// in a message box as well as in the log.
    /// </summary>
    private async Task RunDownloadAsync()
    {
        if (!TryEnterUpdate())
        {
            SummaryText = "Updater is already running.";
            await AddUiLogAsync("Updater is already running.");
            return;
        }

        try
        {
            await RunUpdateCoreAsync(_originalAppDir, true, nameof(RunDownloadAsync));
        }
        catch (Exception ex)
        {
            SummaryText = "Download update error.";
            await AddUiLogAsync("ERROR: " + ex);
            MessageBox.Show(ex.ToString(), "Update error");
        }
        finally
        {
            LeaveUpdate();
        }
    }

    /// <summary>
    /// Shared body of both entry points; the caller must already hold the update flag. The caller
    /// tag "MyDeskViewer-" + from is passed to the marker guard and to the manager. The steps run
    /// in order: read the update preference, log it, run the marker guard, then check and apply.
    /// </summary>
    private async Task RunUpdateCoreAsync(string originalAppDir, bool showUi, string from)
    {
        var callbacks = new eViewCore.eViewUpdateCallbacks
        {
            LogAsync = showUi ? text => { LogUi(text); return Task.CompletedTask; } : null,
            SummaryChanged = SetSummaryTextSafe,
            FilesLoaded = showUi ? BuildUiRows : null,
            FileProgressChanged = showUi ? progress =>
            {
                // Records the error for the auto-close decision below, even if the result's
                // ErrorCount stays zero.
                if(progress.Kind == eViewCore.eViewUpdateProgressKind.Error)
                {
                    Interlocked.Exchange(ref _problemDetected, 1);
                }
                // The brush colours the row's bar: blue when an update is needed, red on error,
                // green for any other kind.
                Brush brush = progress.Kind switch
                {
                    eViewCore.eViewUpdateProgressKind.UpdateNeeded => Brushes.DodgerBlue,
                    eViewCore.eViewUpdateProgressKind.Error => Brushes.Red,
                    _ => Brushes.ForestGreen
                };
                TouchUiRow(progress.FileName, progress.Status, progress.Progress, brush);
            } : null,
            TotalProgressChanged = showUi ? UpdateTotalProgress : null,
            BeforeApplyAsync = showUi ? async _ => await RunExitCountdownAsync(3, true) : null
        };

        int updateType = eViewCore.eViewUpdatePreference.Read();
        await global::elmetix.elog.log(
            elogPrefix,
            from,
            $"Selected update type: {updateType} ({eViewCore.eViewUpdatePreference.Name(updateType)}).",
            false,
            nameof(RunUpdateCoreAsync));
        await eViewCore.eViewUpdateMarkerGuard.ClearIfRemoteGenerationIsNewerAsync(
            "MyDeskViewer-" + from,
            updateType);

        var result = _recentMarkerAgeOverride.HasValue
            ? await eViewCore.eViewUpdateManager.CheckAndApplyAsync(originalAppDir, "MyDeskViewer-" + from, updateType, _recentMarkerAgeOverride.Value, callbacks)
            : await eViewCore.eViewUpdateManager.CheckAndApplyAsync(originalAppDir, "MyDeskViewer-" + from, updateType, callbacks);

        // A problem is either an error counted in the result or an Error progress event seen
        // during the run.
        bool problemDetected = result.ErrorCount > 0 || Volatile.Read(ref _problemDetected) != 0;

        // Auto-close needs all three: a Completed status, a visible UI, and a window built to
        // auto-close. Otherwise the window stays open.
        if (result.Status == eViewCore.eViewUpdateStatus.Completed && showUi && _autoCloseWhenDone)
        {
            if (!problemDetected)
            {
                await RunExitCountdownAsync(10, false);
                Close();
                return;
            }
            else
            {
                // Keeps the window open so the user can read the red rows and the log.
                ExitCountdownText = "Close manually";
                await AddUiLogAsync($"Automatic close disabled because the update reported a problem. errors={result.ErrorCount}", from);
            }
        }

        // This check does not depend on showUi, so a silent update also ends the process here.
        if (result.Status == eViewCore.eViewUpdateStatus.ApplyStarted)
        {
            await global::elmetix.elog.log(elogPrefix, from, "Apply script started by shared updater. Current MyDeskViewer will exit now.",
                    false, nameof(RunUpdateCoreAsync));

            try
            {
                if (Application.Current is App app)
                {
                    // The tray is disposed on the UI thread: directly if the code is already on
                    // it, otherwise through InvokeAsync, which is awaited so disposal finishes
                    // before the exit.
                    if (app.Dispatcher.CheckAccess())
                    {
                        app.Tray.Dispose();
                    }
                    else
                    {
                        await app.Dispatcher.InvokeAsync(() => app.Tray.Dispose());
                    }
                }
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log(elogPrefix, from, "Tray cleanup before update exit failed: " + ex, 
                    false, nameof(RunUpdateCoreAsync));
            }

            // Exits with code 0. No further code in this method runs, and the finally block in the
            // caller does not release the update flag.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Callback for SummaryChanged. Off the UI thread it re-queues itself through BeginInvoke and
    /// returns at once, so the manager never waits on the UI.
    /// </summary>
    private void SetSummaryTextSafe(string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetSummaryTextSafe(text)));
            return;
        }

        SummaryText = text;
    }

    /// <summary>
    /// Atomic test-and-set: the first caller gets true and sets the flag; later callers get false
    /// until LeaveUpdate.
    /// </summary>
    private static bool TryEnterUpdate()
    {
        lock (_updateLock)
        {
            if (_updateRunning)
            {
                return false;
            }

            _updateRunning = true;
            return true;
        }
    }

    private static void LeaveUpdate()
    {
        lock (_updateLock)
        {
            _updateRunning = false;
        }
    }

    /// <summary>
    /// Replaces all rows with one per file state. Each row starts at 0% with status "Waiting" and a
    /// green bar.
    /// </summary>
    private void BuildUiRows(IReadOnlyList<eViewCore.eViewUpdateFileState> fileStates)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => BuildUiRows(fileStates)));
            return;
        }

        Files.Clear();

        foreach (var file in fileStates)
        {
            Files.Add(new UpdateFileRow
            {
                FilePath = file.FilePath,
                FileName = file.FileName,
                Version = BuildVersionText(file.LocalVersion, file.LocalSha256, file.RemoteVersion, file.RemoteSha256),
                Progress = 0,
                StatusText = "Waiting",
                BarBrush = Brushes.ForestGreen,
                LocalVersion = file.LocalVersion,
                RemoteVersion = file.RemoteVersion,
                LocalSha256 = file.LocalSha256,
                RemoteSha256 = file.RemoteSha256,
            });
        }
    }

    /// <summary>
    /// Finds the first row whose FileName matches ignoring case. A name with no row is ignored, and
    /// if two rows share a name only the first is updated.
    /// </summary>
    private void TouchUiRow(string fileName, string status, double progress, Brush brush)
    {
        // Looked up on the UI thread, after the rebuild that BuildUiRows queued before it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => TouchUiRow(fileName, status, progress, brush)));
            return;
        }

        var row = Files.FirstOrDefault(x =>
            x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

        if (row == null)
            return;

        TouchProcessingRow(row, status, progress, brush);
    }

    /// <summary>
    /// Shows "local → remote" when the trimmed versions differ ignoring case, otherwise just the
    /// version. For example, "1.2 " and "1.3" give "1.2 → 1.3", a blank local with "1.3" gives
    /// "missing → 1.3", and two blanks give "missing → unknown". The SHA-256 values are accepted
    /// but not used in the text.
    /// </summary>
    private static string BuildVersionText(string localVersion, string localSha256, string remoteVersion, string remoteSha256)
    {
        string local = string.IsNullOrWhiteSpace(localVersion) ? "missing" : localVersion.Trim();
        string remote = string.IsNullOrWhiteSpace(remoteVersion) ? "unknown" : remoteVersion.Trim();

        if (!string.Equals(local, remote, StringComparison.OrdinalIgnoreCase))
        {
            return $"{local} → {remote}";
        }

        return remote;
    }

    /// <summary>
    /// Counts down one step per second; for example, seconds = 3 shows "Exit in 3s", "Exit in 2s",
    /// "Exit in 1s", then "Exiting...". With 0 or fewer, only the final text is shown.
    /// </summary>
    private async Task RunExitCountdownAsync(int seconds, bool exitApplication)
    {
        for (int i = seconds; i > 0; i--)
        {
            ExitCountdownText = exitApplication ? $"Exit in {i}s" : $"Close in {i}s";
            await Task.Delay(1000);
        }

        ExitCountdownText = exitApplication ? "Exiting..." : "Closing...";
    }

    private async Task AddUiLogAsync(string text, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        await AddLogAsync(text, from, true);
    }

    /// <summary>
    /// Always writes to the elog sink, and also appends to the on-screen log when showUi is true.
    /// </summary>
    private async Task AddLogAsync(string text, string from, bool showUi)
    {
        await global::elmetix.elog.log(elogPrefix, from, text, false, nameof(AddLogAsync));

        if (showUi)
        {
            LogUi(text);
        }
    }

    private void LogUi(string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => LogUi(text)));
            return;
        }

        // Each line is prefixed with local wall-clock time as HH:mm:ss, and LogText grows without
        // limit.
        string line = DateTime.Now.ToString("HH:mm:ss") + " " + text;
        LogText += line + Environment.NewLine;
        AutoScrollLog();
    }

    /// <summary>
    /// Sets status, progress and colour on a row already held by the caller, then scrolls the file
    /// list to its end.
    /// </summary>
    private void TouchProcessingRow(UpdateFileRow row, string status, double progress, Brush brush)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() =>
                TouchProcessingRow(row, status, progress, brush)));
            return;
        }

        row.StatusText = status;
        row.Progress = progress;
        row.BarBrush = brush;
        ScrollFileRowIntoView();
    }

    private void UpdateTotalProgress(int done, int total)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() =>
                UpdateTotalProgress(done, total)));
            return;
        }

        // A non-positive total resets the bar to 0% and leaves SummaryText unchanged, which also
        // avoids dividing by zero.
        if (total <= 0)
        {
            TotalProgress = 0;
            TotalProgressText = "0%";
            return;
        }

        // Math.Round with no mode rounds half to even. For example, 2 of 3 gives 66.67, shown as
        // "67%", and 1 of 8 gives 12.5, shown as "12%".
        double percent = Math.Round((double)done / total * 100.0, 0);

        TotalProgress = percent;
        TotalProgressText = percent.ToString() + "%";
        SummaryText = $"Processing files: {done}/{total}";
    }

    private void LogTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        AutoScrollLog();
    }

    /// <summary>
    /// Posted at Background priority so the scroll runs after the new text has been laid out. Any
    /// exception from finding or scrolling the box is discarded.
    /// </summary>
    private void AutoScrollLog()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (FindName("LogTextBox") is TextBox textBox)
                    {
                        textBox.ScrollToEnd();
                    }
                }
                catch
                {
                }
            }), DispatcherPriority.Background);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scrolls the files area to its end, at Background priority, on each row update; exceptions
    /// are discarded as in AutoScrollLog.
    /// </summary>
    private void ScrollFileRowIntoView()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (FindName("FilesScrollViewer") is ScrollViewer scrollViewer)
                    {
                        scrollViewer.ScrollToEnd();
                    }
                }
                catch
                {
                }
            }), DispatcherPriority.Background);
        }
        catch
        {
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// One row in the file list. The six properties with backing fields raise PropertyChanged for the
/// bindings. The version and hash properties are plain, because BuildUiRows sets them once.
/// </summary>
public sealed class UpdateFileRow : System.ComponentModel.INotifyPropertyChanged
{
    private string _fileName = "";
    private string _filePath = "";
    private string _version = "";
    private double _progress;
    private string _statusText = "";
    /// <summary>
    /// Rows start green, the same colour the progress callback uses for kinds other than
    /// UpdateNeeded and Error.
    /// </summary>
    private Brush _barBrush = Brushes.ForestGreen;

    public string LocalVersion { get; set; } = "";
    public string RemoteVersion { get; set; } = "";
    public string LocalSha256 { get; set; } = "";
    public string RemoteSha256 { get; set; } = "";

    public string FileName
    {
        get => _fileName;
        set { _fileName = value; OnPropertyChanged(); }
    }

    public string FilePath
    {
        get => _filePath;
        set { _filePath = value; OnPropertyChanged(); }
    }

    public string Version
    {
        get => _version;
        set { _version = value; OnPropertyChanged(); }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(); }
    }

    public double Progress
    {
        get => _progress;
        set { _progress = value; OnPropertyChanged(); }
    }

    public Brush BarBrush
    {
        get => _barBrush;
        set { _barBrush = value; OnPropertyChanged(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
