using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using elmetix;
using eViewCore;
using Point = System.Windows.Point;

namespace pl.elmetix.MyDeskViewer
{
    public partial class RemoteWindow : Window
    {
        private async Task<bool> TrySendLocalClipboardFilesToRemoteAsync(string from, bool force = false)
        {
            if (_currentSid <= 0) return false;

            // This is a read-only check that leaves the flag unchanged, so an early exit here
            // never has to release it.
            if (Interlocked.CompareExchange(ref _fileSendBusy, 0, 0) != 0)
                return false;

            List<string> paths = new List<string>();

            // W WPF Clipboard trzeba czytać z UI/STA thread.
            // Dlatego tylko odczyt pliku systemowego schodzi na Dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (System.Windows.Clipboard.ContainsFileDropList())
                    {
                        paths = System.Windows.Clipboard
                            .GetFileDropList()
                            .Cast<string>()
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .ToList();
                    }
                }
                catch
                {
                    paths = new List<string>();
                }
            });

            // An empty, missing or unreadable file list sends nothing and returns false.
            if (paths.Count <= 0) return false;

            string hash = MakeFileClipboardHash(paths);

            if (string.IsNullOrWhiteSpace(hash)) return false;

            if (!force)
            {
                // This clipboard content was already sent, so sending it again would repeat the
                // transfer.
                if (hash == _lastLocalFileClipboardHash) return false;
                // A match with the remote hash means these files arrived from the remote side.
                // They are recorded as the local state so the change is not sent back, which would
                // loop.
                if (hash == _lastRemoteFileClipboardHash)
                {
                    _lastLocalFileClipboardHash = hash;
                    return false;
                }
            }

            // The earlier read only skips when a send is visibly running; this exchange is the
            // real claim, because another call may have taken the flag since. Losing the race
            // returns true, so the caller treats the clipboard as already being handled.
            if (Interlocked.Exchange(ref _fileSendBusy, 1) != 0)
                return true;

            try
            {
                // The hash is stored before the send, so a second trigger with the same content is
                // dropped even if this send fails.
                _lastLocalFileClipboardHash = hash;

                await SendFilesToRemoteClipboardAsync(paths, from);

                _lastClipboardSendTick = Environment.TickCount64;
                return true;
            }
            catch (Exception ex)
            {
                UpdateFileTransferProgress("File transfer failed", "Transfer error", 1, 1);
                ShowFileTransferBalloon("MyDeskViewer file copy failed", "The file transfer failed.", 6000);
                if (logsLocal) await elog.log(elogPrefix, from, "Local-to-remote file transfer failed: " + ex, logsLocal);
                return true;
            }
            finally
            {
                Interlocked.Exchange(ref _fileSendBusy, 0);
            }
        }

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
        /// Flattens the clipboard roots into entries with FileIds starting at 1 and increasing in
        /// order. Paths that are neither an existing file nor an existing folder are skipped.
        /// Duplicate roots are not merged.
        /// </summary>
        private static List<OutgoingFileEntry> BuildOutgoingFileEntries(List<string> rootPaths)
        {
            List<OutgoingFileEntry> list = new List<OutgoingFileEntry>();
            int nextFileId = 1;

            foreach (string raw in rootPaths)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // Paths are trimmed and made absolute before checking whether they exist.
                string path = Path.GetFullPath(raw.Trim());

                if (File.Exists(path))
                {
                    FileInfo fi = new FileInfo(path);
                    list.Add(new OutgoingFileEntry
                    {
                        FileId = nextFileId++,
                        FullPath = path,
                        RelativePath = fi.Name,
                        IsDirectory = false,
                        Size = fi.Length
                    });
                    continue;
                }

                if (Directory.Exists(path))
                {
                    DirectoryInfo root = new DirectoryInfo(path);
                    // Relative paths start at the folder's parent, so the folder's own name stays
                    // in them. Example: for C:\a\b, the file C:\a\b\x\y.txt becomes b\x\y.txt. A
                    // drive root has no parent and falls back to itself.
                    string baseParent = root.Parent?.FullName ?? root.FullName;
                    string rootName = MakeSafeRelativePath(Path.GetRelativePath(baseParent, root.FullName));

                    list.Add(new OutgoingFileEntry
                    {
                        FileId = nextFileId++,
                        FullPath = root.FullName,
                        RelativePath = rootName,
                        IsDirectory = true,
                        Size = 0
                    });

                    // Every subfolder is listed before any file, so the receiver has all folders,
                    // including empty ones, before file data arrives.
                    foreach (string dir in Directory.EnumerateDirectories(root.FullName, "*", SearchOption.AllDirectories))
                    {
                        string rel = MakeSafeRelativePath(Path.GetRelativePath(baseParent, dir));
                        list.Add(new OutgoingFileEntry
                        {
                            FileId = nextFileId++,
                            FullPath = dir,
                            RelativePath = rel,
                            IsDirectory = true,
                            Size = 0
                        });
                    }

                    foreach (string file in Directory.EnumerateFiles(root.FullName, "*", SearchOption.AllDirectories))
                    {
                        string rel = MakeSafeRelativePath(Path.GetRelativePath(baseParent, file));
                        FileInfo fi = new FileInfo(file);
                        list.Add(new OutgoingFileEntry
                        {
                            FileId = nextFileId++,
                            FullPath = file,
                            RelativePath = rel,
                            IsDirectory = false,
                            Size = fi.Length
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads the big-endian header: transferId i32, fileId i32, directory flag byte, size i64,
        /// path length i32, then the UTF-8 path. A bad path length or a size outside
        /// 0..MaxAcceptedSingleFileBytes drops the entry.
        /// </summary>
        private async Task ReceiveFileBeginAsync(byte[] payload, int idx, string from)
        {
            Interlocked.Exchange(ref _lastIncomingFileBeginTick, Environment.TickCount64);

            int transferId = ReadI32BE(payload, ref idx);
            int fileId = ReadI32BE(payload, ref idx);
            bool isDirectory = payload[idx++] != 0;
            long size = ReadI64BE(payload, ref idx);
            int relLen = ReadI32BE(payload, ref idx);
            if (relLen <= 0 || idx + relLen > payload.Length) return;

            if (size < 0 || size > MaxAcceptedSingleFileBytes) return;

            // The received path is passed through MakeSafeRelativePath before it is combined with
            // the local root.
            string relativePath = MakeSafeRelativePath(Encoding.UTF8.GetString(payload, idx, relLen));

            // The first entry of an unknown transferId opens the transfer. It takes the pending
            // paste target, which can be used only once, creates the root, and marks the transfer
            // as cancellable.
            if (!_incomingFileTransfers.TryGetValue(transferId, out IncomingFileTransfer transfer))
            {
                Interlocked.Exchange(ref _activeIncomingFileTransferId, transferId);
                SetFileTransferCancelAvailable(true);

                bool usedPasteTarget;
                string rootSource;
                string root = TakeRemoteDownloadTargetRoot(transferId, from, out usedPasteTarget, out rootSource);

                Directory.CreateDirectory(root);

                if (logsLocal)
                {
                    await elog.log(elogPrefix, from, $"File receive root created. direction=remote-to-client, root={root}, usedPasteTarget={usedPasteTarget}, source={rootSource}", logsLocal);
                }

                transfer = new IncomingFileTransfer
                {
                    TransferId = transferId,
                    RootDir = root,
                    UsedPasteTarget = usedPasteTarget
                };
                _incomingFileTransfers[transferId] = transfer;

                string preview = BuildClipboardFilePreview(isDirectory, relativePath);
                ShowClipboardToast("Copying " + preview);

                // A remote-copy snapshot is completed when the first entry of a new transfer
                // arrives.
                CompleteRemoteCopySnapshot();
            }

            string localPath = Path.Combine(transfer.RootDir, relativePath);
            string parent = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

            IncomingFileEntry entry = new IncomingFileEntry
            {
                FileId = fileId,
                RelativePath = relativePath,
                LocalPath = localPath,
                IsDirectory = isDirectory,
                Size = size
            };

            if (isDirectory)
            {
                Directory.CreateDirectory(localPath);
                transfer.CompletedPaths.Add(localPath);
            }
            else
            {
                // FileMode.Create truncates an existing file with the same name at the target.
                entry.Stream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                // The total grows as each entry arrives, so the progress total can rise during the
                // transfer.
                transfer.TotalBytes += size;
            }

            // A repeated fileId replaces the earlier entry.
            transfer.Files[fileId] = entry;
            UpdateFileTransferProgress("Receiving files", relativePath, transfer.ReceivedBytes, Math.Max(1, transfer.TotalBytes));

            if (logsLocal)
            {
                await elog.log(
                    elogPrefix,
                    from,
                    $"File begin transferId={transferId}, fileId={fileId}, dir={isDirectory}, size={size}, relative={relativePath}, localPath={localPath}, root={transfer.RootDir}",
                    logsLocal);
            }
        }

        private async Task ReceiveFileChunkAsync(byte[] payload, int idx, string from)
        {
            int transferId = ReadI32BE(payload, ref idx);
            int fileId = ReadI32BE(payload, ref idx);
            long offset = ReadI64BE(payload, ref idx);
            int len = ReadI32BE(payload, ref idx);
            if (len <= 0 || idx + len > payload.Length) return;

            // Chunks for an unknown transfer or file, or for a directory entry, are dropped
            // without an error.
            if (!_incomingFileTransfers.TryGetValue(transferId, out IncomingFileTransfer transfer))
                return;

            if (!transfer.Files.TryGetValue(fileId, out IncomingFileEntry entry))
                return;

            if (entry.Stream == null || entry.IsDirectory) return;

            // Seeking to the chunk's offset lets chunks be written in any order, and a repeated
            // chunk overwrites the same bytes. ReceivedBytes still counts it again.
            entry.Stream.Position = offset;
            await entry.Stream.WriteAsync(payload.AsMemory(idx, len), _cts?.Token ?? CancellationToken.None);

            entry.ReceivedBytes += len;
            transfer.ReceivedBytes += len;

            UpdateFileTransferProgress("Receiving files", entry.RelativePath, transfer.ReceivedBytes, Math.Max(1, transfer.TotalBytes));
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

        /// <summary>
        /// Reduces the completed paths to the top-level items directly under the root, with no
        /// duplicates, only existing items, sorted without regard to case. Example: root D:\T and
        /// D:\T\b\c give D:\T\b. Paths outside the root are dropped.
        /// </summary>
        private static List<string> GetClipboardRootPaths(List<string> completedPaths, string rootDir)
        {
            try
            {
                if (completedPaths.Count <= 0) return new List<string>();

                string normalizedRoot = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string path in completedPaths)
                {
                    string full = Path.GetFullPath(path);
                    string rel = Path.GetRelativePath(normalizedRoot, full);
                    // A path starting with ".." lies outside the root.
                    if (string.IsNullOrWhiteSpace(rel) || rel.StartsWith("..")) continue;

                    string firstPart = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                    if (!string.IsNullOrWhiteSpace(firstPart))
                        roots.Add(Path.Combine(normalizedRoot, firstPart));
                }

                return roots
                    .Where(p => File.Exists(p) || Directory.Exists(p))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                // If the paths cannot be parsed, the existing completed paths are returned as they
                // are, without duplicates.
                return completedPaths.Where(p => File.Exists(p) || Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        private ClipboardDataOrigin GetClipboardDataOrigin()
        {
            return (ClipboardDataOrigin)Volatile.Read(ref _clipboardDataOrigin);
        }

        /// <summary>
        /// The exchange is atomic, and only a real change of origin is logged.
        /// </summary>
        private void SetClipboardDataOrigin(ClipboardDataOrigin origin, string reason)
        {
            ClipboardDataOrigin old =
                (ClipboardDataOrigin)Interlocked.Exchange(ref _clipboardDataOrigin, (int)origin);

            if (old != origin)
            {
                _ = elog.log(
                    elogPrefix,
                    "SetClipboardDataOrigin",
                    $"CLIPBOARD-ORIGIN {old}->{origin}, reason={reason}, localSequence={GetClipboardSequenceNumber()}",
                    true);
            }
        }

        private void LocalClipboardWinsOverRemoteCopy(string reason)
        {
            SetClipboardDataOrigin(
                ClipboardDataOrigin.Local,
                reason);

            // Marks the reply to any pending remote copy for rejection, because the local
            // clipboard changed after it.
            Interlocked.Exchange(ref _rejectRemoteCopyResponseDueToLocalClipboard, 1);

            // Cancel remote snapshots for older remote copy requests.
            Interlocked.Increment(ref _remoteCopySnapshotVersion);
            // Raising the version first makes older snapshot requests stale before the current one
            // is completed.
            CompleteRemoteCopySnapshot();

            DisarmRemoteCopyPaste();

            _ = elog.log(
                elogPrefix,
                "LocalClipboardWinsOverRemoteCopy",
                $"LOCAL-CLIPBOARD-WINS reason={reason}, sequence={GetClipboardSequenceNumber()}",
                true);
        }

        /// <summary>
        /// A remote copy can be pasted for 600 000 ms (10 minutes) after it happened, and only for
        /// file copies (kind 2). A tick of 0 means not armed.
        /// </summary>
        private bool IsRemoteCopyPasteArmed()
        {
            long last = Interlocked.Read(ref _lastRemoteCopyTick);

            if (last <= 0)
                return false;

            if (Environment.TickCount64 - last > 600000)
                return false;

            if (_remoteClipboardCopyKind != 2)
                return false;

            return true;
        }

        /// <summary>
        /// Only file copies arm paste. The owner is held by a weak reference, so it does not keep a
        /// closed window alive.
        /// </summary>
        private void ArmRemoteCopyPaste(ClipboardCopyEvent ev)
        {
            if (ev.Kind != ClipboardSystemKind.Files)
                return;

            _remoteClipboardCopyKind = 2;
            _remoteClipboardCopyPreview = ev.Preview ?? "";
            _lastRemoteClipboardCopySequence = ev.NativeSequence;
            // The local clipboard sequence is saved here so that any later local copy can be
            // detected.
            _localClipboardSequenceAtRemoteCopy = WindowsClipboardNative.GetSequenceNumber();
            Interlocked.Exchange(ref _lastRemoteCopyTick, Environment.TickCount64);
            Interlocked.Exchange(ref _rejectRemoteCopyResponseDueToLocalClipboard, 0);

            lock (ClipboardOwnerLock)
            {
                RemoteClipboardOwner = new WeakReference<RemoteWindow>(this);
            }
        }

        private void DisarmRemoteCopyPaste()
        {
            Interlocked.Exchange(ref _lastRemoteCopyTick, 0);
            _remoteClipboardCopyKind = 0;
            _remoteClipboardCopyPreview = "";
            _localClipboardSequenceAtRemoteCopy = 0;

            lock (ClipboardOwnerLock)
            {
                // Ownership is cleared only when this window holds it, so disarming one window
                // never clears another window's claim.
                if (RemoteClipboardOwner != null && RemoteClipboardOwner.TryGetTarget(out RemoteWindow current) && ReferenceEquals(current, this))
                {
                    RemoteClipboardOwner = null;
                }
            }
        }

        private bool LocalClipboardChangedAfterRemoteCopy()
        {
            uint baseSequence = _localClipboardSequenceAtRemoteCopy;
            // A saved sequence of 0 means none was recorded, and no change is reported. A current
            // value of 0 is treated as unknown.
            if (baseSequence == 0) return false;

            uint current = GetClipboardSequenceNumber();
            return current != 0 && current != baseSequence;
        }

        /// <summary>
        /// Allows at most one global paste request per 1500 ms.
        /// </summary>
        private bool TryEnterGlobalPasteRequest()
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _lastGlobalPasteRequestTick);

            if (last > 0 && now - last < 1500)
                return false;

            Interlocked.Exchange(ref _lastGlobalPasteRequestTick, now);
            return true;
        }


        /// <summary>
        /// Limits paste-target logging to one entry per 150 ms.
        /// </summary>
        private bool TryEnterGlobalCtrlVPasteLog()
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _lastGlobalCtrlVPasteLogTick);

            if (last > 0 && now - last < 150)
                return false;

            Interlocked.Exchange(ref _lastGlobalCtrlVPasteLogTick, now);
            return true;
        }


            private bool TrySetPendingRemoteDownloadTarget(PasteTargetInfo info, string from)
            {
                try
                {
                    string target = string.IsNullOrWhiteSpace(info.Path) ? "" : info.Path.Trim();

                    // Only an Explorer or desktop folder that exists becomes the download target.
                    // Anything else leaves the current pending target unchanged.
                    if (!info.IsExplorer || string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
                    {
                        if (logsLocal)
                        {
                            bool exists = !string.IsNullOrWhiteSpace(target) && Directory.Exists(target);

                            _ = elog.log(
                                elogPrefix,
                                from,
                                "REMOTE-DOWNLOAD-TARGET skipped: " +
                                    (string.IsNullOrWhiteSpace(target) ? info.FallbackPath : target) +
                                    ", isExplorer=" + info.IsExplorer +
                                    ", exists=" + exists +
                                    ", process=" + info.ProcessName +
                                    ", class=" + info.ClassName +
                                    ", source=" + info.Source,
                                logsLocal);
                        }

                        return false;
                    }

                    // The directory and the time it was captured are written together under the
                    // lock, so the reader sees a matching pair.
                    lock (_remoteDownloadTargetLock)
                    {
                        _pendingRemoteDownloadTargetDir = target;
                        _pendingRemoteDownloadTargetTick = Environment.TickCount64;
                    }

                    if (logsLocal)
                    {
                        _ = elog.log(
                            elogPrefix,
                            from,
                            "REMOTE-DOWNLOAD-TARGET set: " +
                                target +
                                ", hwnd=0x" + info.Hwnd.ToInt64().ToString("X") +
                                ", pid=" + info.ProcessId +
                                ", process=" + info.ProcessName +
                                ", class=" + info.ClassName +
                                ", title=" + info.Title +
                                ", source=" + info.Source,
                            logsLocal);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    if (logsLocal)
                    {
                        _ = elog.log(
                            elogPrefix,
                            from,
                            "REMOTE-DOWNLOAD-TARGET error: " + ex.Message,
                            logsLocal);
                    }

                    return false;
                }
            }

            private bool TryCaptureForegroundRemoteDownloadTarget(string from)
            {
                try
                {
                    PasteTargetInfo info = GetForegroundPasteTargetInfo();

                    string resolved = string.IsNullOrWhiteSpace(info.Path)
                        ? info.FallbackPath
                        : info.Path;

                    bool stored = TrySetPendingRemoteDownloadTarget(info, from);

                    if (logsLocal)
                    {
                        _ = elog.log(
                            elogPrefix,
                            from,
                            "REMOTE-DOWNLOAD-TARGET capture: stored=" + stored +
                                ", path=" + resolved +
                                ", hwnd=0x" + info.Hwnd.ToInt64().ToString("X") +
                                ", pid=" + info.ProcessId +
                                ", process=" + info.ProcessName +
                                ", class=" + info.ClassName +
                                ", title=" + info.Title +
                                ", isExplorer=" + info.IsExplorer +
                                ", source=" + info.Source,
                            logsLocal);
                    }

                    return stored;
                }
                catch (Exception ex)
                {
                    if (logsLocal)
                    {
                        _ = elog.log(
                            elogPrefix,
                            from,
                            "REMOTE-DOWNLOAD-TARGET capture error: " + ex.Message,
                            logsLocal);
                    }

                    return false;
                }
            }

            private string TakeRemoteDownloadTargetRoot(int transferId, string from, out bool usedPasteTarget, out string rootSource)
                {
                    usedPasteTarget = false;
                    rootSource = "eview-clipboard-cache";

                    string target = "";
                    long capturedAt = 0;

                    // Taking the target also clears it, so each captured target serves only one
                    // transfer.
                    lock (_remoteDownloadTargetLock)
                    {
                        target = _pendingRemoteDownloadTargetDir;
                        capturedAt = _pendingRemoteDownloadTargetTick;

                        _pendingRemoteDownloadTargetDir = "";
                        _pendingRemoteDownloadTargetTick = 0;
                    }

                    // A captured target is used only if it is at most 5 × 60 × 1000 = 300 000 ms
                    // old and the folder still exists.
                    if (!string.IsNullOrWhiteSpace(target) &&
                        capturedAt > 0 &&
                        Environment.TickCount64 - capturedAt <= 5 * 60 * 1000 &&
                        Directory.Exists(target))
                    {
                        usedPasteTarget = true;
                        rootSource = "explorer-paste-target";

                        string direct = Path.GetFullPath(target);

                        _ = elog.log(
                            elogPrefix,
                            from,
                            $"REMOTE-COPY direct target root={direct}, transferId={transferId}",
                            true);

                        return direct;
                    }

                    // The fallback is a new folder for each transfer under CommonApplicationData,
                    // named with the local time and the transferId as 8 hex digits. Example:
                    // transferId 26 gives …-0000001A.
                    string fallback = Path.Combine(
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "elmetix.pl",
                            "MyDeskViewer",
                            "ClipboardCache"
                        ),
                        DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + transferId.ToString("X8")
                    );

                    _ = elog.log(
                        elogPrefix,
                        from,
                        $"REMOTE-COPY fallback staging root={fallback}, transferId={transferId}",
                        true);

                    return fallback;
                }

                private async Task LogGlobalCtrlVPasteTargetAsync(string from)
                    {
                        try
                        {
                            PasteTargetInfo info = GetForegroundPasteTargetInfo();

                            string resolved = string.IsNullOrWhiteSpace(info.Path)
                                ? info.FallbackPath
                                : info.Path;

                            if (logsLocal)
                            {
                                await elog.log(
                                    elogPrefix,
                                    from,
                                    "HANDLED: " +
                                        resolved +
                                        ", hwnd=0x" + info.Hwnd.ToInt64().ToString("X") +
                                        ", pid=" + info.ProcessId +
                                        ", process=" + info.ProcessName +
                                        ", class=" + info.ClassName +
                                        ", title=" + info.Title +
                                        ", isExplorer=" + info.IsExplorer +
                                        ", source=" + info.Source,
                                    logsLocal);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logsLocal)
                            {
                                await elog.log(
                                    elogPrefix,
                                    from,
                                    "HANDLED: ERROR, ex=" + ex.Message,
                                    logsLocal);
                            }
                        }
                    }

                    /// <summary>
                    /// Compares process ids only. A window that cannot be identified (zero hwnd)
                    /// never counts as this client.
                    /// </summary>
                    private static bool IsThisClientForegroundWindow(PasteTargetInfo info)
                    {
                        try
                        {
                            if (info == null)
                                return false;

                            // Foreground nie został rozpoznany.
                            // Nie traktuj tego jako "to jest ten sam proces".
                            if (info.Hwnd == IntPtr.Zero)
                                return false;

                            int currentPid = Environment.ProcessId;

                            if (info.ProcessId == currentPid)
                                return true;

                            return false;
                        }
                        catch
                        {
                            return false;
                        }
                    }

                    /// <summary>
                    /// Always returns an info object. Path is set only when an Explorer window
                    /// reports a folder, or when the foreground is the desktop. Every other case
                    /// sets only FallbackPath and Source.
                    /// </summary>
                    private static PasteTargetInfo GetForegroundPasteTargetInfo()
                {
                    PasteTargetInfo info = new PasteTargetInfo();

                    try
                    {
                        info.Hwnd = GetForegroundWindow();

                        if (info.Hwnd == IntPtr.Zero)
                        {
                            info.FallbackPath = "no-foreground-window";
                            info.Source = "GetForegroundWindow";
                            return info;
                        }

                        // The unchecked casts keep the native uint values as they are, without an
                        // overflow check.
                        uint threadId = GetWindowThreadProcessId(info.Hwnd, out uint pid);
                        info.ThreadId = unchecked((int)threadId);
                        info.ProcessId = unchecked((int)pid);

                        info.ClassName = GetWindowClassNameSafe(info.Hwnd);
                        info.Title = GetWindowTitleSafe(info.Hwnd);

                        try
                        {
                            using Process process = Process.GetProcessById(info.ProcessId);
                            info.ProcessName = process.ProcessName;
                        }
                        catch
                        {
                            // If the process has exited or cannot be opened, a "pid-" name keeps
                            // the Explorer checks working.
                            info.ProcessName = "pid-" + info.ProcessId;
                        }

                        // Any explorer.exe window or a known Explorer or desktop class counts as
                        // Explorer. Only the shell lookup or the desktop rule turns that into a
                        // path.
                        info.IsExplorer =
                            info.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase) ||
                            info.ClassName.Equals("CabinetWClass", StringComparison.OrdinalIgnoreCase) ||
                            info.ClassName.Equals("ExploreWClass", StringComparison.OrdinalIgnoreCase) ||
                            info.ClassName.Equals("Progman", StringComparison.OrdinalIgnoreCase) ||
                            info.ClassName.Equals("WorkerW", StringComparison.OrdinalIgnoreCase);

                        if (info.IsExplorer)
                        {
                            string shellPath = TryGetExplorerPathFromShellWindows(info.Hwnd);

                            if (!string.IsNullOrWhiteSpace(shellPath))
                            {
                                info.Path = shellPath;
                                info.Source = "Shell.Application.Windows";
                                return info;
                            }

                            // The desktop classes have no shell folder to look up, so they map to
                            // the user's Desktop directory.
                            if (info.ClassName.Equals("Progman", StringComparison.OrdinalIgnoreCase) ||
                                info.ClassName.Equals("WorkerW", StringComparison.OrdinalIgnoreCase))
                            {
                                info.Path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                info.Source = "DesktopWindow";
                                return info;
                            }
                        }

                        info.FallbackPath =
                            "not-explorer:" +
                            info.ProcessName + ":" +
                            info.ClassName;

                        info.Source = "ForegroundWindow";
                        return info;
                    }
                    catch (Exception ex)
                    {
                        info.FallbackPath = "error:" + ex.Message;
                        info.Source = "Exception";
                        return info;
                    }
                }
    }
}
