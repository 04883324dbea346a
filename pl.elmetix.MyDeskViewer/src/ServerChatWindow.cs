/*
 * Shows a single text-chat window that runs in one of two modes. As a viewer, it opens its own
 * connection to the configured server, authenticates, and asks for a chat with a target peer. As
 * the incoming side, it is given a chat id and a send delegate and opens no socket. Protocol lines
 * read in the loop are applied to window state through the Dispatcher. Each outgoing message gets
 * a fresh Guid, is Base64-encoded, and is resent up to three times until a matching CHAT_ACK
 * completes its pending entry. Received ids are deduplicated over the last 256, and a static map
 * lets a peer's open viewer window be reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace pl.elmetix.MyDeskViewer
{
    internal sealed class ServerChatWindow : Window
    {
        /// <summary>
        /// Viewer windows keyed by GetTargetKey and compared case-insensitively. Only OpenForPeer
        /// adds entries, and Closed removes an entry only while it still points to the closing
        /// window, so a replacement window is never dropped.
        /// </summary>
        private static readonly Dictionary<string, ServerChatWindow> ViewerWindows = new(StringComparer.OrdinalIgnoreCase);
        private readonly DirectChatPanel _chat;
        private readonly Func<string, CancellationToken, Task> _senderSend;
        private readonly PeerInfo _target;
        private readonly CancellationTokenSource _stop = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Outgoing message ids awaiting CHAT_ACK. Acknowledge sets an entry true, FailPending sets
        /// all entries false, and SendMessageAsync removes its own entry when done.
        /// </summary>
        private readonly Dictionary<Guid, TaskCompletionSource<bool>> _pending = new();
        /// <summary>
        /// Together with _receivedOrder, holds the ids of the most recent 256 received messages so
        /// that a resent CHAT_RECV is shown only once.
        /// </summary>
        private readonly HashSet<Guid> _received = new();
        private readonly Queue<Guid> _receivedOrder = new();
        private TcpClient _tcp;
        private Stream _stream;
        private StreamReader _reader;
        private StreamWriter _writer;
        private bool _connected;
        /// <summary>
        /// Marks that the chat ended from the other side or through a failure. Closing then skips
        /// CHAT_CLOSE, and OpenForPeer replaces the window instead of reusing it.
        /// </summary>
        private bool _remoteClosed;
        /// <summary>
        /// Empty for a viewer window until CHAT_READY supplies an id. The Length == 32 checks treat
        /// any other value as no chat yet.
        /// </summary>
        private string _chatId;

        private ServerChatWindow(string title, string chatId, PeerInfo target, Func<string, CancellationToken, Task> senderSend)
        {
            _chatId = chatId;
            _target = target;
            _senderSend = senderSend;
            Title = "Chat - " + title;
            Width = 335;
            Height = 445;
            MinWidth = 325;
            MinHeight = 285;
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = ThemeManager.GetBrush("ThemeSurfaceBrush");
            // The panel calls SendMessageAsync, which returns true only after the message was
            // acknowledged.
            _chat = new DirectChatPanel(true) { SendAsync = SendMessageAsync };
            Content = _chat;
            InputClipboardMenus.Enable(this);
            // Only a viewer window, which has a target, opens its own connection.
            Loaded += (_, _) => { if (_target != null) _ = ConnectViewerAsync(); };
            // Cancelling _stop ends the read loop, and failing pending sends releases any
            // SendMessageAsync still waiting for an ack. CHAT_CLOSE goes out only if a chat id was
            // assigned and the other side has not already closed.
            Closing += (_, _) => { _stop.Cancel(); FailPending(); if (!_remoteClosed && _chatId.Length == 32) _ = TrySendAsync("CHAT_CLOSE " + _chatId); };
            Closed += (_, _) => { DisposeTransport(); _sendLock.Dispose(); _stop.Dispose(); if (_target != null) { string key = GetTargetKey(_target); if (ViewerWindows.TryGetValue(key, out var current) && ReferenceEquals(current, this)) ViewerWindows.Remove(key); } };
        }

        /// <summary>
        /// Example: DeviceId "d1", Login "u1" and Id 7 give the key "d1|u1|7".
        /// </summary>
        private static string GetTargetKey(PeerInfo peer) => $"{peer.DeviceId}|{peer.Login}|{peer.Id}";

        internal static void OpenForPeer(PeerInfo peer)
        {
            string key = GetTargetKey(peer);
            // A visible window for the same peer is brought forward, unless its chat already
            // ended; in that case it is closed and a fresh window replaces it in the map.
            if (ViewerWindows.TryGetValue(key, out var existing) && existing.IsVisible)
            {
                if (existing._remoteClosed) existing.Close();
                else
                {
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                    existing.Activate();
                    existing._chat.FocusInput();
                    return;
                }
            }
            // The empty chat id is filled in later by CHAT_READY.
            var window = new ServerChatWindow(peer.DisplayName, "", peer, null);
            ViewerWindows[key] = window;
            window.Show();
        }

        internal static ServerChatWindow OpenIncoming(string chatId, string viewerName, Func<string, CancellationToken, Task> send)
        {
            // The incoming side starts out connected because the chat already exists and its lines
            // go out through the supplied delegate.
            var window = new ServerChatWindow(viewerName, chatId, null, send) { _connected = true };
            window._chat.SetConnected(true);
            window.Show();
            return window;
        }

        private async Task ConnectViewerAsync()
        {
            try
            {
                if (_target == null) return;
                // The 20-second limit covers only the credential fetch, the connection and the
                // handshake. The read loop below uses _stop.Token alone, so an idle chat does not
                // time out.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                var credentials = await LoginSessionService.GetControlSessionCredentialsAsync(timeout.Token);
                var secure = await SecureTransport.ConnectWithFallbackAsync(ClientWindow.serwerIP.Trim(), ClientWindow.serwerPORT, timeout.Token);
                _tcp = secure.Tcp;
                _stream = secure.Stream;
                _reader = new StreamReader(_stream, Encoding.UTF8, true, leaveOpen: true);
                _writer = new StreamWriter(_stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                await TrySendAsync("AUTH " + credentials.Token + " " + credentials.DeviceId, timeout.Token);
                bool authenticated = false;
                // Until OK AUTH arrives, unrelated lines are skipped. SVPING is answered with
                // SVPONG plus the text after its 7-character prefix, and ERROR AUTH aborts the
                // connection.
                while (!authenticated)
                {
                    string line = await ReadAsync(timeout.Token);
                    if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                        await TrySendAsync("SVPONG " + line[7..].Trim(), timeout.Token);
                    else if (line.StartsWith("OK AUTH", StringComparison.OrdinalIgnoreCase)) authenticated = true;
                    else if (line.StartsWith("ERROR AUTH", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Chat account authentication failed.");
                }
                // Handshake order: role, name, device id, version, then the request for a chat
                // with the target's Id. CHAT_READY is handled in the loop below.
                await TrySendAsync("ROLE client", timeout.Token);
                await TrySendAsync("NAME " + Environment.MachineName.ToLowerInvariant(), timeout.Token);
                await TrySendAsync("DEVICEID " + MainWindow.machine_id, timeout.Token);
                await TrySendAsync("VERSION " + (typeof(App).Assembly.GetName().Version?.ToString() ?? "0"), timeout.Token);
                await TrySendAsync($"CHAT_OPEN {_target.Id}", timeout.Token);
                while (!_stop.IsCancellationRequested)
                {
                    string line = await ReadAsync(_stop.Token);
                    if (line.StartsWith("SVPING ", StringComparison.OrdinalIgnoreCase))
                        await TrySendAsync("SVPONG " + line[7..].Trim());
                    else
                        await HandleViewerLineAsync(line);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!_stop.IsCancellationRequested)
                    await Dispatcher.InvokeAsync(() => { _connected = false; _remoteClosed = true; _chat.SetConnected(false); Title = "Chat - disconnected (" + ex.Message + ")"; });
            }
            finally
            {
                // Runs after a normal exit or an error, but not while the window is closing, so
                // pending sends fail instead of waiting for acks that cannot arrive.
                if (!_stop.IsCancellationRequested)
                    await Dispatcher.InvokeAsync(() => { _connected = false; _remoteClosed = true; _chat.SetConnected(false); FailPending(); });
            }
        }

        private async Task<string> ReadAsync(CancellationToken ct)
        {
            // A null line means the stream ended. It becomes an IOException so that the loop
            // leaves through the catch.
            var reader = _reader ?? throw new IOException("Chat connection unavailable.");
            return await reader.ReadLineAsync(ct) ?? throw new IOException("Chat server disconnected.");
        }

        private async Task HandleViewerLineAsync(string line)
        {
            // Expects CHAT_READY <id> plus at least one more field. The id must parse as a Guid in
            // 32-digit N format.
            if (line.StartsWith("CHAT_READY ", StringComparison.Ordinal))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || !Guid.TryParseExact(parts[1], "N", out _)) return;
                await Dispatcher.InvokeAsync(() => { _chatId = parts[1]; _connected = true; _chat.SetConnected(true); _chat.FocusInput(); });
            }
            else if (line.StartsWith("CHAT_RECV ", StringComparison.Ordinal))
            {
                // Expects CHAT_RECV <chatId> <msgId> <base64>. Splitting into at most 4 parts
                // keeps everything after the third field together.
                var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 4 || parts[1] != _chatId || !Guid.TryParseExact(parts[2], "N", out var id)) return;
                try
                {
                    // Strict UTF-8 decoding throws on invalid bytes. Bad Base64 or bad UTF-8 drops
                    // the line without sending an ack.
                    string text = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(parts[3]));
                    await Dispatcher.InvokeAsync(() => Receive(id, text));
                    // The ack goes out even for a duplicate id, which Receive ignores, so the
                    // sender can stop resending.
                    await TrySendAsync($"CHAT_ACK {_chatId} {id:N}");
                }
                catch (Exception ex) when (ex is FormatException or DecoderFallbackException) { }
            }
            else if (line.StartsWith("CHAT_ACK ", StringComparison.Ordinal))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && parts[1] == _chatId && Guid.TryParseExact(parts[2], "N", out var id)) await Dispatcher.InvokeAsync(() => Acknowledge(id));
            }
            else if (line.StartsWith("CHAT_CLOSED ", StringComparison.Ordinal) && line[12..].Trim() == _chatId)
                await Dispatcher.InvokeAsync(CloseByRemote);
            else if (line.StartsWith("ERROR CHAT_", StringComparison.Ordinal))
                await Dispatcher.InvokeAsync(() => { _connected = false; _remoteClosed = true; _chat.SetConnected(false); Title = "Chat - " + line; FailPending(); });
        }

        internal void Receive(Guid id, string text)
        {
            // Example: with 256 ids stored, a 257th id dequeues and forgets the oldest, so a very
            // late duplicate of that message would be shown again.
            if (!_received.Add(id)) return;
            _receivedOrder.Enqueue(id);
            while (_receivedOrder.Count > 256) _received.Remove(_receivedOrder.Dequeue());
            _chat.AppendIncoming(text, null);
        }

        internal void Acknowledge(Guid id)
        {
            // Unknown or already removed ids are ignored, and TrySetResult keeps a second ack from
            // throwing.
            if (_pending.TryGetValue(id, out var ack)) ack.TrySetResult(true);
        }

        internal void CloseByRemote()
        {
            _remoteClosed = true;
            _connected = false;
            _chat.SetConnected(false);
            FailPending();
        }

        private void FailPending()
        {
            // Completing with false makes a waiting SendMessageAsync return false at once.
            foreach (var ack in _pending.Values) ack.TrySetResult(false);
            _pending.Clear();
        }

        private async Task<bool> SendMessageAsync(string text)
        {
            // Sending needs a live chat and a 32-character chat id.
            if (!_connected || _chatId.Length != 32) return false;
            var id = Guid.NewGuid();
            var body = DirectChatProtocol.CreateMessage(id, text);
            // A null result from DirectChatProtocol.CreateMessage rejects the text before anything
            // is sent.
            if (body == null) return false;
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            // RunContinuationsAsynchronously keeps the awaiting sender from resuming inline when
            // Acknowledge runs on the UI thread.
            var ack = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = ack;
            try
            {
                // The waits after the three sends are 1100, 1500 and 1900 ms. The same id is
                // reused on each resend, so the receiver's dedup shows the message once. Any
                // exception counts as undelivered, and the finally always drops the pending entry.
                for (int retry = 0; retry < 3 && _connected && !_stop.IsCancellationRequested; retry++)
                {
                    await TrySendAsync($"CHAT_MSG {_chatId} {id:N} {encoded}");
                    if (await Task.WhenAny(ack.Task, Task.Delay(1100 + 400 * retry)) == ack.Task) return await ack.Task;
                }
                return false;
            }
            catch { return false; }
            finally { _pending.Remove(id); }
        }

        private async Task TrySendAsync(string line, CancellationToken ct = default)
        {
            // Incoming windows write through the supplied delegate instead of a socket.
            if (_senderSend != null)
            {
                await _senderSend(line, ct);
                return;
            }
            var writer = _writer ?? throw new IOException("Chat connection unavailable.");
            // Writes from the read loop (acks, pongs) and from message sends are serialized so
            // that whole lines never interleave.
            await _sendLock.WaitAsync(ct);
            try { await writer.WriteLineAsync(line).WaitAsync(ct); }
            finally { _sendLock.Release(); }
        }

        private void DisposeTransport()
        {
            // Each dispose is guarded separately so one failure does not skip the rest. The reader
            // and writer were opened with leaveOpen, so the stream and TCP client need their own
            // disposal.
            try { _reader?.Dispose(); } catch { }
            try { _writer?.Dispose(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Dispose(); } catch { }
        }
    }
}
