// Left out of the build (Compile Remove in MyDeskViewer.csproj). These are the other versions of
// members that RemoteWindow keeps in its binary (packet types 90-95) form: the older "E_" file
// transfer over _conn.http with JSON frames tagged 250 (moved unchanged from
// RemoteWindow.ClipboardFiles.cs) and the instance OpenFolderInExplorerAsync (moved unchanged from
// RemoteWindow.xaml.cs; the static one in RemoteWindow.Handlers.cs is kept). Compiled together with
// the kept versions they collide (CS0111), and they need a transport (_conn.http, N_Utils, E_Send)
// that this product does not have.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using elmetix;

namespace pl.elmetix.MyDeskViewer
{
    public partial class RemoteWindow : Window
    {
        private async Task SendFilesToRemoteClipboardAsync(List<string> rootPaths, string from)
        {
            if (_currentSid <= 0) return;
            if (this._cts == null || !_conn.http.IsConnected) return;

            try
            {
                // Waits for the outgoing queue to drain for up to 400 × 15 ms = 6 s. If it never
                // drains, or the wait is cancelled, the send continues anyway and is checked again
                // below.
                for (int tryNo = 0; tryNo < 400; tryNo++)
                {
                    if (IsPayloadSizeOk(0)) break;

                    await Task.Delay(15, _cts.Token);
                }
            }
            catch
            {
            }

            int transferId = NextControlId();
            string title = rootPaths.Count == 1 ? Path.GetFileName(rootPaths[0]) : "Selected files";
            List<OutgoingFileEntry> entries = BuildOutgoingFileEntries(rootPaths);

            if (entries.Count <= 0) return;

            UpdateFileTransferProgress("Preparing files", title, 0, entries.Sum(x => x.Size));

            string beginJson = JsonSerializer.Serialize(new
            {
                transferId,
                title,
                fileCount = entries.Count(x => !x.IsDirectory),
                folderCount = entries.Count(x => x.IsDirectory),
                totalBytes = entries.Sum(x => x.Size),
                targetMode = "foreground_paste"
            });

            byte[] payload = E_BuildPayload(FileTransferBeginMagic, beginJson);

            // Four bytes are added to the payload length before comparing it with the request body
            // limit. If the begin message alone does not fit, no part of the transfer is sent.
            if (payload.Length + 4 > ClientMaxRequestBodyBytes)
            {
                UpdateFileTransferProgress("File transfer skipped", title, 1, 1);
                ShowFileTransferBalloon("MyDeskViewer clipboard files", "The file transfer is too large for the configured transport buffer.", 6000);
                if (logsLocal) await elog.log(elogPrefix, from, "Clipboard file transfer skipped: begin payload too large.", logsLocal);
                return;
            }

            if (!IsPayloadSizeOk(payload.Length))
            {
                if (logsLocal) await elog.log(elogPrefix, from, "Clipboard file transfer skipped: remote -> server queue is full.", logsLocal);
                return;
            }

            if (_cts == null || !_conn.http.IsConnected) return;

            // If the transfer is cancelled partway, this sends a minimal begin followed by a
            // cancel with the same transferId, so the receiver can close the transfer even if it
            // never saw the first begin. It runs on the thread that cancels, not the UI context,
            // and sends each message only if it fits the size limit.
            using (_cts.Token.Register(() =>
            {
                string beginOnlyJson = JsonSerializer.Serialize(new { transferId, title });
                byte[] beginOnlyPayload = E_BuildPayload(FileTransferBeginMagic, beginOnlyJson);

                if (beginOnlyPayload.Length + 4 <= ClientMaxRequestBodyBytes)
                    E_Send(beginOnlyPayload, false);

                byte[] cancelOnlyPayload = E_BuildPayload(FileTransferCancelledMagic, beginOnlyJson);

                if (cancelOnlyPayload.Length + 4 <= ClientMaxRequestBodyBytes)
                    E_Send(cancelOnlyPayload, false);
            }, useSynchronizationContext: false))
            {
                // If the begin message cannot be queued, the transfer stops before any entry or
                // chunk goes out.
                if (!E_Send(payload, false))
                {
                    UpdateFileTransferProgress("File transfer failed", title, 1, 1);
                    ShowFileTransferBalloon("MyDeskViewer clipboard files", "The file transfer could not be queued.", 6000);
                    if (logsLocal) await elog.log(elogPrefix, from, "Clipboard file transfer could not be queued: transferId=" + transferId, logsLocal);
                    return;
                }

                long totalBytes = entries.Sum(x => x.Size);
                long doneBytes = 0;
                int sentChunks = 0;
                int sentFiles = 0;

                // Only the log below uses this root.
                string stagingSnapshotRoot = BuildClipboardStagingSnapshotRoot(entries, transferId);

                if (logsLocal)
                {
                    await elog.log(elogPrefix, from, "RemoteClipboardStagingSnapshot root: " + stagingSnapshotRoot, logsLocal);
                }

                _cts.Token.ThrowIfCancellationRequested();

                foreach (OutgoingFileEntry entry in entries)
                {
                    _cts.Token.ThrowIfCancellationRequested();

                    byte[] entryJson = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        transferId,
                        fileId = entry.FileId,
                        isDirectory = entry.IsDirectory,
                        size = entry.Size,
                        relativePath = entry.RelativePath
                    });

                    // The length field is two bytes, so metadata longer than 65535 bytes cannot be
                    // framed and ends the whole transfer.
                    if (entryJson.Length > ushort.MaxValue)
                        throw new InvalidOperationException("File entry metadata is too large.");

                    // Entry frame layout: byte 0 is 250, the magic sits at index 1 and 2, bytes 3
                    // and 4 hold the JSON length big-endian, and the JSON starts at index 5.
                    // Example: 300 bytes of JSON gives 0x01, 0x2C.
                    byte[] fileBeginPayload = new byte[5 + entryJson.Length];
                    fileBeginPayload[0] = 250;
                    N_Utils.bytecopy(FileTransferEntryMagic, fileBeginPayload, 1);
                    fileBeginPayload[3] = (byte)((entryJson.Length >> 8) & 0xFF);
                    fileBeginPayload[4] = (byte)(entryJson.Length & 0xFF);
                    Buffer.BlockCopy(entryJson, 0, fileBeginPayload, 5, entryJson.Length);

                    // Entries must arrive in order, before their chunks, so this retries every 25
                    // ms until the send is queued instead of dropping it. Only cancellation ends
                    // the loop.
                    while (!E_Send(fileBeginPayload, false))
                    {
                        _cts.Token.ThrowIfCancellationRequested();

                        await Task.Delay(25, _cts.Token);

                        _cts.Token.ThrowIfCancellationRequested();
                    }

                    // Directories carry no data. Only the entry is sent so the receiver can create
                    // the folder.
                    if (entry.IsDirectory)
                        continue;

                    sentFiles++;

                    // FileShare.ReadWrite lets the file be read while another program still has it
                    // open for writing.
                    using (FileStream fs = new FileStream(entry.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] buffer = new byte[FileTransferChunkBytes];
                        long fileOffset = 0;
                        int n;

                        while ((n = await fs.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                        {
                            _cts.Token.ThrowIfCancellationRequested();

                            // Each chunk carries its own file offset, so the receiver places it by
                            // position rather than relying on arrival order.
                            byte[] chunkPayload = E_BuildFileChunkPayload(transferId, entry.FileId, fileOffset, buffer, n);

                            while (!E_Send(chunkPayload, false))
                            {
                                _cts.Token.ThrowIfCancellationRequested();

                                await Task.Delay(25, _cts.Token);

                                _cts.Token.ThrowIfCancellationRequested();
                            }

                            fileOffset += n;
                            doneBytes += n;
                            sentChunks++;

                            UpdateFileTransferProgress("Sending files", entry.RelativePath, doneBytes, Math.Max(1, totalBytes));

                            // The low six bits are zero on every 64th chunk (64, 128, …). That is
                            // when a 10 ms pause gives the queue a chance to drain.
                            if ((sentChunks & 63) == 0)
                                await Task.Delay(10, _cts.Token);
                        }
                    }
                }

                // The pending paste target is read without taking its lock and is not cleared
                // here. It goes out as both the hash and the target directory of the snapshot.
                string realTargetRoot = _pendingRemoteDownloadTargetDir;

                byte[] payloadSnap = E_BuildRemoteClipboardControlPayloadWithHashAndTarget(
                    tp: RemoteClipboardTransportFiles,
                    kind: 2,
                    sequence: (uint)Environment.TickCount64,
                    flags: RemoteClipboardControlFlagFilePaths | RemoteClipboardControlFlagOldRootList,
                    ttlMs: RemoteCopyEventDefaultTtlMs,
                    preview: BuildCopyPreviewFromPaths(rootPaths, isFiles: true),
                    hash: realTargetRoot,
                    targetDir: realTargetRoot);

                // The snapshot is optional. If it is too big or the queue is full, it is skipped
                // and the end message still goes out.
                if (payloadSnap.Length + 4 <= ClientMaxRequestBodyBytes && IsPayloadSizeOk(payloadSnap.Length))
                {
                    E_Send(payloadSnap, false);

                    if (logsLocal)
                    {
                        await elog.log(elogPrefix, from, "RemoteClipboardSnapshot sent: kind='files', hash='" + realTargetRoot + "', root='" + stagingSnapshotRoot + "'", logsLocal);
                    }
                }
                else
                {
                    if (logsLocal)
                    {
                        await elog.log(elogPrefix, from, "RemoteClipboardSnapshot skipped: payload too large or queue full", logsLocal);
                    }
                }

                // The end message reuses the begin JSON, so it carries the same transferId, title
                // and totals.
                byte[] endPayload = E_BuildPayload(FileTransferEndMagic, beginJson);
                E_Send(endPayload, false);

                // Both hashes are updated only when at least one file was sent, so a transfer of
                // folders alone leaves them as they were.
                if (sentFiles > 0)
                {
                    _lastRemoteFileClipboardHash = MakeFileClipboardHash(entries);
                    _lastLocalFileClipboardHash = _lastRemoteFileClipboardHash;
                }

                // Math.Max keeps the progress total at 1 or more, so a transfer of zero bytes
                // still shows as complete.
                UpdateFileTransferProgress("Files sent", title, Math.Max(1, totalBytes), Math.Max(1, totalBytes));
                if (logsLocal) await elog.log(elogPrefix, from, "Clipboard files sent to remote: " + title + ", files=" + sentFiles + ", bytes=" + totalBytes, logsLocal);
            }
        }

        /// <summary>
        /// Finishes an incoming transfer. If this process is waiting on a local acknowledgement,
        /// its own paths replace the received root list, and the waiter is completed with false in
        /// the finally block.
        /// </summary>
        private async Task ReceiveFileEndAsync(byte[] payload, int idx, string from)
        {
            FileTransferAckContext ackWaiter = null;

            try
            {
                string json = N_Utils.bytedecodeString(payload, idx);
                using JsonDocument doc = JsonDocument.Parse(json);
                int transferId = doc.RootElement.TryGetProperty("transferId", out JsonElement t) ? t.GetInt32() : 0;

                if (!_incomingFileTransfers.TryGetValue(transferId, out IncomingFileTransfer transfer))
                    return;

                ackWaiter = FindFileTransferLocalAckWaiter(transferId);

                // The roots are computed from CompletedPaths. In the code shown, only directory
                // entries add to that list.
                List<string> rootPaths = GetClipboardRootPaths(transfer.CompletedPaths, transfer.RootDir);

                if (ackWaiter != null)
                    rootPaths = ackWaiter.LocalPaths;

                string title = rootPaths.Count == 1 ? Path.GetFileName(rootPaths[0]) : "Selected files";
                UpdateFileTransferProgress("Files received", title, transfer.ReceivedBytes, Math.Max(1, transfer.TotalBytes));

                int now = Environment.TickCount;

                // The received paths are either placed on the clipboard now or queued, depending
                // on the flag. The time stamp uses the 32-bit tick count.
                if (_shouldSetClipboard_RawList)
                {
                    _setClipboard_RawList = rootPaths;
                    _setClipboard_TimeStamp_TickSinceLastReboot = now;
                }
                else
                {
                    _setClipboard_RawList_QUEUE = rootPaths;
                    _setClipboard_TimeStamp_TickSinceLastReboot_QUEUE = now;
                }

                if (logsLocal)
                {
                    await elog.log(
                        elogPrefix,
                        from,
                        "File transfer completed: " + transfer.RootDir +
                        ", rootPaths=" + rootPaths.Count +
                        ", bytes=" + transfer.ReceivedBytes +
                        ", hasClientAck=" + (ackWaiter != null),
                        logsLocal);
                }

                // With no local waiter, the transfer came from the remote side. Both hashes are
                // set to it so the clipboard watcher does not send these files back, and the local
                // clipboard is claimed as remote-owned.
                if (ackWaiter == null)
                {
                    _lastRemoteFileClipboardHash = MakeFileClipboardHash(rootPaths);
                    _lastLocalFileClipboardHash = _lastRemoteFileClipboardHash;
                    _lastClipboardSendTick = Environment.TickCount64;

                    TryClaimClipboardOrigin(
                        ClipboardDataOrigin.Remote,
                        @from,
                        bypassGraceWindow: true);

                    ShowFileTransferBalloon(
                        ackWaiter != null ? "MyDeskViewer file transfer completed" : "Files copied from remote computer",
                        rootPaths.Count == 1 ? Path.GetFileName(rootPaths[0]) : (rootPaths.Count + " files/folders copied from remote computer"),
                        5000);

                    if (logsLocal)
                    {
                        await elog.log(
                            elogPrefix,
                            from,
                            "clipboard-file-transfer-completed" +
                            " | transferId=" + transfer.TransferId +
                            " | roots=" + rootPaths.Count,
                            logsLocal);
                    }
                }

                // Cleanup runs only on success. On an exception, the transfer stays in
                // _incomingFileTransfers.
                _conn.incomingClipboardFileBuffers.Remove(transfer.TransferId);
                _incomingFileTransfers.Remove(transferId);
                // The active id is cleared only if it still points to this transfer, so a newer
                // transfer that started meanwhile stays active.
                Interlocked.CompareExchange(ref _activeIncomingFileTransferId, 0, transferId);
                SetFileTransferCancelAvailable(false);
            }
            catch (Exception ex)
            {
                UpdateFileTransferProgress("File transfer failed", "Transfer error", 1, 1);
                ShowFileTransferBalloon("MyDeskViewer file transfer failed", "Files could not be copied to the local clipboard.", 6000);
                if (logsLocal) await elog.log(elogPrefix, from, "File transfer end failed: " + ex, logsLocal);
            }
            finally
            {
                if (ackWaiter != null)
                {
                    ackWaiter.TrySetResult(false);
                    RemoveFileTransferLocalAckWaiter(ackWaiter.Sid);
                }
            }
        }

        /// <summary>
        /// This is the same completion as ReceiveFileEndAsync, except that it logs unknown ids and
        /// completes the waiter with true.
        /// </summary>
        private async Task ReceiveFileTransferEndAsync(
            byte[] payload,
            int idx,
            string from)
        {
            FileTransferAckContext ackWaiter = null;

            try
            {
                string json = N_Utils.bytedecodeString(
                    payload,
                    idx);

                using JsonDocument doc = JsonDocument.Parse(json);

                int transferId = doc.RootElement.TryGetProperty(
                    "transferId",
                    out JsonElement t)
                    ? t.GetInt32()
                    : 0;

                if (!_incomingFileTransfers.TryGetValue(
                    transferId,
                    out IncomingFileTransfer transfer))
                {
                    if (logsLocal)
                    {
                        await elog.log(
                            elogPrefix,
                            from,
                            "File transfer end ignored: unknown transferId=" + transferId,
                            logsLocal);
                    }

                    return;
                }

                ackWaiter = FindFileTransferLocalAckWaiter(transferId);

                List<string> rootPaths = GetClipboardRootPaths(
                    transfer.CompletedPaths,
                    transfer.RootDir);

                if (ackWaiter != null)
                    rootPaths = ackWaiter.LocalPaths;

                string title = rootPaths.Count == 1
                    ? Path.GetFileName(rootPaths[0])
                    : "Selected files";

                UpdateFileTransferProgress(
                    "Files received",
                    title,
                    transfer.ReceivedBytes,
                    Math.Max(1, transfer.TotalBytes));

                int now = Environment.TickCount;

                if (_shouldSetClipboard_RawList)
                {
                    _setClipboard_RawList = rootPaths;
                    _setClipboard_TimeStamp_TickSinceLastReboot = now;
                }
                else
                {
                    _setClipboard_RawList_QUEUE = rootPaths;
                    _setClipboard_TimeStamp_TickSinceLastReboot_QUEUE = now;
                }

                if (logsLocal)
                {
                    await elog.log(
                        elogPrefix,
                        from,
                        "File transfer completed: " + transfer.RootDir +
                        ", rootPaths=" + rootPaths.Count +
                        ", bytes=" + transfer.ReceivedBytes +
                        ", hasAck=" + (ackWaiter != null),
                        logsLocal);
                }

                if (ackWaiter == null)
                {
                    _lastRemoteFileClipboardHash =
                        MakeFileClipboardHash(rootPaths);

                    _lastLocalFileClipboardHash =
                        _lastRemoteFileClipboardHash;

                    _lastClipboardSendTick =
                        Environment.TickCount64;

                    TryClaimClipboardOrigin(
                        ClipboardDataOrigin.Remote,
                        from,
                        bypassGraceWindow: true);

                    ShowFileTransferBalloon(
                        "MyDeskViewer file transfer completed",
                        rootPaths.Count == 1
                            ? Path.GetFileName(rootPaths[0])
                            : (rootPaths.Count + " files/folders copied from remote computer"),
                        5000);

                    if (logsLocal)
                    {
                        await elog.log(
                            elogPrefix,
                            from,
                            "clipboard-file-transfer-completed" +
                            " | transferId=" + transfer.TransferId +
                            " | roots=" + rootPaths.Count,
                            logsLocal);
                    }
                }

                _conn.incomingClipboardFileBuffers.Remove(
                    transfer.TransferId);

                _incomingFileTransfers.Remove(transferId);

                Interlocked.CompareExchange(
                    ref _activeIncomingFileTransferId,
                    0,
                    transferId);

                SetFileTransferCancelAvailable(false);
            }
            catch (Exception ex)
            {
                UpdateFileTransferProgress(
                    "File transfer failed",
                    "Transfer error",
                    1,
                    1);

                ShowFileTransferBalloon(
                    "MyDeskViewer file transfer failed",
                    "Files could not be copied to the local clipboard.",
                    6000);

                if (logsLocal)
                {
                    await elog.log(
                        elogPrefix,
                        from,
                        "File transfer end failed: " + ex,
                        logsLocal);
                }
            }
            finally
            {
                if (ackWaiter != null)
                {
                    // True here reports a completed transfer to the local waiter.
                    ackWaiter.TrySetResult(true);
                    RemoveFileTransferLocalAckWaiter(ackWaiter.Sid);
                }
            }
        }

        // Moved from RemoteWindow.xaml.cs.
	private async Task<bool> OpenFolderInExplorerAsync(string folder, string from)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(folder))
			{
				return false;
			}
			// Trailing separators are trimmed but a root such as "C:\" (length 3) is kept.
			// Otherwise "/select," would point at a bare drive name.
			while (folder.Length > 3 && (folder.EndsWith("\\") || folder.EndsWith("/")))
			{
				folder = folder.Substring(0, folder.Length - 1);
			}
			if (!Directory.Exists(folder))
			{
				return false;
			}
			Process process = Process.Start(new ProcessStartInfo
			{
				FileName = "explorer.exe",
				Arguments = "/select,\"" + folder + "\"",
				UseShellExecute = true,
				WorkingDirectory = Path.GetDirectoryName(folder)
			});
			if (logsLocal)
			{
				string text = ((process != null) ? process.Id.ToString() : "null");
				await elog.log(elogPrefix, from, $"Explorer opened for received folder: {folder}, pid={text}", logsLocal, "OpenFolderInExplorerAsync", omitload: false);
			}
			return true;
		}
		catch (Exception ex)
		{
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, "Explorer open failed: " + ex.Message, logsLocal, "OpenFolderInExplorerAsync", omitload: false);
			}
			return false;
		}
	}

    }
}
