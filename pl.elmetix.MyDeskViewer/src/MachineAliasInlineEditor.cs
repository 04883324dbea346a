/*
 * Builds an inline panel with a title, a lowercase alias text box, a save button and a status
 * line, and keeps the box in step with the machine alias stored on the server. On first load, and
 * when the panel is shown again, it reads the alias through RefreshAsync; Enter or the button runs
 * SaveAsync, which validates locally, asks the server whether the alias is free and then sets it.
 * Both calls share the _busy flag, so only one server round trip runs at a time, and _hasUserEdits
 * keeps a refresh from overwriting unsaved typing. Errors are shown in the status line and logged,
 * not thrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer
{
    internal sealed class MachineAliasInlineEditor : StackPanel
    {
        const string LogPrefix = "MachineAliasInlineEditor.cs";
        readonly TextBlock _title;
        readonly TextBox _input;
        readonly Button _save;
        readonly TextBlock _status;
        /// <summary>
        /// Set for the whole of a refresh or save. Handlers check it to drop re-entrant calls and
        /// to ignore text changes the code makes itself.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Makes the Loaded handler start the server read once, although Loaded can fire again when
        /// the control is re-added to the visual tree.
        /// </summary>
        bool _initialLoadStarted;
        /// <summary>
        /// True from the first keystroke until a save succeeds; while it is true, refreshes leave
        /// the box untouched.
        /// </summary>
        bool _hasUserEdits;

        internal MachineAliasInlineEditor()
        {
            Margin = new Thickness(0, 8, 0, 1);
            Orientation = Orientation.Vertical;

            _title = new TextBlock
            {
                Text = Localization.Get("CustomIdLabel"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeManager.GetBrush("ThemeMutedTextBrush"),
                Margin = new Thickness(1, 0, 0, 4)
            };
            Children.Add(_title);

            var row = new Grid { Height = 35 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _input = new TextBox
            {
                Height = 35,
                MaxLength = 32,
                CharacterCasing = CharacterCasing.Lower,
                FontSize = 13,
                Padding = new Thickness(9, 5, 9, 5),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = ThemeManager.GetBrush("ThemeInputAltBrush"),
                Foreground = ThemeManager.GetBrush("ThemeTextBrush"),
                BorderBrush = new SolidColorBrush(Color.FromRgb(114, 157, 203)),
                BorderThickness = new Thickness(1),
                ToolTip = Localization.Get("CustomIdInvalid")
            };

            _save = new Button
            {
                Content = Localization.Get("AccessPanelSave"),
                Height = 35,
                MinWidth = 71,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 0, 12, 0),
                Background = ThemeManager.GetBrush("ThemeSurfaceBrush"),
                Foreground = ThemeManager.GetBrush("ThemeTextBrush"),
                BorderBrush = ThemeManager.GetBrush("ThemeControlBorderBrush"),
                BorderThickness = new Thickness(1)
            };

            Grid.SetColumn(_input, 0);
            Grid.SetColumn(_save, 1);
            row.Children.Add(_input);
            row.Children.Add(_save);
            Children.Add(row);

            _status = new TextBlock
            {
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(1, 4, 0, 0),
                Visibility = Visibility.Collapsed,
                Foreground = ThemeManager.GetBrush("ThemeMutedTextBrush")
            };
            Children.Add(_status);

            // RefreshAsync writes the box while _busy is true, so this check keeps a value from
            // the server from counting as a user edit.
            _input.TextChanged += (_, _) =>
            {
                if (_busy)
                    return;

                _hasUserEdits = true;
                HideStatus();
            };
            _input.KeyDown += async (_, args) =>
            {
                if (args.Key != System.Windows.Input.Key.Enter)
                    return;

                // Marks Enter as handled so the text box does nothing else with it, then saves as
                // if the button were clicked.
                args.Handled = true;
                await SaveAsync();
            };
            _save.Click += async (_, _) => await SaveAsync();
            Loaded += async (_, _) =>
            {
                // The texts are read from Localization again on every load, so a changed language
                // shows when the panel reappears; only the server read below is limited to once.
                _title.Text = Localization.Get("CustomIdLabel");
                _input.ToolTip = Localization.Get("CustomIdInvalid");
                _save.Content = Localization.Get("AccessPanelSave");

                if (_initialLoadStarted)
                    return;

                _initialLoadStarted = true;
                await RefreshAsync();
            };
            // Re-reads the alias when the panel becomes visible again, but only after the first
            // load, when no call is running and there is no unsaved typing. Hiding also raises
            // this event and is filtered out by IsVisible.
            IsVisibleChanged += async (_, _) =>
            {
                if (IsVisible && _initialLoadStarted && !_busy && !_hasUserEdits)
                    await RefreshAsync();
            };
        }

        /// <summary>
        /// Accepts 3 to 32 characters, each an ASCII lowercase letter or digit. For example,
        /// "office7" passes, "ab" is too short and "my-pc" fails on the hyphen; uppercase letters
        /// also fail.
        /// </summary>
        static bool IsValid(string alias)
        {
            if (alias.Length < 3
                || alias.Length > 32)
                return false;

            foreach (var value in alias)
            {
                bool allowed = value >= 'a' && value <= 'z'
                               || value >= '0' && value <= '9';
                if (!allowed)
                    return false;
            }
            return true;
        }

        async Task RefreshAsync()
        {
            // Skipped while another call runs or while the user has unsaved text, so a refresh can
            // neither overlap a save nor discard typing.
            if (_busy || _hasUserEdits)
                return;

            _busy = true;
            _save.IsEnabled = false;
            try
            {
                string machineId = AccessPasswordService.GetMachineId();
                string machineSecret = LocalMachinePreferences.GetOrCreateMachineSecret();
                using var client = new api();
                var response = await client.GetMachineAliasAsync(machineId, machineSecret);
                // A non-Ok reply is turned into an exception so it takes the same display-and-log
                // path as a network failure.
                if (!response.Ok)
                    throw new InvalidOperationException("Alias read rejected: " + response.Code);

                // Checked again after the await, because the user can start typing while the
                // request is in flight. A null alias from the server shows as an empty box.
                if (!_hasUserEdits)
                    _input.Text = response.Alias ?? "";

                await global::elmetix.elog.log(LogPrefix, nameof(RefreshAsync),
                    $"Alias loaded: machineId={machineId}, alias={response.Alias}, code={response.Code}");
            }
            catch (Exception exception)
            {
                ShowStatus(Localization.Format("ErrorPrefix", FriendlyError(exception)), true);
                await global::elmetix.elog.log(LogPrefix, nameof(RefreshAsync), $"Alias read failed: {exception}");
            }
            finally
            {
                // Runs on success and on failure, so the button is never left disabled.
                _busy = false;
                _save.IsEnabled = true;
            }
        }

        async Task SaveAsync()
        {
            // Validation runs before _busy is set, so an invalid alias only shows the message and
            // returns focus to the box, with no server call.
            if (_busy)
                return;

            string alias = _input.Text ?? "";
            if (!IsValid(alias))
            {
                ShowStatus(Localization.Get("CustomIdInvalid"), true);
                _input.Focus();
                return;
            }

            // Both controls are disabled and the button shows the saving text until the finally
            // block restores them.
            _busy = true;
            _save.IsEnabled = false;
            _input.IsEnabled = false;
            _save.Content = Localization.Get("Saving");
            HideStatus();

            // Read outside the try so the failure log below can include it.
            string machineId = AccessPasswordService.GetMachineId();
            try
            {
                string machineSecret = LocalMachinePreferences.GetOrCreateMachineSecret();
                using var client = new api();
                var availability = await client.CheckMachineAliasAsync(
                    machineId, machineSecret, alias);
                // Availability is checked before the alias is set; a refusal here ends the save
                // without calling SetMachineAliasAsync.
                if (!availability.Ok || !availability.Available)
                {
                    // The taken message is shown when the server answered Ok but not available, or
                    // when any reply carries alias_taken. Otherwise the raw code is shown: for
                    // example, Ok=false with code alias_store_error gives the error prefix plus
                    // that code.
                    ShowStatus(availability.Code == "alias_taken" || availability.Ok
                        ? Localization.Get("CustomIdTaken")
                        : Localization.Format("ErrorPrefix", availability.Code), true);
                    await global::elmetix.elog.log(LogPrefix, nameof(SaveAsync),
                        $"Alias unavailable: machineId={machineId}, alias={alias}, code={availability.Code}");
                    return;
                }

                var response = await client.SetMachineAliasAsync(machineId, machineSecret, alias);
                // The save counts only if the server echoes the same alias, compared ordinally;
                // any other echoed value is treated as a failure.
                if (!response.Ok
                    || !string.Equals(response.Alias, alias, StringComparison.Ordinal))
                    throw new InvalidOperationException("Alias was not confirmed by the server: " + response.Code);

                // Cleared so that later refreshes may load server values again.
                _hasUserEdits = false;
                ShowStatus(Localization.Get("CustomIdSaved"), false);
                await global::elmetix.elog.log(LogPrefix, nameof(SaveAsync),
                    $"Alias saved: machineId={machineId}, alias={response.Alias}, code={response.Code}");
            }
            catch (Exception exception)
            {
                ShowStatus(Localization.Format("ErrorPrefix", FriendlyError(exception)), true);
                await global::elmetix.elog.log(LogPrefix, nameof(SaveAsync),
                    $"Alias save failed: machineId={machineId}, alias={alias}, ex={exception}");
            }
            finally
            {
                _busy = false;
                _save.IsEnabled = true;
                _input.IsEnabled = true;
                _save.Content = Localization.Get("AccessPanelSave");
            }
        }

        /// <summary>
        /// Maps known EViewApiException codes to localized text. Any other exception, or an unknown
        /// code, shows its own message.
        /// </summary>
        static string FriendlyError(Exception exception)
        {
            if (exception is not EViewApiException apiException)
                return exception.Message;

            return apiException.Code switch
            {
                "alias_taken" => Localization.Get("CustomIdTaken"),
                "alias_invalid" => Localization.Get("CustomIdInvalid"),
                "machine_secret_rejected" => Localization.Get("ServerConnectionUnavailable"),
                "alias_store_error" => Localization.Get("ServerConnectionUnavailable"),
                _ => apiException.Message
            };
        }

        void HideStatus()
        {
            _status.Text = "";
            _status.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// error selects the error brush, otherwise the success brush. The line stays visible until
        /// HideStatus runs, which typing triggers.
        /// </summary>
        void ShowStatus(string message, bool error)
        {
            _status.Foreground = error
                ? ThemeManager.GetBrush("ThemeErrorTextBrush")
                : ThemeManager.GetBrush("ThemeAccessSuccessTextBrush");
            _status.Text = message;
            _status.Visibility = Visibility.Visible;
        }
    }
}
