namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// Connect: the remote session window for the selected peer, and the connection survey after it
/// closes.
/// </summary>
public partial class MainWindow
{
    partial void OpenRemoteSession(PeerInfo peer)
    {
        var remote = new RemoteWindow(peer);
        InputClipboardMenus.Enable(remote);
        remote.Closed += (_, _) =>
        {
            if (remote.HadSession && ConnectionSurveyWindow.TryReservePrompt())
                new ConnectionSurveyWindow().ShowDialog();
        };
        remote.Show();
    }
}
