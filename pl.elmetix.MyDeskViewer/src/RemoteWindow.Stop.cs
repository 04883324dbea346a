/*
 * Tears down a remote session in a fixed order. First it changes the connection generation, then
 * sends the screen-cover and input-block release messages and releases pressed keys while the
 * sockets are still open. Next it clears P2P and route state, cancels the token sources and closes
 * the UDP, TLS and TCP transports. It then resets the transport, frame, clipboard and sequence
 * fields so a later connect starts from zero. Finally it clears the displayed image on the UI
 * thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace pl.elmetix.MyDeskViewer;

public partial class RemoteWindow
{
    #region Network Transport, Connection Stop and Resource Cleanup
    private async Task StopAsync(bool preserveLastFrame = false, string? from = null)
    {
        // Incremented before the first await, so the generation has already changed while the rest
        // of the teardown runs.
        Interlocked.Increment(ref _controlConnectionGeneration);
        try { _fileExplorerWindow?.NotifyRemoteSessionClosed(); } catch { }
        try
        {
            // A release is sent only when a session id exists. _currentSid is reset to 0 further
            // down, so this has to run before that reset.
            if (_screenCoverEnabled && _currentSid > 0)
                await SendScreenCoverAsync(false, from);
        }
        catch { }
        // Cleared even when the send was skipped or threw. BeginInvoke queues the button refresh
        // without waiting for the UI thread.
        _screenCoverEnabled = false;
        _ = Dispatcher.BeginInvoke(new Action(UpdateScreenCoverButtonUi));

        CancelDesktopSwitchSessionAcceptedSignal();
        try { await ReleaseAllPressedKeysAsync(); } catch { }
        // Remote input is unblocked while the sockets are still open, for the same reason.
        try
        {
            if (_remoteInputBlocked && _currentSid > 0)
            {
                await SendRemoteInputBlockAsync(false, from);
                // Reached only if the send succeeded. A failed send leaves the flag set until a
                // later stop.
                _remoteInputBlocked = false;
            }
        }
        catch { }
        // Bumping the probe loop version and zeroing the in-flight flag and tick resets the P2P
        // probe bookkeeping before the direct path is cleared.
        Interlocked.Increment(ref _p2pProbeLoopVersion);
        Interlocked.Exchange(ref _p2pProbeKickInFlight, 0);
        Interlocked.Exchange(ref _lastP2PProbeKickTick, 0L);
        ClearP2PDirect("stop", from);
        ClearPendingP2PControlPackets();
        ResetP2PRxStats();
        ResetAdaptiveStreamMeasurement();
        SetRemoteSessionGuard(false);

        // Each cancel and close has its own try, so one failure does not skip closing the
        // remaining transports.
        try { _cts?.Cancel(); } catch { }
        StopConnectionWatchdog();
        try { _p2pCts?.Cancel(); } catch { }
        try { _p2pUdp?.Close(); } catch { }
        try { _udp?.Close(); } catch { }
        try { _sslStream?.Dispose(); } catch { }
        try { _ns?.Close(); } catch { }
        try { _tcp?.Close(); } catch { }

        _p2pUdp = null;
        _p2pCts = null;
        _p2pReceiveTask = null;
        _p2pRegistrationTask = null;
        _p2pServerEndpoint = null;
        _classicPunchServerEndpoint = null;
        _classicPunchEndpoint = null;
        _classicPeerSeenEndpoint = null;
        _classicPeerSeenTick = 0;
        _classicPunchBurstInFlight = 0;
        _classicPunchCompletedSid = 0;
        _classicPunchCompletedEndpoint = "";
        _lastClassicProbeKickTick = 0;
        _p2pUdpLocalPort = 0;
        _lastP2PHint = null;
        _udp = null;
        _udpServerEp = null;
        _reader = null;
        _writer = null;
        _sslStream = null;
        _controlEncrypted = false;
        _transportModeResolved = false;
        Interlocked.Exchange(ref _remoteSessionAccepted, 0);
        _ns = null;
        _tcp = null;
        _cts = null;
        _tileAsm.Clear();
        _captureAsm.Clear();
        _ecoDxBaseReady = false;
        _remoteFrameBgra = null;
        _remoteFrameWidth = 0;
        _remoteFrameHeight = 0;
        Interlocked.Exchange(ref _lastAppliedCaptureSequence, 0);
        Interlocked.Exchange(ref _lastCaptureAckSentSequence, 0);
        Interlocked.Exchange(ref _lastCaptureAckSentTick, 0L);
        // With _currentSid at 0, a repeated StopAsync skips the screen-cover and input-block sends
        // above.
        _myId = -1;
        _udpPort = 0;
        _currentSid = 0;
        CompleteRemoteCopySnapshot();
        DisarmRemoteCopyPaste();
        ClearLocalPasteReplay();
        ClearRemotePasteAfterClipboardApply();
        Volatile.Write(ref _sessionRouteMode, 0);
        Interlocked.Exchange(ref _relayRouteRequestSent, 0);
        Interlocked.Exchange(ref _directRouteLockSent, 0);
        Interlocked.Exchange(ref _directRouteProven, 0);
        Interlocked.Exchange(ref _p2pCryptoNegotiatedTick, 0L);
        Interlocked.Exchange(ref _p2pCryptoFallbackRequested, 0);
        Interlocked.Exchange(ref _connectRequestAck, 0);
        Interlocked.Exchange(ref _connectFallbackSent, 0);
        Interlocked.Exchange(ref _desktopSwitchDeviceFallbackSent, 0);

        // Invoke blocks until the UI work finishes. The image is always cleared, but
        // HasAcceptedFrame survives when preserveLastFrame is true.
        Dispatcher.Invoke(() =>
        {
            ImgRemote.Source = null;
            Panel.SetZIndex(LoadingPanel, 11);
            LoadingPanel.Visibility = Visibility.Collapsed;
            if (!preserveLastFrame)
                RenderState.HasAcceptedFrame = false;
        });
        if (logsLocal) await global::elmetix.elog.log(elogPrefix, from, "Stopped", logsLocal, "Stop");
    }
    #endregion
}
