namespace elmetix;

/// <summary>Server addresses of the product, from the settings file.</summary>
public static class secData
{
    /// <summary>Host name that the API's TLS certificate is checked against.</summary>
    public static string eViewApiHost = settingsFile.Get("ApiHost", "api.elmetix.example");
    /// <summary>Base address of the HTTP API.</summary>
    public static string eViewApiUrl = settingsFile.Get("ApiUrl", "https://api.elmetix.example/");
    /// <summary>Relay (control connection) host and port.</summary>
    public static string serverHost = settingsFile.Get("RelayHost", "api.elmetix.example");
    public static int serverPort = settingsFile.Get("RelayPort", 443);
    /// <summary>The relay host's address, refreshed by tools.net.refreshServerIPasync.</summary>
    public static string serverIP = serverHost;
    /// <summary>File with the update publisher's public key (PEM); empty means none.</summary>
    public static string updatePublicKeyPath = settingsFile.Get("UpdatePublicKeyPath", "");
}

/// <summary>Install locations of the service and the app, from the settings file.</summary>
public static class eSettings
{
    public static string locationSenderDIR = settingsFile.Get("SenderDir", @"C:\Program Files\elmetix.pl\MyDeskViewer");
    public static string locationSenderEXE = settingsFile.Get("SenderExe", Path.Combine(locationSenderDIR, "MyDeskViewer.exe"));
    public static string locationServiceEXE = settingsFile.Get("ServiceExe", Path.Combine(locationSenderDIR, "MyDeskViewerSvc.exe"));
    /// <summary>When above 0, logging goes to a DTLS receiver on 127.0.0.1 at this port.</summary>
    public static int logLocalReceiverPort = settingsFile.Get("LogLocalReceiverPort", 0);
}

/// <summary>The log host chosen at the service's start (company network or external).</summary>
public static class UdpSenderQueued
{
    public static string connIP = tools.addrExternal;
}
