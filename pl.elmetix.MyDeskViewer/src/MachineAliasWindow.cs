/*
 * Shows a fixed-size modal dialog for reading, checking, setting and clearing this machine's alias
 * on the server, next to the unchanged machine ID. Each of the four actions goes through
 * ExecuteAsync with an operation string. The get runs on load and fills in the current alias,
 * which later decides whether removal goes to the server. A _busy flag disables all three buttons
 * during a call so requests never overlap, and the status line reports progress, results and
 * mapped server error codes.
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
    internal sealed class MachineAliasWindow : Window
    {
        const string LogPrefix = "MachineAliasWindow.cs";
        readonly TextBox _aliasTextBox;
        readonly TextBlock _currentText;
        readonly TextBlock _statusText;
        readonly Button _checkButton;
        readonly Button _saveButton;
        readonly Button _removeButton;
        /// <summary>
        /// True during a server call. While it is set, ExecuteAsync returns at once and the
        /// TextChanged handler leaves the status alone.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Alias last returned by get, set or clear. Empty means none is assigned, so Remove then
        /// only reports that and skips the server.
        /// </summary>
        string _currentAlias = "";

        /// <summary>
        /// Opens the dialog modally over owner. Any exception from building or showing it is logged
        /// without waiting and shown in a message box instead of propagating.
        /// </summary>
        internal static void ShowFor(Window owner)
        {
            try
            {
                var window = new MachineAliasWindow { Owner = owner };
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                _ = global::elmetix.elog.log(LogPrefix, nameof(ShowFor), $"Cannot open alias window: {exception}");
                MessageBox.Show(owner, exception.Message, "Machine alias", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        MachineAliasWindow()
        {
            Title = "Change own ID (alias)";
            Width = 460;
            Height = 330;
            MinWidth = 460;
            MinHeight = 330;
            // Equal minimum and maximum sizes, together with NoResize, keep the dialog at 460 by
            // 330.
            MaxWidth = 460;
            MaxHeight = 330;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 242));
            FontFamily = new FontFamily("Segoe UI");
            InputClipboardMenus.Enable(this);

            var layout = new StackPanel { Margin = new Thickness(20) };
            layout.Children.Add(new TextBlock
            {
                Text = "Your permanent Machine ID remains unchanged",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(27, 45, 32)),
                Margin = new Thickness(0, 0, 0, 8)
            });
            layout.Children.Add(new TextBlock
            {
                Text = "Machine ID: " + AccessPasswordService.GetMachineId(),
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 0, 0, 6)
            });
            _currentText = new TextBlock { Text = "Current alias: loading...", Margin = new Thickness(0, 0, 0, 10) };
            layout.Children.Add(_currentText);
            layout.Children.Add(new TextBlock
            {
                Text = "New alias (3-32 characters: a-z, 0-9; no spaces)",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            });
            _aliasTextBox = new TextBox
            {
                Height = 32,
                FontSize = 14,
                Padding = new Thickness(8, 4, 8, 4),
                MaxLength = 32,
                CharacterCasing = CharacterCasing.Lower,
                Margin = new Thickness(0, 0, 0, 10)
            };
            layout.Children.Add(_aliasTextBox);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            _checkButton = MakeButton("Check availability");
            _saveButton = MakeButton("Save alias");
            _removeButton = MakeButton("Remove alias");
            buttons.Children.Add(_checkButton);
            buttons.Children.Add(_saveButton);
            buttons.Children.Add(_removeButton);
            layout.Children.Add(buttons);

            _statusText = new TextBlock
            {
                Text = "Connecting to machine alias service...",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 13, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(65, 85, 71))
            };
            layout.Children.Add(_statusText);
            Content = layout;

            _checkButton.Click += async (_, _) => await ExecuteAsync("check");
            _saveButton.Click += async (_, _) => await ExecuteAsync("set");
            _removeButton.Click += async (_, _) => await ExecuteAsync("clear");
            // Typing replaces any earlier result with a hint. During a call, the code's own writes
            // to the box are skipped so the call's status survives.
            _aliasTextBox.TextChanged += (_, _) =>
            {
                if (!_busy)
                    _statusText.Text = "Check the name and save it to use in remote connections.";
            };
            // Loads the current alias as soon as the window appears.
            Loaded += async (_, _) => await ExecuteAsync("get");
        }

        static Button MakeButton(string title)
        {
            return new Button
            {
                Content = title,
                Height = 31,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 7, 0),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(174, 192, 179))
            };
        }

        /// <summary>
        /// Same rule as the dialog's hint text: 3 to 32 characters of a-z or 0-9 only. For example,
        /// "desk01" passes, while "Desk01" and "desk 01" fail.
        /// </summary>
        static bool Valid(string value)
        {
            if (value.Length < 3
                || value.Length > 32)
                return false;

            foreach (var c in value)
            {
                if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one of "get", "check", "set" or "clear". Only check and set need a valid name, and
        /// clear is sent as setting an empty alias.
        /// </summary>
        async Task ExecuteAsync(string operation)
        {
            if (_busy)
                return;

            string machineId = AccessPasswordService.GetMachineId();
            // Trimmed, so spaces around the name are ignored for check and set; spaces inside it
            // still fail Valid.
            string desired = _aliasTextBox.Text.Trim();
            // The local checks run before _busy is set, so a rejected name or an empty clear needs
            // no cleanup.
            if ((operation == "check" || operation == "set") && !Valid(desired))
            {
                SetStatus("Invalid name. Use 3-32 lowercase letters or digits only.", true);
                return;
            }
            if (operation == "clear" && _currentAlias.Length == 0)
            {
                SetStatus("No alias is currently assigned.", false);
                return;
            }

            _busy = true;
            _checkButton.IsEnabled = false;
            _saveButton.IsEnabled = false;
            _removeButton.IsEnabled = false;
            SetStatus("Contacting the server...", false);

            try
            {
                string machineSecret = LocalMachinePreferences.GetOrCreateMachineSecret();
                using var client = new api();
                EViewApiMachineAliasResponse response = operation switch
                {
                    "get" => await client.GetMachineAliasAsync(machineId, machineSecret),
                    "check" => await client.CheckMachineAliasAsync(machineId, machineSecret, desired),
                    "set" => await client.SetMachineAliasAsync(machineId, machineSecret, desired),
                    "clear" => await client.SetMachineAliasAsync(machineId, machineSecret, ""),
                    _ => throw new InvalidOperationException("Unknown operation.")
                };
                // A non-Ok reply is thrown as a plain InvalidOperationException and ends up in the
                // general catch below.
                if (!response.Ok)
                    throw new InvalidOperationException("Server rejected the operation: " + response.Code);

                // Only operations that return the stored alias update the display; check leaves
                // the current alias and the box as they were. For clear, the server's reply, not
                // the empty request, decides what is shown.
                if (operation == "get" || operation == "set" || operation == "clear")
                {
                    _currentAlias = response.Alias ?? "";
                    _currentText.Text = "Current alias: " + (_currentAlias.Length == 0 ? "not set" : _currentAlias);
                    _aliasTextBox.Text = _currentAlias;
                }

                if (operation == "check")
                    SetStatus(response.Available ? "This alias is available." : "This alias is already taken.", !response.Available);
                else
                    SetStatus(operation == "get" ? "Choose an alias to make connections easier."
                        : "Alias saved on the server. Permanent Machine ID is unchanged.", false);

                await global::elmetix.elog.log(LogPrefix, nameof(ExecuteAsync),
                    $"operation={operation}, machineId={machineId}, alias={desired}, returned={response.Alias}, available={response.Available}, code={response.Code}");
            }
            catch (EViewApiException exception)
            {
                string message = exception.Code switch
                {
                    "machine_secret_rejected" => "This computer is not yet registered or has not completed MACHINE_BIND. Check the Sender connection.",
                    "alias_taken" => "Alias already in use. Choose another.",
                    "alias_invalid" => "Invalid alias (3-32 characters, lowercase a-z and 0-9).",
                    "alias_store_error" => "Server alias storage is unavailable. Check SQL migration and server logs.",
                    _ => exception.Message
                };
                SetStatus(message, true);
                await global::elmetix.elog.log(LogPrefix, nameof(ExecuteAsync),
                    $"operation={operation}, machineId={machineId}, alias={desired}, code={exception.Code}, error={exception}");
            }
            catch (Exception exception)
            {
                SetStatus("Unable to complete operation: " + exception.Message, true);
                await global::elmetix.elog.log(LogPrefix, nameof(ExecuteAsync),
                    $"operation={operation}, machineId={machineId}, alias={desired}, error={exception}");
            }
            finally
            {
                // Re-enables all buttons whatever the outcome.
                _busy = false;
                _checkButton.IsEnabled = true;
                _saveButton.IsEnabled = true;
                _removeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// error selects red text instead of green. The text is replaced, not appended.
        /// </summary>
        void SetStatus(string text, bool error = false)
        {
            _statusText.Text = text;
            _statusText.Foreground = new SolidColorBrush(error
                ? Color.FromRgb(165, 36, 46)
                : Color.FromRgb(48, 92, 52));
        }
    }
}
