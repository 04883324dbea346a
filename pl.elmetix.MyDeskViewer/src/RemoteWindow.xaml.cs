/*
 * Handles clipboard-driven file copy between the viewer and the remote peer. It sends one-byte
 * requests over UDP with the session id, runs a watchdog that gives up when no transfer starts,
 * and replays a local Ctrl+V once the data has arrived. It also cancels outgoing and incoming
 * transfers from either side, throttles progress updates to the UI thread and builds the
 * big-endian packets. State is shared through Interlocked flags and tick deadlines;
 * `_fileTransferCancellationLock` keeps the outgoing id and its token source consistent. A replay
 * must be armed before `ReplayLocalPasteAsync` runs, and it fires at most once per arm.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using elmetix;
using pl.elmetix;
using MediaPoint = System.Windows.Point;
using MediaColor = System.Windows.Media.Color;
using DrawingImage = System.Drawing.Image;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;
using XmlNode = System.Xml.XmlNode;
using StreamReader = System.IO.StreamReader;
using StreamWriter = System.IO.StreamWriter;

namespace pl.elmetix.MyDeskViewer;

public partial class RemoteWindow : Window
{
	/// <summary>
	/// Session id; each request method returns without sending anything while it is zero or
	/// negative.
	/// </summary>
	private int _currentSid;

	private const int CaptureAssemblyStaleMs = 4000;

	private readonly PeerInfo peer;

	/// <summary>
	/// 0/1 gate taken with `Interlocked.Exchange`; it stays at 1 until 800 ms after a file request
	/// has been sent.
	/// </summary>
	private int _remoteFileRequestBusy;

	/// <summary>
	/// Read together with `_activeOutgoingFileTransferId` under `_fileTransferCancellationLock`, so
	/// a canceller never pairs one transfer's id with another transfer's token source.
	/// </summary>
	private CancellationTokenSource _outgoingFileTransferCts;

	private int _activeOutgoingFileTransferId;

	/// <summary>
	/// Zero means no incoming transfer; `CancelIncomingFileTransferAsync` clears it by
	/// compare-exchange, so only the first canceller for an id does the cleanup.
	/// </summary>
	private int _activeIncomingFileTransferId;

	/// <summary>
	/// Guards the cancel button against re-entry while an earlier click is still awaiting network
	/// sends.
	/// </summary>
	private int _fileTransferCancelBusy;

	/// <summary>
	/// Set to 1 by both the local and the peer cancel paths.
	/// </summary>
	private int _lastFileTransferCancelled;

	private byte _remoteClipboardCopyKind;

	/// <summary>
	/// Armed flag for the synthetic paste; `_pendingLocalPasteUntilTick` holds its `TickCount64`
	/// deadline in milliseconds.
	/// </summary>
	private int _pendingLocalPasteReplay;

	private long _pendingLocalPasteUntilTick;

	/// <summary>
	/// `TickCount64` deadline, set just before this code refocuses a window or synthesises
	/// keystrokes.
	/// </summary>
	private long _suppressGlobalPasteHookUntilTick;

	/// <summary>
	/// The file-request watchdog compares this against a snapshot; any change means a transfer
	/// began, and on timeout it is reset to 0.
	/// </summary>
	private long _lastIncomingFileBeginTick;

	private int _remoteFileRequestSeq;

	/// <summary>
	/// Tick of the last progress repaint, used for the 120 ms throttle.
	/// </summary>
	private long _lastFileTransferUiTick;

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

	[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

	[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

	[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern int GetWindowTextLength(IntPtr hWnd);

	private readonly object _fileTransferCancellationLock = new object();

	private string _remoteClipboardCopyPreview;

	/// <summary>
	/// Window to refocus before the replayed paste; zero means the keys go to whatever window has
	/// focus.
	/// </summary>
	private IntPtr _pendingLocalPasteTargetHwnd;

	private static readonly string elogPrefix = "RemoteWindow";

	private static string TryGetExplorerPathFromShellWindows(IntPtr hwnd)
	{
		try
		{
			Type typeFromProgID = Type.GetTypeFromProgID("Shell.Application");
			if (typeFromProgID == null)
			{
				return "";
			}
			dynamic shell = Activator.CreateInstance(typeFromProgID);
			object shellWindows = shell.Windows();
			if (shellWindows == null)
			{
				return "";
			}
			foreach (dynamic item in (IEnumerable)shellWindows)
			{
				try
				{
					if (Convert.ToInt64(item.HWND) != hwnd.ToInt64())
					{
						continue;
					}
					string text = Convert.ToString(item.Document.Folder.Self.Path) ?? "";
					if (string.IsNullOrWhiteSpace(text))
					{
						continue;
					}
					if (text.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
					{
						text = new Uri(text).LocalPath;
					}
					return text;
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
		return "";
	}

	/// <summary>
	/// Reads into a 512-character buffer; a zero or negative length, or an exception, yields an
	/// empty string.
	/// </summary>
	private static string GetWindowClassNameSafe(IntPtr hwnd)
	{
		try
		{
			StringBuilder stringBuilder = new StringBuilder(512);
			int length = GetClassName(hwnd, stringBuilder, stringBuilder.Capacity);
			if (length <= 0)
			{
				return "";
			}
			return stringBuilder.ToString();
		}
		catch
		{
			return "";
		}
	}

	private static string GetWindowTitleSafe(IntPtr hwnd)
	{
		try
		{
			int length = GetWindowTextLength(hwnd);
			if (length <= 0)
			{
				return "";
			}
			// Two spare characters leave room for the terminator that `GetWindowText` writes
			// within `nMaxCount`.
			StringBuilder stringBuilder = new StringBuilder(length + 2);
			int copied = GetWindowText(hwnd, stringBuilder, stringBuilder.Capacity);
			if (copied <= 0)
			{
				return "";
			}
			return stringBuilder.ToString();
		}
		catch
		{
			return "";
		}
	}

	/// <summary>
	/// Arms the replay for 600000 ms (ten minutes); a null `info` stores `IntPtr.Zero`, so the
	/// replay later skips the refocus.
	/// </summary>
	private void ArmLocalPasteReplay(PasteTargetInfo info)
	{
		Interlocked.Exchange(ref _pendingLocalPasteReplay, 1);
		Interlocked.Exchange(ref _pendingLocalPasteUntilTick, Environment.TickCount64 + 600000);
		_pendingLocalPasteTargetHwnd = ((info != null) ? info.Hwnd : IntPtr.Zero);
	}

	private void ClearLocalPasteReplay()
	{
		Interlocked.Exchange(ref _pendingLocalPasteReplay, 0);
		Interlocked.Exchange(ref _pendingLocalPasteUntilTick, 0);
		_pendingLocalPasteTargetHwnd = IntPtr.Zero;
	}

	/// <summary>
	/// Reads the armed state and then clears it before checking it, so one arm yields at most one
	/// replay. For example, armed at tick 1,000,000 the deadline is 1,600,000; a call at tick
	/// 1,700,000 returns without sending keys.
	/// </summary>
	private async Task ReplayLocalPasteAsync([CallerMemberName] string from = "")
	{
		bool armed = Interlocked.CompareExchange(ref _pendingLocalPasteReplay, 0, 0) != 0;
		long deadline = Interlocked.Read(in _pendingLocalPasteUntilTick);
		IntPtr target = _pendingLocalPasteTargetHwnd;
		ClearLocalPasteReplay();
		if (!armed || deadline <= 0 || Environment.TickCount64 > deadline)
		{
			return;
		}
		try
		{
			// Sets the deadline 1500 ms ahead of the focus change and keystrokes below.
			Interlocked.Exchange(ref _suppressGlobalPasteHookUntilTick, Environment.TickCount64 + 1500);
			if (target != IntPtr.Zero)
			{
				try
				{
					SetForegroundWindow(target);
				}
				catch
				{
				}
				// The 80 ms pause gives the focus change time to take effect before the keys are
				// sent.
				await Task.Delay(80);
			}
			// Virtual keys 17 (Ctrl) and 86 (V) are pressed, then released in reverse order; flag
			// 2 marks a key-up.
			keybd_event(17, 0, 0u, UIntPtr.Zero);
			keybd_event(86, 0, 0u, UIntPtr.Zero);
			keybd_event(86, 0, 2u, UIntPtr.Zero);
			keybd_event(17, 0, 2u, UIntPtr.Zero);
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, $"Local Ctrl+V replayed to hwnd=0x{target.ToInt64():X}", logsLocal, "ReplayLocalPasteAsync", omitload: false);
			}
		}
		catch (Exception ex)
		{
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, "Local Ctrl+V replay failed: " + ex.Message, logsLocal, "ReplayLocalPasteAsync", omitload: false);
			}
		}
	}

	/// <summary>
	/// Acts only with a live session and `IsRemoteCopyPasteArmed`. The replay is armed before the
	/// one-byte request goes out, so the paste can fire once the reply arrives. On any failure the
	/// arm is cleared so a stale replay cannot fire later.
	/// </summary>
	private async Task RequestRemoteClipboardForLocalPasteAsync(PasteTargetInfo targetInfo, string from)
	{
		try
		{
			if (_currentSid > 0 && IsRemoteCopyPasteArmed())
			{
				ArmLocalPasteReplay(targetInfo);
				TrySetPendingRemoteDownloadTarget(targetInfo, from);
				SetFileTransferCancelAvailable(available: true);
				UpdateFileTransferProgress("Requesting remote clipboard", _remoteClipboardCopyPreview, 0L, 1L);
				ShowFileTransferBalloon("MyDeskViewer clipboard", "Receiving remote clipboard for Paste: " + _remoteClipboardCopyPreview, 4000);
				await SendUdpWithSidAsync(new byte[1] { 95 });
				if (logsLocal)
				{
					await elog.log(elogPrefix, from, $"Remote clipboard snapshot requested on Paste, kind={_remoteClipboardCopyKind}, preview={_remoteClipboardCopyPreview}", logsLocal, "RequestRemoteClipboardForLocalPasteAsync", omitload: false);
				}
			}
		}
		catch (Exception ex)
		{
			ClearLocalPasteReplay();
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, "Remote clipboard Paste request failed: " + ex.Message, logsLocal, "RequestRemoteClipboardForLocalPasteAsync", omitload: false);
			}
		}
	}

	private async Task RequestRemoteClipboardFilesAsync(string from)
	{
		if (_currentSid <= 0)
		{
			return;
		}
		if (Interlocked.Exchange(ref _remoteFileRequestBusy, 1) != 0)
		{
			return;
		}
		// The target is captured before sending, while the foreground window is still the one the
		// user pasted into.
		TryCaptureForegroundRemoteDownloadTarget(from + "_beforeRequest");
		int requestSeq = Interlocked.Increment(ref _remoteFileRequestSeq);
		long beforeBeginTick = Interlocked.Read(in _lastIncomingFileBeginTick);
		try
		{
			SetFileTransferCancelAvailable(available: true);
			UpdateFileTransferProgress("Requesting files", "remote clipboard", 0L, 1L);
			ShowFileTransferBalloon("MyDeskViewer file copy", "Requesting files from the remote computer.", 4000);
			await SendUdpWithSidAsync(new byte[1] { 94 });
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, "Remote file clipboard requested, requestSeq=" + requestSeq, logsLocal, "RequestRemoteClipboardFilesAsync", omitload: false);
			}
			// Watchdog of 640 × 50 ms, about 32 s, that stops as soon as
			// `_lastIncomingFileBeginTick` changes. On timeout it hides cancel, refocuses the
			// pending paste target, sends a restore packet carrying the error text, clears the
			// paste state and zeroes the tick.
			_ = Task.Run(async delegate
			{
				for (int i = 0; i < 640; i++)
				{
					await Task.Delay(50);
					if (Interlocked.Read(in _lastIncomingFileBeginTick) != beforeBeginTick)
					{
						return;
					}
				}
				SetFileTransferCancelAvailable(available: false);
				UpdateFileTransferProgress("File copy did not start", "No response from remote", 1L, 1L);
				IntPtr remotePasteTarget = _pendingLocalPasteTargetHwnd;
				string error = "Remote host did not send the clipboard files";
				ClearLocalPasteReplay();
				if (remotePasteTarget != IntPtr.Zero)
				{
					try
					{
						Interlocked.Exchange(ref _suppressGlobalPasteHookUntilTick, Environment.TickCount64 + 1000);
						SetForegroundWindow(remotePasteTarget);
						await Task.Delay(80);
					}
					catch
					{
					}
				}
				_ = await SendUdpWithSidAsync(BuildRemotePasteRestorePacket(normalKeyboardMode: true, UIntPtr.Zero, error));
				await elog.log(elogPrefix, from, string.Format("TIMEOUT: no remote file clipboard received, requestSeq={0}, restore sent to hwnd=0x{1:X}", requestSeq, remotePasteTarget.ToInt64()), logsLocal);
				ClearRemotePasteAfterClipboardApply();
				Interlocked.Exchange(ref _lastIncomingFileBeginTick, 0L);
				try
				{
					ShowFileTransferBalloon("MyDeskViewer file copy", "No file transfer was received from the remote computer.", 6000);
				}
				catch
				{
				}
			});
		}
		catch (Exception ex)
		{
			UpdateFileTransferProgress("File request failed", "Request error", 1L, 1L);
			ShowFileTransferBalloon("MyDeskViewer file copy failed", "The file transfer failed.", 6000);
			SetFileTransferCancelAvailable(available: false);
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, "Remote file clipboard request failed: " + ex.Message, logsLocal, "RequestRemoteClipboardFilesAsync", omitload: false);
			}
		}
		finally
		{
			// The busy flag is held another 800 ms, so repeated triggers in that window are
			// dropped; the watchdog runs on independently.
			await Task.Delay(800);
			Interlocked.Exchange(ref _remoteFileRequestBusy, 0);
		}
	}

	/// <summary>
	/// Marshals onto the dispatcher, so any thread may call it; visibility and enabled state always
	/// change together.
	/// </summary>
	private void SetFileTransferCancelAvailable(bool available)
	{
		base.Dispatcher.BeginInvoke((Action)delegate
		{
			try
			{
				if (FileTransferCancelButton != null)
				{
					FileTransferCancelButton.Visibility = (available ? Visibility.Visible : Visibility.Collapsed);
					FileTransferCancelButton.IsEnabled = available;
				}
			}
			catch
			{
			}
		});
	}

	/// <summary>
	/// Snapshots both active ids, hides the button if neither is set, and otherwise cancels the
	/// outgoing token and tells the peer. The incoming transfer is then cancelled locally under
	/// `_rxLock`. The `finally` block always hides the button and frees the re-entry guard.
	/// </summary>
	private async void FileTransferCancel_Click(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		if (Interlocked.Exchange(ref _fileTransferCancelBusy, 1) != 0)
		{
			return;
		}
		try
		{
			int outgoingId;
			CancellationTokenSource cts;
			lock (_fileTransferCancellationLock)
			{
				outgoingId = _activeOutgoingFileTransferId;
				cts = _outgoingFileTransferCts;
			}
			int incomingId = Volatile.Read(ref _activeIncomingFileTransferId);
			if (outgoingId == 0 && incomingId == 0)
			{
				SetFileTransferCancelAvailable(available: false);
				return;
			}
			Interlocked.Exchange(ref _lastFileTransferCancelled, 1);
			if (outgoingId != 0)
			{
				try
				{
					cts?.Cancel();
				}
				catch
				{
				}
				try
				{
					await SendUdpWithSidAsync(BuildFileTransferCancelPacket(outgoingId));
				}
				catch
				{
				}
			}
			if (incomingId != 0)
			{
				// When both ids are equal, the cancel packet for that id was already sent above.
				if (incomingId != outgoingId)
				{
					try
					{
						await SendUdpWithSidAsync(BuildFileTransferCancelPacket(incomingId));
					}
					catch
					{
					}
				}
				// The receive loop works on the same transfers under _rxLock.
				await _rxLock.WaitAsync();
				try
				{
					await CancelIncomingFileTransferAsync(incomingId, "cancel-button", "FileTransferCancel_Click");
				}
				finally
				{
					_rxLock.Release();
				}
			}
			ClearRemotePasteAfterClipboardApply();
			ClearLocalPasteReplay();
			UpdateFileTransferProgress("Transfer cancelled", "user request", 1L, 1L);
			ShowClipboardToast("File transfer cancelled");
			ShowFileTransferBalloon("MyDeskViewer file copy", "Transfer cancelled.", 3000);
			await elog.log(elogPrefix, "FileTransferCancel_Click", $"FILE-TRANSFER-CANCEL clicked outgoingId={outgoingId}, incomingId={incomingId}", true, "FileTransferCancel_Click", omitload: false);
		}
		finally
		{
			SetFileTransferCancelAvailable(available: false);
			Interlocked.Exchange(ref _fileTransferCancelBusy, 0);
		}
	}

	/// <summary>
	/// Reads a 4-byte big-endian transfer id at `idx` when enough bytes remain, otherwise uses 0,
	/// which is logged and ignored. The outgoing token is cancelled only when its id matches. The
	/// same id is passed to the incoming cancel, which returns early unless it is the active
	/// incoming transfer.
	/// </summary>
	private async Task HandleFileTransferCancelAsync(byte[] payload, int idx, string from)
	{
		int transferId = ((idx + 4 <= payload.Length) ? ReadI32BE(payload, ref idx) : 0);
		if (transferId == 0)
		{
			if (logsLocal)
			{
				await elog.log(elogPrefix, from, "Ignored file-transfer cancel with transferId=0", logsLocal, "HandleFileTransferCancelAsync", omitload: false);
			}
			return;
		}
		Interlocked.Exchange(ref _lastFileTransferCancelled, 1);
		CancellationTokenSource cancellationTokenSource = null;
		int outgoingId;
		lock (_fileTransferCancellationLock)
		{
			outgoingId = _activeOutgoingFileTransferId;
			if (outgoingId == transferId)
			{
				cancellationTokenSource = _outgoingFileTransferCts;
			}
		}
		try
		{
			cancellationTokenSource?.Cancel();
		}
		catch
		{
		}
		await CancelIncomingFileTransferAsync(transferId, "peer-cancel", from);
		ClearRemotePasteAfterClipboardApply();
		ClearLocalPasteReplay();
		UpdateFileTransferProgress("Transfer cancelled", "remote request", 1L, 1L);
		ShowClipboardToast("File transfer cancelled");
		SetFileTransferCancelAvailable(available: false);
		await elog.log(elogPrefix, from, $"FILE-TRANSFER-CANCEL received transferId={transferId}, outgoingId={outgoingId}", true, "HandleFileTransferCancelAsync", omitload: false);
	}

	/// <summary>
	/// Proceeds only if the compare-exchange swaps the active incoming id from `transferId` to 0.
	/// It then discards queued chunks, zeroes the pending directory count, closes and deletes files
	/// still open in the binary transfer, and deletes temp and final files of the chunked
	/// receivers. Finally it removes the temp root recursively. Per-file errors are swallowed so
	/// one locked file does not stop the rest.
	/// </summary>
	private async Task CancelIncomingFileTransferAsync(int transferId, string reason, string from)
	{
		if (transferId == 0 || Interlocked.CompareExchange(ref _activeIncomingFileTransferId, 0, transferId) != transferId)
		{
			return;
		}
		int dropped;
		while (_incomingFileChunkQueue.TryDequeue(out var _))
		{
		}
		dropped = 0;
		Interlocked.Exchange(ref _pendingIncomingDirectoryCount, 0);
		// The binary receivers keep the transfer in _incomingFileTransfers: the files still open
		// are closed and deleted, and the transfer dropped, so later chunks of it are ignored.
		if (_incomingFileTransfers.Remove(transferId, out IncomingFileTransfer binaryTransfer))
		{
			foreach (IncomingFileEntry binaryEntry in binaryTransfer.Files.Values)
			{
				if (binaryEntry.Stream == null)
				{
					continue;
				}
				try
				{
					binaryEntry.Stream.Dispose();
					File.Delete(binaryEntry.LocalPath);
				}
				catch
				{
				}
			}
		}
		// Iterates a `ToList` snapshot so entries can be removed from the dictionary inside the
		// loop.
		foreach (KeyValuePair<int, TempChunkFile> item in _incomingFiles.ToList())
		{
			TempChunkFile value = item.Value;
			if (value == null)
			{
				continue;
			}
			// Locks the entry so closing and deleting do not interleave with other code holding
			// the same lock.
			lock (value)
			{
				try
				{
					value.Stream?.Dispose();
				}
				catch
				{
				}
				try
				{
					if (!string.IsNullOrWhiteSpace(value.TempPath) && File.Exists(value.TempPath))
					{
						File.Delete(value.TempPath);
					}
				}
				catch
				{
				}
				try
				{
					// With keep-open enabled, the final path is also dropped from
					// `_receivedPathsDeletedAfterPaste` before the file is deleted.
					if (IsKeepReceivedFilesOpenEnabled())
					{
						_receivedPathsDeletedAfterPaste.TryRemove(value.FinalPath ?? "", out var _);
					}
					if (!string.IsNullOrWhiteSpace(value.FinalPath) && File.Exists(value.FinalPath))
					{
						File.Delete(value.FinalPath);
					}
				}
				catch
				{
				}
			}
			_incomingFiles.TryRemove(item.Key, out var _);
		}
		try
		{
			string tempRoot = _incomingTransferTempRoot;
			if (!string.IsNullOrWhiteSpace(tempRoot) && Directory.Exists(tempRoot))
			{
				Directory.Delete(tempRoot, recursive: true);
			}
		}
		catch
		{
		}
		UpdateFileTransferProgress("Transfer cancelled", "remote data was not applied", 1L, 1L);
		ShowClipboardToast("File transfer cancelled");
		await elog.log(elogPrefix, from, $"Incoming file transfer cancelled by {reason}, transferId={transferId}, droppedChunks={dropped}, tempRoot={_incomingTransferTempRoot ?? ""}", true, "CancelIncomingFileTransferAsync", omitload: false);
	}

	/// <summary>
	/// Six bytes: 94, 1, then the id big-endian; for example, id 258 gives 94 1 0 0 1 2.
	/// </summary>
	private static byte[] BuildFileTransferCancelPacket(int transferId)
	{
		byte[] array = new byte[6] { 94, 1, 0, 0, 0, 0 };
		int idx = 2;
		WriteI32BE(array, ref idx, transferId);
		return array;
	}

	/// <summary>
	/// Skips repaints closer than 120 ms apart unless `doneBytes &gt;= totalBytes`, so final states
	/// always show. Percent is clamped to 0–100 and is 0 when the total is zero or negative; for
	/// example, 512 of 2048 gives 25.0%. The panel width is the larger of 420 and a third of the
	/// window width.
	/// </summary>
	private void UpdateFileTransferProgress(string title, string fileName, long doneBytes, long totalBytes)
	{
		try
		{
			long tickCount = Environment.TickCount64;
			if (tickCount - _lastFileTransferUiTick < 120 && doneBytes < totalBytes)
			{
				return;
			}
			_lastFileTransferUiTick = tickCount;
			double percent = ((totalBytes <= 0) ? 0.0 : Math.Clamp(doneBytes * 100.0 / totalBytes, 0.0, 100.0));
			string text = $"{title}: {Path.GetFileName(fileName)} - {percent:0.0}% ({FormatBytesShort(doneBytes)} / {FormatBytesShort(totalBytes)})";
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				try
				{
					if (FileTransferPanel != null)
					{
						FileTransferPanel.Width = Math.Max(420.0, base.ActualWidth / 3.0);
						FileTransferPanel.Visibility = Visibility.Visible;
					}
					if (FileTransferProgress != null)
					{
						FileTransferProgress.Value = percent;
					}
					if (FileTransferText != null)
					{
						FileTransferText.Text = text;
					}
				}
				catch
				{
				}
			});
		}
		catch
		{
		}
	}

	/// <summary>
	/// Layout: opcode 90, transfer id (4), file id (4), directory flag (1), size (8), path length
	/// (4), giving a 22-byte header, then the UTF-8 path; null becomes empty.
	/// </summary>
	private static byte[] BuildFileBeginPacket(int transferId, int fileId, bool isDirectory, long size, string relativePath)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(relativePath ?? "");
		byte[] array = new byte[22 + bytes.Length];
		int idx = 0;
		array[idx++] = 90;
		WriteI32BE(array, ref idx, transferId);
		WriteI32BE(array, ref idx, fileId);
		array[idx++] = (byte)(isDirectory ? 1u : 0u);
		WriteI64BE(array, ref idx, size);
		WriteI32BE(array, ref idx, bytes.Length);
		Buffer.BlockCopy(bytes, 0, array, idx, bytes.Length);
		return array;
	}

	/// <summary>
	/// Header is opcode 91 plus 4+4+8+4 bytes = 21, followed by the first `len` bytes of `data`.
	/// </summary>
	private static byte[] BuildFileChunkPacket(int transferId, int fileId, long offset, byte[] data, int len)
	{
		byte[] array = new byte[21 + len];
		int idx = 0;
		array[idx++] = 91;
		WriteI32BE(array, ref idx, transferId);
		WriteI32BE(array, ref idx, fileId);
		WriteI64BE(array, ref idx, offset);
		WriteI32BE(array, ref idx, len);
		Buffer.BlockCopy(data, 0, array, idx, len);
		return array;
	}

	/// <summary>
	/// Opcode 92 followed by the transfer and file ids: 9 bytes.
	/// </summary>
	private static byte[] BuildFileEndPacket(int transferId, int fileId)
	{
		byte[] array = new byte[9];
		int idx = 0;
		array[idx++] = 92;
		WriteI32BE(array, ref idx, transferId);
		WriteI32BE(array, ref idx, fileId);
		return array;
	}

	/// <summary>
	/// Opcode 93, transfer id, file count (4) and byte total (8): 17 bytes.
	/// </summary>
	private static byte[] BuildFileTransferEndPacket(int transferId, int totalFiles, long totalBytes)
	{
		byte[] array = new byte[17];
		int idx = 0;
		array[idx++] = 93;
		WriteI32BE(array, ref idx, transferId);
		WriteI32BE(array, ref idx, totalFiles);
		WriteI64BE(array, ref idx, totalBytes);
		return array;
	}

	/// <summary>
	/// Big-endian writers and reader advance `idx` past the field; `AsSpan` throws if too few bytes
	/// remain.
	/// </summary>
	private static void WriteI32BE(byte[] data, ref int idx, int value)
	{
		BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(idx, 4), value);
		idx += 4;
	}

	private static void WriteI64BE(byte[] data, ref int idx, long value)
	{
		BinaryPrimitives.WriteInt64BigEndian(data.AsSpan(idx, 8), value);
		idx += 8;
	}

	private static long ReadI64BE(byte[] data, ref int idx)
	{
		long result = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(idx, 8));
		idx += 8;
		return result;
	}

	/// <summary>
	/// Normalises both slash kinds and drops empty, `.` and `..` segments. Invalid file-name
	/// characters become `_`, and the remaining segments are recombined, so the result cannot climb
	/// out of or root itself above its base. For example, on Windows `C:\x\..\y` becomes `C_\x\y`.
	/// An empty result returns `file`.
	/// </summary>
	private static string MakeSafeRelativePath(string relativePath)
	{
		relativePath = (relativePath ?? "").Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).Trim();
		if (string.IsNullOrWhiteSpace(relativePath))
		{
			return "file";
		}
		string[] segments = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
		List<string> list = new List<string>();
		foreach (string text in segments)
		{
			string segment = text.Trim();
			if (!string.IsNullOrWhiteSpace(segment) && !(segment == ".") && !(segment == ".."))
			{
				char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
				foreach (char oldChar in invalidFileNameChars)
				{
					segment = segment.Replace(oldChar, '_');
				}
				list.Add(segment);
			}
		}
		if (list.Count <= 0)
		{
			return "file";
		}
		return Path.Combine(list.ToArray());
	}
}
