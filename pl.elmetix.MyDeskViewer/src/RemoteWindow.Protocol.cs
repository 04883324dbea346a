/*
 * Finishes incoming clipboard file transfers and sends local files to the remote clipboard as a
 * series of UDP packets. On the receiving side, the end-of-transfer packet closes the transfer's
 * file streams and works out the root paths. It then places those paths in the app's clipboard hub
 * and, when they are small enough, on the Windows clipboard, and shows a toast and may replay a
 * local paste. On the sending side, each entry becomes a begin packet, then for files its chunks
 * and an end packet, and finally one transfer-end packet. Both directions share
 * `_activeIncomingFileTransferId` and `_activeOutgoingFileTransferId`, and the cancel button stays
 * available while either is non-zero.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.MyDeskViewer
{
    public partial class RemoteWindow
    {
        private async Task ReceiveFileTransferEndAsync( string from, byte[] payload, int idx )
        {
            // Each read takes `idx` by ref, so the three fields are read back to back as transfer
            // id, item count and total bytes (4 + 4 + 8 = 16 bytes).
            int transferId = ReadI32BE( payload, ref idx );
            int count = ReadI32BE( payload, ref idx );
            long totalBytes = ReadI64BE( payload, ref idx );

            // An id that is not in `_incomingFileTransfers` is ignored: no toast, log or state
            // change happens.
            if( _incomingFileTransfers.TryGetValue( transferId, out var transfer ) )
            {
                // Every file stream of the transfer is disposed before its paths are handed on;
                // dispose errors are swallowed so one bad stream does not stop the rest.
                foreach( var entry in transfer.Files.Values )
                {
                    try { entry.Stream?.Dispose(); }
                    catch { }
                }

                // Roots are taken from the transfer before its entry is removed from the
                // dictionary.
                List<string> roots = GetClipboardRootPaths( transfer.CompletedPaths, transfer.RootDir );
                _incomingFileTransfers.Remove( transferId );

                // The active incoming id is cleared only if it still equals this transfer, so a
                // newer transfer holding the slot is left alone; cancel then stays available only
                // while an outgoing transfer runs.
                if( Interlocked.CompareExchange( ref _activeIncomingFileTransferId, 0, transferId ) == transferId )
                    SetFileTransferCancelAvailable( Volatile.Read( ref _activeOutgoingFileTransferId ) != 0 );

                // `Math.Max` keeps the progress maximum above zero, so an empty transfer shows 0
                // of 1 rather than dividing by zero.
                UpdateFileTransferProgress( "Receiving complete", $"{count} item(s), {FormatBytesShort( totalBytes )}", totalBytes, Math.Max( 1L, totalBytes ) );

                if( roots.Count > 0 )
                {
                    // The app's clipboard hub gets the paths whether or not the Windows clipboard
                    // accepts them below.
                    EViewClipboardHub.SetFiles( roots, EViewClipboardOrigin.RemoteSession );

                    // The Windows clipboard is set on the UI thread, and the lambda's result
                    // records whether it was applied.
                    bool applied = await Dispatcher.InvokeAsync( () =>
                    {
                        // The cap is 2,097,152 bytes and counts only files; folders add nothing to
                        // it.
                        const int MaxWindowsClipboardBytes = 2 * 1024 * 1024;

                        long totalClipboardBytes = 0;
                        bool remoteClipboardIsLargeRecentCopy = true;

                        try
                        {
                            List<string> clipboardSourcePaths = roots
                                .Where( path => !string.IsNullOrWhiteSpace( path ) && ( File.Exists( path ) || Directory.Exists( path ) ) )
                                .ToList();

                            remoteClipboardIsLargeRecentCopy =
                                clipboardSourcePaths.Any( IsLargeRecentRemoteCopySource );

                            // The Windows clipboard is skipped if any root is a large recent
                            // remote copy or any root is blank or missing, e.g. three roots with
                            // one deleted gives 2 != 3.
                            if( remoteClipboardIsLargeRecentCopy || clipboardSourcePaths.Count != roots.Count )
                                return false;

                            // Sizes are summed in order and the check stops as soon as the sum
                            // passes the cap, e.g. a 1.5 MiB file plus a 1 MiB file reaches 2.5
                            // MiB and returns false.
                            foreach( string path in roots )
                            {
                                if( string.IsNullOrWhiteSpace( path ) || !File.Exists( path ) )
                                    continue;

                                try
                                {
                                    totalClipboardBytes += new FileInfo( path ).Length;
                                    if( totalClipboardBytes > MaxWindowsClipboardBytes )
                                        return false;
                                }
                                catch
                                {
                                    // A file whose size cannot be read counts as not applied.
                                    return false;
                                }
                            }

                            var files = new System.Collections.Specialized.StringCollection();
                            foreach( string path in roots )
                            {
                                if( string.IsNullOrWhiteSpace( path ) || ( !File.Exists( path ) && !Directory.Exists( path ) ) )
                                    continue;

                                files.Add( path );
                            }

                            if( files.Count <= 0 )
                                return false;

                            System.Windows.Clipboard.SetFileDropList( files );
                            return true;
                        }
                        catch
                        {
                            // Any exception while building or setting the drop list yields false
                            // instead of failing the transfer.
                            return false;
                        }
                    } );

                    // Trailing separators are trimmed so a folder path ending in a slash still
                    // yields its folder name; if no name results, the whole first root is shown.
                    string firstName = Path.GetFileName( roots[ 0 ].TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) );
                    if( string.IsNullOrWhiteSpace( firstName ) )
                        firstName = roots[ 0 ];

                    // A transfer that used a paste target has already been pasted, so only the
                    // pending replay is cleared; otherwise a local paste is replayed only when the
                    // Windows clipboard really holds the files.
                    if( transfer.UsedPasteTarget )
                    {
                        ShowClipboardToast( roots.Count == 1
                            ? $"Pasted file: {firstName}"
                            : $"Pasted files ({roots.Count}): {firstName}" );
                        ClearLocalPasteReplay();
                    }
                    else
                    {
                        ShowClipboardToast( roots.Count == 1
                            ? ( applied ? $"Copied file: {firstName}" : $"Copied file to eView buffer: {firstName}" )
                            : ( applied ? $"Copied files ({roots.Count}): {firstName}" : $"Copied files ({roots.Count}) to eView buffer" ) );

                        if( applied )
                            await ReplayLocalPasteAsync( from );
                        else
                            ClearLocalPasteReplay();
                    }

                    // Both the snapshot completion and the disarming run for every transfer that
                    // produced roots.
                    CompleteRemoteCopySnapshot();
                    DisarmRemoteCopyPaste();

                    await global::elmetix.elog.log( elogPrefix, from, $"REMOTE-COPY files transferId={transferId}, files={count}, bytes={totalBytes}, roots={roots.Count}, windowsClipboardApplied={applied}, directPaste={transfer.UsedPasteTarget}, staging={transfer.RootDir}", true, "ReceiveFileTransferEndAsync" );
                }
                else
                {
                    // No usable roots came out of the transfer, so the user gets a failure toast
                    // and the staging root is logged.
                    CompleteRemoteCopySnapshot();
                    ShowClipboardToast( "Remote clipboard files were not received" );
                    await global::elmetix.elog.log( elogPrefix, from, $"REMOTE-COPY files finished without usable roots. transferId={transferId}, files={count}, bytes={totalBytes}, root={transfer.RootDir}", true, "ReceiveFileTransferEndAsync" );
                }
            }
        }

        /// <summary>
        /// An empty entry list returns before any state, progress or cancellation source is
        /// touched.
        /// </summary>
        private async Task SendFilesToRemoteClipboardAsync( string from, List<string> rootPaths )
        {
            List<OutgoingFileEntry> entries = BuildOutgoingFileEntries( rootPaths );
            if( entries.Count <= 0 )
                return;

            // The total counts file sizes only, so progress for folders stays at the current byte
            // count.
            long totalBytes = entries.Where( x => !x.IsDirectory ).Sum( x => x.Size );
            long sentBytes = 0L;
            // The id mixes tick count, process id and session id with XOR.
            int transferId = Environment.TickCount ^ Environment.ProcessId ^ _currentSid;
            var transferCts = new CancellationTokenSource();
            // Without a session source, only the transfer's own token can cancel the send.
            CancellationToken sessionToken = _cts?.Token ?? CancellationToken.None;

            // An earlier outgoing transfer is cancelled and its source disposed before this one
            // takes the slot, so the slot holds one outgoing transfer at a time.
            lock( _fileTransferCancellationLock )
            {
                try { _outgoingFileTransferCts?.Cancel(); }
                catch { }

                try { _outgoingFileTransferCts?.Dispose(); }
                catch { }

                _outgoingFileTransferCts = transferCts;
                _activeOutgoingFileTransferId = transferId;
            }

            // A cancel of an earlier transfer must not keep this one from telling the peer.
            Interlocked.Exchange( ref _lastFileTransferCancelled, 0 );
            SetFileTransferCancelAvailable( true );

            // The inner catch reports a cancellation, and the outer finally always releases the
            // slot and the source.
            try
            {
                try
                {
                    CancellationToken transferToken = transferCts.Token;
                    // Both tokens are checked before each entry, each chunk, each file end and the
                    // final packet, so either one stops the send at the next step.
                    sessionToken.ThrowIfCancellationRequested();
                    transferToken.ThrowIfCancellationRequested();

                    if( logsLocal )
                        await global::elmetix.elog.log( elogPrefix, from, $"File transfer send started. transferId={transferId}, entries={entries.Count}, bytes={totalBytes}", logsLocal, "SendFilesToRemoteClipboardAsync" );

                    UpdateFileTransferProgress( "Sending files", "Preparing...", 0L, Math.Max( 1L, totalBytes ) );
                    ShowFileTransferBalloon( "MyDeskViewer file copy", $"Sending {entries.Count} item(s) to the remote computer ({FormatBytesShort( totalBytes )}).", 5000 );

                    foreach( var entry in entries )
                    {
                        sessionToken.ThrowIfCancellationRequested();
                        transferToken.ThrowIfCancellationRequested();

                        await SendUdpWithSidAsync( BuildFileBeginPacket( transferId, entry.FileId, entry.IsDirectory, entry.Size, entry.RelativePath ) );

                        if( entry.IsDirectory )
                        {
                            UpdateFileTransferProgress( "Sending folder", entry.RelativePath, sentBytes, Math.Max( 1L, totalBytes ) );
                            continue;
                        }

                        // Each chunk packet carries the file offset of its first byte, e.g. the
                        // third full 32 KiB chunk starts at offset 65536.
                        byte[] buffer = new byte[ 32768 ];
                        // `FileShare.ReadWrite` lets a file that another process still has open
                        // for writing be read.
                        await using( var stream = new FileStream( entry.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
                        {
                            long offset = 0L;
                            while( true )
                            {
                                sessionToken.ThrowIfCancellationRequested();
                                transferToken.ThrowIfCancellationRequested();

                                int read = await stream.ReadAsync( buffer.AsMemory( 0, buffer.Length ), transferToken );
                                // A read of zero marks end of file, so an empty file sends only
                                // its begin and end packets.
                                if( read <= 0 )
                                    break;

                                await SendUdpWithSidAsync( BuildFileChunkPacket( transferId, entry.FileId, offset, buffer, read ) );
                                offset += read;
                                sentBytes += read;
                                UpdateFileTransferProgress( "Sending files", entry.RelativePath, sentBytes, Math.Max( 1L, totalBytes ) );
                            }

                            sessionToken.ThrowIfCancellationRequested();
                            transferToken.ThrowIfCancellationRequested();
                            await SendUdpWithSidAsync( BuildFileEndPacket( transferId, entry.FileId ) );
                        }
                    }

                    sessionToken.ThrowIfCancellationRequested();
                    transferToken.ThrowIfCancellationRequested();
                    // The final packet carries the entry count and total file bytes, which
                    // `ReceiveFileTransferEndAsync` reads back as id, count and total.
                    await SendUdpWithSidAsync( BuildFileTransferEndPacket( transferId, entries.Count, totalBytes ) );

                    UpdateFileTransferProgress( "Sending complete", $"{entries.Count} item(s)", totalBytes, Math.Max( 1L, totalBytes ) );
                    ShowFileTransferBalloon( "MyDeskViewer file copy", $"Sent {entries.Count} item(s) to the remote computer.", 4000 );

                    if( logsLocal )
                        await global::elmetix.elog.log( elogPrefix, from, $"File transfer send finished. transferId={transferId}, entries={entries.Count}, bytes={totalBytes}", logsLocal, "SendFilesToRemoteClipboardAsync" );
                }
                catch( OperationCanceledException )
                {
                    // Comparing with 0 and writing 0 is an atomic read of the flag; the cancel
                    // packet goes out only while the flag is still 0, and a failed send of it is
                    // ignored.
                    if( Interlocked.CompareExchange( ref _lastFileTransferCancelled, 0, 0 ) == 0 )
                    {
                        try { await SendUdpWithSidAsync( BuildFileTransferCancelPacket( transferId ) ); }
                        catch { }
                    }

                    ClearRemotePasteAfterClipboardApply();
                    UpdateFileTransferProgress( "Transfer cancelled", "local to remote", 1L, 1L );
                    ShowClipboardToast( "File transfer cancelled" );
                    await global::elmetix.elog.log( elogPrefix, from, $"File transfer send cancelled. transferId={transferId}, sent={sentBytes}/{totalBytes}", true, "SendFilesToRemoteClipboardAsync" );
                    // The cancellation is rethrown so the caller still sees it after cleanup.
                    throw;
                }
            }
            finally
            {
                lock( _fileTransferCancellationLock )
                {
                    // The slot is cleared only if it still holds this transfer's source, so a
                    // newer send that replaced it keeps its own source and id.
                    if( ReferenceEquals( _outgoingFileTransferCts, transferCts ) )
                    {
                        _outgoingFileTransferCts = null;
                        _activeOutgoingFileTransferId = 0;
                    }
                }

                transferCts.Dispose();
                // Cancel stays available only while an incoming transfer is still active.
                SetFileTransferCancelAvailable( Volatile.Read( ref _activeIncomingFileTransferId ) != 0 );
            }
        }
    }
}
