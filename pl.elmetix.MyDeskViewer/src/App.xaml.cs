using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// Start of the desktop app: language and accent colour, the tray, the friendly machine ID, the
/// main window, and the saved session (or the login window when none is restored).
/// </summary>
public partial class App : Application
{
    private const string elogPrefix = "App.xaml.cs";
    private readonly CancellationTokenSource _exit = new();
    private WinForms.NotifyIcon _tray;

    public bool IsAuthenticated { get; private set; }

    public bool AuthenticatedOffline { get; private set; }

    /// <summary>
    /// The tray icon; the updater disposes it before the process exits for the apply script.
    /// </summary>
    public IDisposable Tray => _tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // An exception that reaches these handlers ends the process, so it is reported as fatal.
        DispatcherUnhandledException += (_, args) => DesktopOperationalAudit.Crash("App.Dispatcher", args.Exception, fatal: true);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                DesktopOperationalAudit.Crash("App.Domain", ex, args.IsTerminating);
        };

        LanguageSettings.Apply(LocalMachinePreferences.Language);
        ThemeManager.LoadAccentColor();
        _tray = CreateTray();
        _ = FriendlyMachineIdService.EnsureAssignedOnStartupAsync(_exit.Token);

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        await RestoreSessionAsync(main);
    }

    /// <summary>
    /// Without a restored session the login window opens; a server that cannot be reached keeps an
    /// unexpired saved session in use offline.
    /// </summary>
    private async Task RestoreSessionAsync(MainWindow main)
    {
        main.ShowAccountStatus(Localization.Get("CheckingSavedAccount"));
        try
        {
            var (session, offline) = await LoginSessionService.RestoreLocalSessionAsync(_exit.Token);
            await SetSignedInAsync(session, offline);
            return;
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, nameof(RestoreSessionAsync), "No saved session restored: " + ex.Message);
        }
        SetSignedOut();
        main.OpenLogin();
    }

    internal async Task SetSignedInAsync(LoginSessionInfo session, bool offline)
    {
        IsAuthenticated = true;
        AuthenticatedOffline = offline;
        global::pl.elmetix.MyDeskViewer.MainWindow.userId = session.UserId;
        if (MainWindow is MainWindow main)
            await main.ShowSignedInAsync(session, offline);
    }

    internal void SetSignedOut()
    {
        IsAuthenticated = false;
        AuthenticatedOffline = false;
        global::pl.elmetix.MyDeskViewer.MainWindow.userId = 0;
        if (MainWindow is MainWindow main)
            main.ShowSignedOut();
    }

    private WinForms.NotifyIcon CreateTray()
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(Localization.Get("TrayOpen"), null, (_, _) => ShowMainWindow());
        menu.Items.Add(Localization.Get("TrayCopyId"), null, (_, _) =>
        {
            try { Clipboard.SetText(FriendlyMachineIdService.GetDisplayId()); }
            catch { }
        });
        menu.Items.Add(Localization.Get("TrayUpdate"), null, (_, _) => updaterModule.ShowUpdateWindowFromContextMenu(AppContext.BaseDirectory));
        menu.Items.Add(Localization.Get("TrayExit"), null, (_, _) => ExitApp());
        var tray = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "MyDeskViewer",
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => ShowMainWindow();
        return tray;
    }

    private void ShowMainWindow()
    {
        if (MainWindow is null) return;
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    private void ExitApp()
    {
        _exit.Cancel();
        _tray.Dispose();
        if (MainWindow is MainWindow main)
            main.AllowClose = true;
        Shutdown();
    }
}
