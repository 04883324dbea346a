using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// One row of the peers list: the peer and the name of its group, which the list groups by.
/// </summary>
public sealed record PeerRow(PeerInfo Peer, string GroupName);

/// <summary>
/// The main window: this computer's ID, the account, and the Peers, Settings and About pages.
/// Closing it hides it to the tray; the tray's Exit ends the app.
/// </summary>
public partial class MainWindow : Window
{
    private const string elogPrefix = "MainWindow.xaml.cs";

    internal static readonly string RunningPlatform = RuntimeInformation.RuntimeIdentifier;
    /// <summary>
    /// The signed-in account's user id; 0 when signed out.
    /// </summary>
    internal static long userId;

    /// <summary>
    /// This computer's ID as the relay knows it (the chat's DEVICEID line).
    /// </summary>
    internal static string machine_id => AccessPasswordService.GetMachineId();

    /// <summary>
    /// Settings read from the account (none is read yet, so they keep their defaults).
    /// </summary>
    internal static class SqlSettingsMemory
    {
        internal static bool AutoPauseMedia;
    }

    private readonly CheckBox _allowWithoutPrompt = new() { Margin = new Thickness(0, 16, 0, 0) };
    private readonly TextBlock _allowStatus = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _mouseSpeedTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) };
    private readonly Slider _mouseSpeed = new() { Minimum = EViewMouseSpeed.MinPercent, Maximum = EViewMouseSpeed.MaxPercent, Value = EViewMouseSpeed.DefaultPercent, TickFrequency = 5, IsSnapToTickEnabled = true, IsEnabled = false };
    private readonly TextBlock _mouseSpeedStatus = new() { FontSize = 11 };
    private readonly TextBlock _languageTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) };
    private readonly ComboBox _language = new() { Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
    private bool _signedIn;
    private bool _allowLoaded;
    private bool _loadingLanguage;

    /// <summary>
    /// Set by the tray's Exit, so closing really closes instead of hiding.
    /// </summary>
    internal bool AllowClose { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        InputClipboardMenus.Enable(this);
        BuildSettings();
        UpdateTexts();
        ShowSignedOut();
        // Both handlers are queued on this window's dispatcher, so the texts are updated on the UI
        // thread whichever thread raises the event.
        LanguageSettings.LanguageChanged += _ => Dispatcher.BeginInvoke(UpdateTexts);
        FriendlyMachineIdService.Changed += () => Dispatcher.BeginInvoke(ShowMachineId);
        // Closing is cancelled and the window hidden unless AllowClose was set, so the same window
        // object remains for the tray to show again.
        Closing += (_, e) =>
        {
            if (AllowClose) return;
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Reloads the peers list of the open main window (after a QR import).
    /// </summary>
    internal static Task RefreshSqlUserListsAsync(string from) =>
        Application.Current?.MainWindow is MainWindow main ? main.LoadPeersAsync(from) : Task.CompletedTask;

    /// <summary>
    /// The remote session window for a peer (MainWindow.RemoteSession.cs).
    /// </summary>
    partial void OpenRemoteSession(PeerInfo peer);

    internal void ShowAccountStatus(string text) => AccountText.Text = text;

    /// <summary>
    /// _signedIn is set before the awaits so slider saves are accepted. The peers load first, then
    /// the mouse speed, one after the other.
    /// </summary>
    internal async Task ShowSignedInAsync(LoginSessionInfo session, bool offline)
    {
        _signedIn = true;
        AccountText.Text = Localization.Format("SignedInAs", session.DisplayName) + (offline ? Localization.Get("SavedSessionOfflineSuffix") : "");
        AccountButton.Content = Localization.Get("SettingsLogout");
        await LoadPeersAsync(nameof(ShowSignedInAsync));
        await LoadMouseSpeedAsync();
    }

    /// <summary>
    /// Clears the peers list and disables the slider until a signed-in load enables it again.
    /// </summary>
    internal void ShowSignedOut()
    {
        _signedIn = false;
        AccountText.Text = Localization.Get("NoAccountConnected");
        AccountButton.Content = Localization.Get("Login");
        ((CollectionViewSource)Resources["PeerView"]).Source = null;
        _mouseSpeed.IsEnabled = false;
        _mouseSpeedStatus.Text = Localization.Get("MouseSpeedSignIn");
    }

    /// <summary>
    /// The login window (e-mail, password, then the MFA code when asked); a sign-in is recorded
    /// as "app.login".
    /// </summary>
    internal async void OpenLogin()
    {
        // The main window owns the dialog only while it is visible. While it is hidden in the
        // tray, the login window opens without an owner.
        var login = new LoginWindow { Owner = IsVisible ? this : null };
        // A cancelled dialog signs nothing in and records no audit event.
        if (login.ShowDialog() != true)
            return;
        await ((App)Application.Current).SetSignedInAsync(login.Session, false);
        DesktopOperationalAudit.Event("app.login", "success");
    }

    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_signedIn)
        {
            OpenLogin();
            return;
        }
        // SignOutAsync removes the local session first, so the app is signed out even when the
        // server cannot be told.
        await LoginSessionService.SignOutAsync(CancellationToken.None);
        ((App)Application.Current).SetSignedOut();
    }

    private void UpdateTexts()
    {
        NavPeers.Content = Localization.Get("NavPeers");
        NavSettings.Content = Localization.Get("NavSettings");
        NavAbout.Content = Localization.Get("NavAbout");
        MachineIdCaption.Text = Localization.Get("MachineIdLabel");
        ChangeIdButton.Content = Localization.Get("MachineIdChange");
        ConnectButton.Content = Localization.Get("Connect");
        ChatButton.Content = Localization.Get("Chat");
        ImportQrButton.Content = Localization.Get("ShareQrImportTitle");
        AccountButton.Content = Localization.Get(_signedIn ? "SettingsLogout" : "Login");
        _allowWithoutPrompt.Content = Localization.Get("AllowWithoutPrompt");
        _mouseSpeedTitle.Text = Localization.Get("RemoteMouseSpeed");
        _languageTitle.Text = Localization.Get("InterfaceLanguage");
        ShowMachineId();
    }

    private void ShowMachineId() => MachineIdText.Text = FriendlyMachineIdService.GetDisplayId();

    private void MachineIdText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => FriendlyMachineIdService.ToggleDisplayMode();

    private void ChangeIdButton_Click(object sender, RoutedEventArgs e) => MachineAliasWindow.ShowFor(this);

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the page, before PeersPage
        // is assigned.
        if (PeersPage == null)
            return;
        PeersPage.Visibility = NavPeers.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AboutHost.Visibility = NavAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The About page is built once, on its first visit.
        if (NavAbout.IsChecked == true && AboutHost.Content == null)
            AboutHost.Content = new AboutPage();
        // The setting is loaded on the first Settings visit. After a failed load _allowLoaded is
        // false again, so the next visit retries.
        if (NavSettings.IsChecked == true && !_allowLoaded)
            _ = LoadAllowWithoutPromptAsync();
    }

    private async Task LoadPeersAsync(string from)
    {
        var view = (CollectionViewSource)Resources["PeerView"];
        // A userId of zero or less means signed out, so the list is cleared without calling the
        // API.
        if (userId <= 0)
        {
            view.Source = null;
            return;
        }

        try
        {
            using var client = LoginSessionService.CreateAuthenticatedApi();
            var bootstrap = await client.GetBootstrapAsync();
            // A duplicate group id makes ToDictionary throw, which ends in the error status like
            // any other load failure.
            var groups = bootstrap.Groups.ToDictionary(x => x.Id, x => x.Name);
            view.Source = bootstrap.Peers
                .Select(x => new PeerRow(PeerInfo.FromDto(x), groups.GetValueOrDefault(x.GroupId, "")))
                .OrderBy(x => x.GroupName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Peer.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            PeersStatus.Text = "";
        }
        catch (Exception ex)
        {
            PeersStatus.Text = Localization.Format("ErrorPrefix", ex.Message);
            await global::elmetix.elog.log(elogPrefix, from, "Peers not loaded: " + ex.Message);
        }
    }

    private PeerInfo SelectedPeer()
    {
        // Returns null when nothing is selected, after saying so in the status line.
        var peer = (PeerList.SelectedItem as PeerRow)?.Peer;
        if (peer == null)
            PeersStatus.Text = Localization.Get("NoPeerSelected");
        return peer;
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPeer() is { } peer)
            OpenRemoteSession(peer);
    }

    private void ChatButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPeer() is { } peer)
            ServerChatWindow.OpenForPeer(peer);
    }

    /// <summary>
    /// Reads a QR image chosen from disk and adds its computer to the account (new ones to the
    /// "Auto" group).
    /// </summary>
    private async void ImportQrButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localization.Get("ShareQrImportTitle"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            PeersStatus.Text = Localization.Get("ShareQrStatusReadingImage");
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open after the
            // import.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(dialog.FileName);
            image.EndInit();
            // Decode and import errors both end in the catch and are only shown in the status
            // line.
            var (displayName, _) = await AccessQrImport.ImportToAutoAsync(AccessQrImport.Decode(image));
            PeersStatus.Text = Localization.Format("ShareQrStatusAddedAuto", displayName);
        }
        catch (Exception ex)
        {
            PeersStatus.Text = Localization.Format("ShareQrStatusImportError", ex.Message);
        }
    }

    private void BuildSettings()
    {
        SettingsPanel.Children.Add(new MachineAliasInlineEditor());

        _allowWithoutPrompt.Click += async (_, _) => await SaveAllowWithoutPromptAsync();
        SettingsPanel.Children.Add(_allowWithoutPrompt);
        SettingsPanel.Children.Add(_allowStatus);

        // Moving the slider previews the speed; releasing it saves it to the account.
        _mouseSpeed.ValueChanged += (_, e) =>
        {
            MouseSpeedPreferences.Preview((int)e.NewValue);
            _mouseSpeedStatus.Text = Localization.Format("MouseSpeedValue", (int)e.NewValue);
        };
        // Both a mouse release and a key release on the slider save the current value, once per
        // release.
        _mouseSpeed.PreviewMouseLeftButtonUp += async (_, _) => await SaveMouseSpeedAsync();
        _mouseSpeed.KeyUp += async (_, _) => await SaveMouseSpeedAsync();
        SettingsPanel.Children.Add(_mouseSpeedTitle);
        SettingsPanel.Children.Add(_mouseSpeed);
        SettingsPanel.Children.Add(_mouseSpeedStatus);

        // Marks the list as loading while it is filled and the saved language is selected.
        _loadingLanguage = true;
        foreach (var code in new[] { LanguageFiles.SystemDefault }.Concat(LanguageFiles.GetAvailableCodes()))
        {
            // The system-default entry is always first; the others follow the order of
            // GetAvailableCodes.
            var item = new ComboBoxItem { Tag = code, Content = code == LanguageFiles.SystemDefault ? Localization.Get("SystemDefault") : LanguageFiles.GetNativeName(code) };
            _language.Items.Add(item);
            if (code == LocalMachinePreferences.Language)
                _language.SelectedItem = item;
        }
        _loadingLanguage = false;
        _language.SelectionChanged += (_, _) =>
        {
            if (!_loadingLanguage && _language.SelectedItem is ComboBoxItem { Tag: string code })
                LocalMachinePreferences.SaveLanguage(code);
        };
        SettingsPanel.Children.Add(_languageTitle);
        SettingsPanel.Children.Add(_language);

        SettingsPanel.Children.Add(new AccentColorSettingsPanel());
    }

    private async Task LoadAllowWithoutPromptAsync()
    {
        // Marked as loaded before the await, so switching to Settings again during the load does
        // not start a second load.
        _allowLoaded = true;
        // The checkbox stays disabled until the value is known, so a click cannot save a state
        // that was never loaded.
        _allowWithoutPrompt.IsEnabled = false;
        _allowStatus.Text = Localization.Get("LoadingMachineAccessSetting");
        try
        {
            _allowWithoutPrompt.IsChecked = await AccessPreferenceService.GetAsync();
            _allowStatus.Text = "";
            _allowWithoutPrompt.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Loaded again the next time Settings is opened.
            _allowLoaded = false;
            _allowStatus.Text = Localization.Format("CouldNotLoadMachineAccessSetting", ex.Message);
        }
    }

    private async Task SaveAllowWithoutPromptAsync()
    {
        _allowWithoutPrompt.IsEnabled = false;
        try
        {
            var allowed = await AccessPreferenceService.SetAsync(_allowWithoutPrompt.IsChecked == true);
            // The box shows the value the service returned, which may differ from the one
            // requested.
            _allowWithoutPrompt.IsChecked = allowed;
            _allowStatus.Text = allowed ? Localization.Get("MachineAccessNoPromptEnabled") : "";
        }
        catch (Exception ex)
        {
            // On failure the box goes back to the service's current value.
            _allowWithoutPrompt.IsChecked = AccessPreferenceService.CurrentAllowWithoutPassword;
            _allowStatus.Text = Localization.Format("CouldNotSaveMachineAccessSetting", ex.Message);
        }
        finally
        {
            _allowWithoutPrompt.IsEnabled = true;
        }
    }

    private async Task LoadMouseSpeedAsync()
    {
        _mouseSpeedStatus.Text = Localization.Get("MouseSpeedLoading");
        try
        {
            // Setting Value raises ValueChanged, which also previews the loaded value. The slider
            // is enabled only after a successful load.
            _mouseSpeed.Value = await MouseSpeedPreferences.RefreshAsync();
            _mouseSpeed.IsEnabled = true;
            _mouseSpeedStatus.Text = Localization.Format("MouseSpeedValue", MouseSpeedPreferences.Percent);
        }
        catch (Exception ex)
        {
            _mouseSpeedStatus.Text = Localization.Format("MouseSpeedLoadFailed", ex.Message);
        }
    }

    private async Task SaveMouseSpeedAsync()
    {
        // Nothing is saved while signed out.
        if (!_signedIn)
            return;
        _mouseSpeedStatus.Text = Localization.Get("MouseSpeedSaving");
        try
        {
            // The status shows the value the server confirmed, not the slider's value.
            var saved = await MouseSpeedPreferences.SaveAsync((int)_mouseSpeed.Value);
            _mouseSpeedStatus.Text = Localization.Format("MouseSpeedSaved", saved);
        }
        catch (Exception ex)
        {
            _mouseSpeedStatus.Text = Localization.Format("MouseSpeedSaveFailed", ex.Message);
        }
    }
}
