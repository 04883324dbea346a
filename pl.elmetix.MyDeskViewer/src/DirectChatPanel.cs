using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// The chat view ServerChatWindow hosts: the conversation, an input box and a send button. The
/// owner sends through SendAsync (true once the other side acknowledged) and feeds incoming text
/// through AppendIncoming.
/// </summary>
internal sealed class DirectChatPanel : DockPanel
{
    private readonly StackPanel _messages = new() { Margin = new Thickness(8) };
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input;
    private readonly Button _send;

    /// <param name="ownWindow">True when the panel fills a chat window of its own and draws its background.</param>
    public DirectChatPanel(bool ownWindow)
    {
        if (ownWindow)
            SetResourceReference(BackgroundProperty, "ThemeSurfaceBrush");
        _input = new TextBox { MaxLength = DirectChatProtocol.MaxTextBytes, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 6, 8), MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
        _send = new Button { Width = 40, Margin = new Thickness(0, 0, 8, 8), Content = new Image { Source = DirectChatIcons.Load(ThemeManager.GetBrush("ThemeTextBrush")), Width = 20, Height = 20 } };
        var bottom = new DockPanel();
        DockPanel.SetDock(_send, Dock.Right);
        bottom.Children.Add(_send);
        bottom.Children.Add(_input);
        SetDock(bottom, Dock.Bottom);
        Children.Add(bottom);
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _messages };
        Children.Add(_scroll);

        _send.Click += async (_, _) => await SendInputAsync();
        _input.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await SendInputAsync();
        };
        SetConnected(false);
    }

    public Func<string, Task<bool>> SendAsync { get; set; }

    public void FocusInput() => _input.Focus();

    public void SetConnected(bool connected)
    {
        _input.IsEnabled = connected;
        _send.IsEnabled = connected;
    }

    /// <summary>
    /// A null sender takes the name from a forwarded "[From: name]" label when the text has one.
    /// </summary>
    public void AppendIncoming(string text, string sender)
    {
        if (sender == null && DirectChatProtocol.TryReadForwardedMessage(text, out var forwardedFrom, out var message))
        {
            sender = forwardedFrom;
            text = message;
        }
        Append(sender, text, false);
    }

    private async Task SendInputAsync()
    {
        var text = _input.Text.Trim();
        if (text.Length == 0 || SendAsync == null) return;
        _send.IsEnabled = false;
        try
        {
            // The text stays in the box when it was not delivered, so it can be sent again.
            if (await SendAsync(text))
            {
                Append(null, text, true);
                _input.Clear();
            }
        }
        finally
        {
            _send.IsEnabled = _input.IsEnabled;
            _input.Focus();
        }
    }

    private void Append(string sender, string text, bool own)
    {
        var line = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(sender) ? text : sender + ": " + text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(own ? 40 : 0, 2, own ? 0 : 40, 2),
            HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        line.SetResourceReference(TextBlock.ForegroundProperty, own ? "ThemeTextBrush" : "ThemeMutedTextBrush");
        _messages.Children.Add(line);
        _scroll.ScrollToEnd();
    }
}
