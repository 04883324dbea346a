/*
 * Handles three events for a remote session window: a paste pressed on the host while a remote
 * file copy is armed, a relay line carrying a peer hint for a direct link, and the end of one file
 * in an incoming transfer. A helper opens a local folder in Explorer. The paste handler finds the
 * window that owns the remote clipboard through a shared weak reference read under a lock, then
 * sets up the paste target before it requests the files. The hint handler keeps the last hint in
 * instance state to spot repeats and updates the direct-link crypto key under its own lock before
 * it starts probes. The file end handler closes the stream held in the transfer's file entry and
 * records the path only if that close succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// Handlers of RemoteWindow for a Ctrl+V on the host, the relay's P2P_PEER line and the file
    /// end packet (type 92), and the Explorer open of a folder.
    /// </summary>
    public partial class RemoteWindow : Window
    {
        /// <summary>
        /// Static because the acting window comes from the shared clipboard owner reference, not
        /// from the window that received the call.
        /// </summary>
        private static async Task HandleHostCtrlVAsync(string from)
        {
            // The owner stays null if no owner is set or its weak target has been collected, and
            // the handler then stops.
            RemoteWindow owner = null;
            lock (ClipboardOwnerLock)
            {
                RemoteClipboardOwner?.TryGetTarget(out owner);
            }

            // A session id of zero or less means there is no live session to pull files from.
            if (owner == null || owner._currentSid <= 0 || !owner.IsRemoteCopyPasteArmed())
                return;

            // A local clipboard change made after the remote copy takes precedence, so no remote
            // request is made.
            if (owner.LocalClipboardChangedAfterRemoteCopy())
            {
                owner.LocalClipboardWinsOverRemoteCopy("host-paste-handler-local-sequence-newer");
                return;
            }

            // Goes on only when the foreground window is an Explorer paste target.
            if (!IsForegroundExplorerPasteTargetFast())
                return;

            // The latest entry must be a file set copied from the remote peer in this same
            // session; for example, a copy made in session 7 is not pasted when _currentSid is 8.
            var latestCopy = ClipboardSystem.GetLatestCopy();
            if (latestCopy == null ||
                latestCopy.Origin != ClipboardSystemOrigin.RemotePeer ||
                latestCopy.Kind != ClipboardSystemKind.Files ||
                latestCopy.SessionId != owner._currentSid)
                return;

            var target = GetForegroundPasteTargetInfo();
            // When the target cannot be set as a direct download target, a local paste replay is
            // armed for it and the log shows its fallback path; otherwise any pending replay is
            // cleared.
            bool direct = owner.TrySetPendingRemoteDownloadTarget(target, from);
            if (!direct)
                owner.ArmLocalPasteReplay(target);
            else
                owner.ClearLocalPasteReplay();

            await global::elmetix.elog.log(
                elogPrefix,
                "HandleHostCtrlVAsync",
                $"CLIPSYS HOST-PASTE sid={owner._currentSid} kind=Files target={(direct ? target.Path : target.FallbackPath)} direct={direct} source={target.Source}",
                true,
                "HandleHostCtrlVAsync");

            // The target and replay state are set before the request goes out, so they are already
            // in place when the request is made.
            await owner.RequestRemoteClipboardFilesAsync(from);
        }

        /// <summary>
        /// Any exception is caught and logged, so a bad hint never escapes to the caller.
        /// </summary>
        private async Task HandleP2PPeerLineAsync(string line, string from)
        {
            try
            {
                if (logsLocal)
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"P2P peer hint line received, chars={line?.Length ?? 0}",
                        logsLocal,
                        "HandleP2PPeerLineAsync");

                // A null line is logged as chars=0 and then ignored.
                if (line == null)
                    return;

                var hint = ParseP2PPeerHint(line);
                if (hint == null)
                {
                    if (logsLocal)
                        await global::elmetix.elog.log(
                            elogPrefix,
                            from,
                            "P2P_PEER parse failed",
                            logsLocal,
                            "HandleP2PPeerLineAsync");
                    return;
                }

                // The classic endpoint is applied before the comparison and before the hint is
                // stored, so both the duplicate test and later steps see the hint after that step.
                ApplyClassicEndpointToHint(hint);
                var previous = _lastP2PHint;
                // Ports for TCP and P2P UDP, role, reason and crypto key are not compared, so a
                // hint that changes only its key still counts as a duplicate, yet it updates the
                // crypto state below.
                bool duplicate = previous != null &&
                    previous.Sid == hint.Sid &&
                    previous.PeerId == hint.PeerId &&
                    string.Equals(previous.Token, hint.Token, StringComparison.Ordinal) &&
                    string.Equals(previous.PeerPublicUdp, hint.PeerPublicUdp, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(previous.PeerLan, hint.PeerLan, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(previous.PeerLans, hint.PeerLans, StringComparison.OrdinalIgnoreCase);
                // The hint is stored even when it is a duplicate, so the next line is compared
                // with the newest hint.
                _lastP2PHint = hint;

                // Runs only on the first hint or when the key changes. A 64-character key on an
                // encrypted control channel records the negotiation tick and clears the fallback
                // flag; any other key resets the tick to 0.
                if (previous == null || !string.Equals(previous.CryptoKey, hint.CryptoKey, StringComparison.Ordinal))
                {
                    if (_controlEncrypted && hint.CryptoKey.Length == 64)
                    {
                        Interlocked.Exchange(ref _p2pCryptoNegotiatedTick, Environment.TickCount64);
                        Interlocked.Exchange(ref _p2pCryptoFallbackRequested, 0);
                    }
                    else
                    {
                        Interlocked.Exchange(ref _p2pCryptoNegotiatedTick, 0L);
                    }
                }

                lock (_p2pDirectLock)
                {
                    // The live direct-link key changes only if the link is ready for this hint's
                    // session; an unencrypted channel or a key of any other length sets it to
                    // empty.
                    if (_p2pDirectReady && _p2pDirectSid == hint.Sid)
                    {
                        _p2pDirectCryptoKey = _controlEncrypted && hint.CryptoKey.Length == 64 ? hint.CryptoKey : "";
                    }
                }

                // The title refresh is posted to the UI thread and is not awaited.
                Dispatcher.BeginInvoke(new Action(UpdateTitleWithLastTxRouteNow));

                var endpoints = string.Join(",", BuildP2PEndpoints(hint));
                if (logsLocal)
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"P2P hint sid={hint.Sid} encrypted={!string.IsNullOrWhiteSpace(hint.CryptoKey)} peer={hint.PeerId} role={hint.PeerRole} udp={hint.PeerPublicUdp} tcp={hint.PeerPublicTcp} lan={hint.PeerLan} p2pUdp={hint.PeerP2PUdp} reason={hint.Reason} duplicate={duplicate} endpoints={endpoints}",
                        logsLocal,
                        "HandleP2PPeerLineAsync");

                // Prefers the P2P cancellation source, then the window's source, then None.
                var token = _p2pCts?.Token ?? _cts?.Token ?? CancellationToken.None;
                StartSameLanProbeBurst(hint, token, from);
                await TryPromoteClassicPeerSeenAsync(hint, "classic-punch-pending", from);

                // A repeated hint starts no retry loop and sends a kick only while the direct link
                // is not ready.
                if (duplicate)
                {
                    if (!IsP2PDirectReady())
                        RequestP2PProbeKick(hint, "duplicate-hint", false, token);
                    return;
                }

                // A new hint sends a kick with the flag set to true and starts a retry loop.
                RequestP2PProbeKick(hint, "new-hint", true, token);
                StartP2PProbeRetryLoop(hint, token, from);
            }
            catch (Exception ex)
            {
                if (logsLocal)
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        "HandleP2PPeerLineAsync ex: " + ex?.ToString(),
                        logsLocal,
                        "HandleP2PPeerLineAsync");
            }
        }

        /// <summary>
        /// Returns true only if an Explorer process was started. A blank or missing folder, or any
        /// exception, gives false.
        /// </summary>
        private static async Task<bool> OpenFolderInExplorerAsync(string folder, string from)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    if (logsLocal)
                        await global::elmetix.elog.log(
                            elogPrefix,
                            from,
                            "Explorer open skipped. folder missing: " + folder,
                            logsLocal,
                            "OpenFolderInExplorerAsync");
                    return false;
                }

                if (logsLocal)
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        "Explorer open requested. folder=" + folder + ", user=" + Environment.UserName,
                        logsLocal,
                        "OpenFolderInExplorerAsync");

                // The folder is wrapped in quotes so a path with spaces reaches Explorer as one
                // argument.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder + "\"",
                    UseShellExecute = true
                };
                // With shell execute, Process.Start can return null when no new process is
                // started, and the result is then false.
                using var process = Process.Start(startInfo);

                if (logsLocal)
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        "Explorer open result. folder=" + folder + ", pid=" + (process?.Id.ToString() ?? "null"),
                        logsLocal,
                        "OpenFolderInExplorerAsync");

                return process != null;
            }
            catch (Exception ex)
            {
                if (logsLocal)
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        "Explorer open failed. folder=" + folder + ", ex=" + ex.Message,
                        logsLocal,
                        "OpenFolderInExplorerAsync");
                return false;
            }
        }

        private async Task ReceiveFileEndAsync(byte[] payload, int idx, string from)
        {
            // Reads two big-endian 32-bit ids from idx onward. An unknown transfer or file id is
            // ignored without a log entry.
            int transferId = ReadI32BE(payload, ref idx);
            int fileId = ReadI32BE(payload, ref idx);

            if (!_incomingFileTransfers.TryGetValue(transferId, out var transfer))
                return;

            if (!transfer.Files.TryGetValue(fileId, out var entry))
                return;

            // The stream is closed before the existence check so the file is complete on disk.
            // A file whose final flush fails is not recorded as completed.
            bool closed = true;
            try { entry.Stream?.Dispose(); } catch { closed = false; }
            // The reference is dropped even when Dispose threw.
            entry.Stream = null;

            // Directory entries are never recorded as completed paths.
            if (closed && !entry.IsDirectory && File.Exists(entry.LocalPath))
                transfer.CompletedPaths.Add(entry.LocalPath);

            if (logsLocal)
                await global::elmetix.elog.log(
                    elogPrefix,
                    from,
                    $"File end transferId={transferId}, fileId={fileId}, relative={entry.RelativePath}, localPath={entry.LocalPath}, exists={File.Exists(entry.LocalPath)}, bytes={entry.ReceivedBytes}",
                    logsLocal,
                    "ReceiveFileEndAsync");
        }
    }
}
