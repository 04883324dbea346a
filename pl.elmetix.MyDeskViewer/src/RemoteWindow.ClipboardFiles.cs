/*
 * Moves clipboard files between this viewer and the remote side in both directions. Outgoing, the
 * local file drop list is read on the dispatcher, hashed, skipped when it repeats the last local
 * or last remote set, and handed to the send routine while a busy flag is held. Incoming, a
 * file-begin packet opens a transfer per transfer id, picks its root folder (a recently captured
 * Explorer paste target, otherwise a timestamped cache folder) and opens a write stream per file.
 * Chunk packets then write at their offsets and update progress. Arming state and the clipboard
 * origin decide whether a remote file copy may still be pasted here. A paste target must be stored
 * before the first begin packet of a transfer, because choosing the root takes and clears it.
 */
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
using Point = System.Windows.Point;

namespace pl.elmetix.MyDeskViewer
{
    /// <summary>
    /// The file clipboard of RemoteWindow: sending the local clipboard files, receiving the file
    /// begin and chunk packets, the clipboard origin, arming a paste of a remote copy, and the
    /// download target taken from the foreground paste window.
    /// </summary>
    public partial class RemoteWindow : Window
    {
        /// <summary>
        /// Returns false when nothing was started: no session id, a send already running, no files
        /// on the clipboard, or a repeated set. Returns true once a send was attempted, including a
        /// failed one or losing the race for the busy flag. force skips only the repeat checks.
        /// </summary>
        private async Task<bool> TrySendLocalClipboardFilesToRemoteAsync(string from, bool force = false)
        {
            // A non-positive _currentSid stops here, before the clipboard is touched.
            if (_currentSid <= 0) return false;

            // CompareExchange with 0 and 0 only reads the flag atomically; the flag is actually
            // claimed later with Exchange.
            if (Interlocked.CompareExchange(ref _fileSendBusy, 0, 0) != 0)
                return false;

            // The dispatcher lambda assigns a new list to this captured variable, so after the
            // await it holds whatever list the lambda set.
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
                    // Any clipboard exception is treated as an empty clipboard, so the method
                    // returns false instead of throwing.
                    paths = new List<string>();
                }
            });

            if (paths.Count <= 0) return false;

            // An empty or whitespace hash is treated like an empty clipboard and nothing is sent.
            string hash = MakeFileClipboardHash(paths);

            if (string.IsNullOrWhiteSpace(hash)) return false;

            if (!force)
            {
                // The same set as the last send is not resent, so repeated change notifications
                // for one copy give one transfer.
                if (hash == _lastLocalFileClipboardHash) return false;
                // A set equal to what last came from the remote side is recorded as the local hash
                // and not sent back. Example: remote files placed on this clipboard raise a local
                // change, their hash equals _lastRemoteFileClipboardHash, and the echo is dropped.
                if (hash == _lastRemoteFileClipboardHash)
                {
                    _lastLocalFileClipboardHash = hash;
                    return false;
                }
            }

            // Exchange claims the flag. If another caller set it after the check above, this call
            // reports true because a send is already under way.
            if (Interlocked.Exchange(ref _fileSendBusy, 1) != 0)
                return true;

            try
            {
                // The hash is stored before sending, so a failed send still counts as sent for
                // this set. Retrying the same set needs force.
                _lastLocalFileClipboardHash = hash;

                await SendFilesToRemoteClipboardAsync(from, paths);

                // Stamped only after SendFilesToRemoteClipboardAsync completes without throwing.
                _lastClipboardSendTick = Environment.TickCount64;
                return true;
            }
            catch (Exception ex)
            {
                // On failure the progress shows 1 of 1 and a balloon stays up for 6000 ms. The
                // method still returns true because an attempt was made.
                UpdateFileTransferProgress("File transfer failed", "Transfer error", 1, 1);
                ShowFileTransferBalloon("MyDeskViewer file copy failed", "The file transfer failed.", 6000);
                if (logsLocal) await elog.log(elogPrefix, from, "Local-to-remote file transfer failed: " + ex, logsLocal);
                return true;
            }
            finally
            {
                // Releases the busy flag on both the success path and the failure path.
                Interlocked.Exchange(ref _fileSendBusy, 0);
            }
        }

        /// <summary>
        /// Flattens clipboard roots into entries numbered from 1 in visit order. A file keeps only
        /// its name. A directory adds itself, then every subdirectory (empty ones too), then every
        /// file. All of these are relative to the root's parent, so the root folder name leads each
        /// path. Example: C:\a\docs holding sub\x.txt gives ids 1 docs, 2 docs\sub, 3
        /// docs\sub\x.txt, before MakeSafeRelativePath is applied. A path that is neither an
        /// existing file nor an existing directory adds nothing.
        /// </summary>
        private static List<OutgoingFileEntry> BuildOutgoingFileEntries(List<string> rootPaths)
        {
            List<OutgoingFileEntry> list = new List<OutgoingFileEntry>();
            int nextFileId = 1;

            foreach (string raw in rootPaths)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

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
                    // A drive root has no Parent, so baseParent is the root itself.
                    // GetRelativePath then yields "." for the root entry.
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

                    // Directories are listed before any file of the same root, so they take the
                    // lower ids.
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
        /// Payload from idx: transferId (int), fileId (int), one directory byte (nonzero means
        /// directory), size (long), path length (int), then that many UTF-8 path bytes. The first
        /// begin packet of an unseen transferId creates the transfer, and later ones add files to
        /// it.
        /// </summary>
        private async Task ReceiveFileBeginAsync(byte[] payload, int idx, string from)
        {
            // Stamped before any validation, so even a packet that is rejected counts as recent
            // begin activity.
            Interlocked.Exchange(ref _lastIncomingFileBeginTick, Environment.TickCount64);

            int transferId = ReadI32BE(payload, ref idx);
            int fileId = ReadI32BE(payload, ref idx);
            bool isDirectory = payload[idx++] != 0;
            long size = ReadI64BE(payload, ref idx);
            int relLen = ReadI32BE(payload, ref idx);
            // A zero, negative or overrunning path length drops the packet before any transfer or
            // file is created.
            if (relLen <= 0 || idx + relLen > payload.Length) return;

            // The size limit is checked per file. Directory entries carry size 0 and pass.
            if (size < 0 || size > MaxAcceptedSingleFileBytes) return;

            string relativePath = MakeSafeRelativePath(Encoding.UTF8.GetString(payload, idx, relLen));

            if (!_incomingFileTransfers.TryGetValue(transferId, out IncomingFileTransfer transfer))
            {
                // The new transfer becomes the active one, and cancelling is enabled as soon as
                // its first packet arrives.
                Interlocked.Exchange(ref _activeIncomingFileTransferId, transferId);
                SetFileTransferCancelAvailable(true);

                bool usedPasteTarget;
                string rootSource;
                // Takes and clears the pending paste target, so only this transfer can use it.
                string root = TakeRemoteDownloadTargetRoot(transferId, from, out usedPasteTarget, out rootSource);

                // Creates the cache folder when the fallback root was chosen. An existing paste
                // target folder is left as it is.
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
                // The transfer is registered before its first file entry is added, so chunks that
                // arrive later can find it.
                _incomingFileTransfers[transferId] = transfer;

                // The toast names only the first entry of the transfer.
                string preview = BuildClipboardFilePreview(isDirectory, relativePath);
                ShowClipboardToast("Copying " + preview);

                CompleteRemoteCopySnapshot();
            }

            string localPath = Path.Combine(transfer.RootDir, relativePath);
            string parent = Path.GetDirectoryName(localPath);
            // Parent folders are created here, so a file entry does not depend on its folder entry
            // arriving first.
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
                // FileMode.Create replaces any existing file of the same name at the target.
                // FileShare.Read lets other processes read the file while it is being written.
                entry.Stream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                // TotalBytes grows as begin packets arrive, so the progress denominator rises
                // during the transfer. Math.Max(1, …) keeps it non-zero while only folders have
                // arrived.
                transfer.TotalBytes += size;
            }

            // A repeated fileId within a transfer replaces the earlier entry in the map.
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

        /// <summary>
        /// Payload from idx: transferId (int), fileId (int), offset (long), length (int), then the
        /// data bytes. Chunks for an unknown transfer, an unknown file, or a directory are dropped
        /// silently. Each write seeks to its offset, so chunk order does not matter. The byte
        /// counters add len on every chunk, so a chunk received twice is counted twice.
        /// </summary>
        private async Task ReceiveFileChunkAsync(byte[] payload, int idx, string from)
        {
            int transferId = ReadI32BE(payload, ref idx);
            int fileId = ReadI32BE(payload, ref idx);
            long offset = ReadI64BE(payload, ref idx);
            int len = ReadI32BE(payload, ref idx);
            if (len <= 0 || idx + len > payload.Length) return;

            if (!_incomingFileTransfers.TryGetValue(transferId, out IncomingFileTransfer transfer))
                return;

            if (!transfer.Files.TryGetValue(fileId, out IncomingFileEntry entry))
                return;

            if (entry.Stream == null || entry.IsDirectory) return;

            entry.Stream.Position = offset;
            // Uses _cts's token when one exists. A cancellation throws out of this method to its
            // caller.
            await entry.Stream.WriteAsync(payload.AsMemory(idx, len), _cts?.Token ?? CancellationToken.None);

            entry.ReceivedBytes += len;
            transfer.ReceivedBytes += len;

            UpdateFileTransferProgress("Receiving files", entry.RelativePath, transfer.ReceivedBytes, Math.Max(1, transfer.TotalBytes));
        }

        /// <summary>
        /// Reduces completed paths to the distinct top-level items directly under rootDir, keeps
        /// only those that still exist, and sorts them case-insensitively. Example: root C:\t with
        /// C:\t\docs\sub, C:\t\docs\a.txt and C:\t\b.txt gives C:\t\b.txt and C:\t\docs. An empty
        /// input returns an empty list.
        /// </summary>
        private static List<string> GetClipboardRootPaths(List<string> completedPaths, string rootDir)
        {
            try
            {
                if (completedPaths.Count <= 0) return new List<string>();

                // Trailing separators are trimmed so the relative paths below start at the first
                // name under the root.
                string normalizedRoot = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string path in completedPaths)
                {
                    string full = Path.GetFullPath(path);
                    string rel = Path.GetRelativePath(normalizedRoot, full);
                    // Paths whose relative form climbs out of the root are skipped.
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
                // If anything throws, the existing completed paths are returned deduplicated,
                // without reducing them to top-level items.
                return completedPaths.Where(p => File.Exists(p) || Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        private ClipboardDataOrigin GetClipboardDataOrigin()
        {
            // The origin is stored as an int so Volatile and Interlocked can work on it.
            return (ClipboardDataOrigin)Volatile.Read(ref _clipboardDataOrigin);
        }

        private void SetClipboardDataOrigin(ClipboardDataOrigin origin, string reason)
        {
            // Exchange returns the previous origin, so only a real change is logged and repeated
            // sets stay silent.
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

        /// <summary>
        /// Order matters here. The origin is set to Local, remote copy responses are marked for
        /// rejection, the snapshot version is bumped, the current snapshot is completed, and the
        /// paste arming is cleared.
        /// </summary>
        private void LocalClipboardWinsOverRemoteCopy(string reason)
        {
            SetClipboardDataOrigin(
                ClipboardDataOrigin.Local,
                reason);

            Interlocked.Exchange(ref _rejectRemoteCopyResponseDueToLocalClipboard, 1);

            // Cancel remote snapshots for older remote copy requests.
            Interlocked.Increment(ref _remoteCopySnapshotVersion);
            CompleteRemoteCopySnapshot();

            DisarmRemoteCopyPaste();

            _ = elog.log(
                elogPrefix,
                "LocalClipboardWinsOverRemoteCopy",
                $"LOCAL-CLIPBOARD-WINS reason={reason}, sequence={GetClipboardSequenceNumber()}",
                true);
        }

        /// <summary>
        /// Armed only when a remote copy was recorded, within the last 600000 ms (ten minutes), and
        /// its kind is Files. Example: armed at tick 1,000,000, still armed at 1,600,000, no longer
        /// armed at 1,600,001.
        /// </summary>
        private bool IsRemoteCopyPasteArmed()
        {
            long last = Interlocked.Read(ref _lastRemoteCopyTick);

            if (last <= 0)
                return false;

            if (Environment.TickCount64 - last > 600000)
                return false;

            if (_remoteClipboardCopyKind != (byte)ClipboardSystemKind.Files)
                return false;

            return true;
        }

        /// <summary>
        /// Only file copies arm a paste. The local clipboard sequence number is saved so a later
        /// local copy can be detected, and the rejection flag is cleared so this new copy is
        /// accepted.
        /// </summary>
        private void ArmRemoteCopyPaste(ClipboardCopyEvent ev)
        {
            if (ev.Kind != ClipboardSystemKind.Files)
                return;

            _remoteClipboardCopyKind = (byte)ClipboardSystemKind.Files;
            _remoteClipboardCopyPreview = ev.Preview ?? "";
            _lastRemoteClipboardCopySequence = ev.NativeSequence;
            _localClipboardSequenceAtRemoteCopy = WindowsClipboardNative.GetSequenceNumber();
            Interlocked.Exchange(ref _lastRemoteCopyTick, Environment.TickCount64);
            Interlocked.Exchange(ref _rejectRemoteCopyResponseDueToLocalClipboard, 0);

            lock (ClipboardOwnerLock)
            {
                // A weak reference keeps the owner record from holding a closed window alive.
                RemoteClipboardOwner = new WeakReference<RemoteWindow>(this);
            }
        }

        /// <summary>
        /// Clears all arming fields. The owner is cleared only while it still points to this
        /// window, so another window's arming is left alone.
        /// </summary>
        private void DisarmRemoteCopyPaste()
        {
            Interlocked.Exchange(ref _lastRemoteCopyTick, 0);
            _remoteClipboardCopyKind = (byte)ClipboardSystemKind.None;
            _remoteClipboardCopyPreview = "";
            _localClipboardSequenceAtRemoteCopy = 0;

            lock (ClipboardOwnerLock)
            {
                if (RemoteClipboardOwner != null && RemoteClipboardOwner.TryGetTarget(out RemoteWindow current) && ReferenceEquals(current, this))
                {
                    RemoteClipboardOwner = null;
                }
            }
        }

        /// <summary>
        /// Returns false when nothing is armed (base 0). A current reading of 0 is treated as
        /// unknown, not as a change.
        /// </summary>
        private bool LocalClipboardChangedAfterRemoteCopy()
        {
            uint baseSequence = _localClipboardSequenceAtRemoteCopy;
            if (baseSequence == 0) return false;

            uint current = GetClipboardSequenceNumber();
            return current != 0 && current != baseSequence;
        }

        /// <summary>
        /// Lets one paste request through per 1500 ms. Example: last request at 10,000; a request
        /// at 11,000 is refused, and one at 11,600 passes and becomes the new stamp.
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
        /// The same throttle with a 150 ms window, used to limit Ctrl+V target logging.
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


            /// <summary>
            /// Stores a download target only for an Explorer window whose trimmed path is an
            /// existing directory. Otherwise it logs why the target was skipped and returns false.
            /// Exceptions are logged and also return false.
            /// </summary>
            private bool TrySetPendingRemoteDownloadTarget(PasteTargetInfo info, string from)
            {
                try
                {
                    string target = string.IsNullOrWhiteSpace(info.Path) ? "" : info.Path.Trim();

                    if (!info.IsExplorer || string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
                    {
                        if (logsLocal)
                        {
                            // Recomputed only for the log line; the decision above has already
                            // been made.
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

                    // Shares _remoteDownloadTargetLock with TakeRemoteDownloadTargetRoot, which
                    // reads and clears the folder and the tick as one pair.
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

            /// <summary>
            /// Reads the foreground window and tries to store it as the download target. The log
            /// shows the path, or the fallback description when no path was found.
            /// </summary>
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

            /// <summary>
            /// Reads and clears the pending target under the lock, so each capture serves at most
            /// one transfer. The target is used only if it was captured within 5*60*1000 = 300,000
            /// ms and still exists. Otherwise the root is a new cache folder named from the local
            /// time to milliseconds plus the transfer id as 8 hex digits (for example id 255 gives
            /// "-000000FF"). rootSource reports which root was chosen.
            /// </summary>
            private string TakeRemoteDownloadTargetRoot(int transferId, string from, out bool usedPasteTarget, out string rootSource)
                {
                    usedPasteTarget = false;
                    rootSource = "eview-clipboard-cache";

                    string target = "";
                    long capturedAt = 0;

                    lock (_remoteDownloadTargetLock)
                    {
                        target = _pendingRemoteDownloadTargetDir;
                        capturedAt = _pendingRemoteDownloadTargetTick;

                        _pendingRemoteDownloadTargetDir = "";
                        _pendingRemoteDownloadTargetTick = 0;
                    }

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

                    // This folder is not created here; ReceiveFileBeginAsync creates the returned
                    // root.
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

                /// <summary>
                /// Only logs the foreground paste target. It changes no state, and errors are
                /// logged rather than thrown.
                /// </summary>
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
                    /// True only when a foreground window was found and belongs to this process;
                    /// any failure gives false.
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
                    /// Never throws. When no folder path is found, FallbackPath and Source say why.
                    /// A window counts as Explorer by its process name or by one of four class
                    /// names. For such a window the shell windows are asked for its folder. If they
                    /// return none and the window is the desktop (Progman or WorkerW), the user's
                    /// desktop folder is used. Every other case, including an Explorer window
                    /// without a folder, gets a "not-explorer:" fallback.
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

                        uint threadId = GetWindowThreadProcessId(info.Hwnd, out uint pid);
                        // unchecked means a value above int.MaxValue wraps around instead of
                        // throwing in a checked build.
                        info.ThreadId = unchecked((int)threadId);
                        info.ProcessId = unchecked((int)pid);

                        info.ClassName = GetWindowClassNameSafe(info.Hwnd);
                        info.Title = GetWindowTitleSafe(info.Hwnd);

                        // GetProcessById throws when the process is no longer running, and the
                        // name then becomes "pid-" followed by the id.
                        try
                        {
                            using Process process = Process.GetProcessById(info.ProcessId);
                            info.ProcessName = process.ProcessName;
                        }
                        catch
                        {
                            info.ProcessName = "pid-" + info.ProcessId;
                        }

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
