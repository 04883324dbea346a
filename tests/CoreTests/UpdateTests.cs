using System.Security.Cryptography;
using MyDeskViewer.Stubs.ApiServer;
using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>
/// eViewUpdateManager against stubs/ApiServer, each run in its own temporary app folder. The lease
/// files go to eViewUpdateManager.MarkerDirectory (under CommonApplicationData); the new ones are
/// removed afterwards.
/// </summary>
public sealed class UpdateTests : IAsyncLifetime
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "UpdateTests-" + Guid.NewGuid().ToString("N"));
    private static readonly string MarkerRoot = Path.GetDirectoryName(eViewUpdateManager.MarkerDirectory)!;
    private readonly bool _markerRootExisted = Directory.Exists(MarkerRoot);
    private readonly string[] _markersBefore = Directory.Exists(eViewUpdateManager.MarkerDirectory) ? Directory.GetFiles(eViewUpdateManager.MarkerDirectory) : [];
    private ApiServerApp _server = null!;

    private string Store => Path.Combine(_root, "store");
    private string KeyPath => Path.Combine(_root, "update-public.pem");

    public async Task InitializeAsync()
    {
        // The stand-in serves the newest version folder: MyDeskViewer/net8/0/1.2.0.0/MyDeskViewer.exe.
        string versionDir = Path.Combine(Store, "MyDeskViewer", "net8", "0", "1.2.0.0");
        Directory.CreateDirectory(versionDir);
        File.WriteAllText(Path.Combine(versionDir, "MyDeskViewer.exe"), "new build");
        _server = await ApiServerApp.StartAsync(["--port", "0", "--update-files", Store, "--update-public-key", KeyPath]);
        global::elmetix.secData.eViewApiUrl = _server.BaseUrl;
        global::elmetix.secData.updatePublicKeyPath = KeyPath;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, true);
        if (!_markerRootExisted && Directory.Exists(MarkerRoot))
            Directory.Delete(MarkerRoot, true);
        else if (Directory.Exists(eViewUpdateManager.MarkerDirectory))
            foreach (string path in Directory.GetFiles(eViewUpdateManager.MarkerDirectory).Except(_markersBefore)) File.Delete(path);
    }

    private string NewAppDir()
    {
        string dir = Path.Combine(_root, "app-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "MyDeskViewer.exe"), "old build");
        File.WriteAllText(Path.Combine(dir, "leftover.txt"), "not in the manifest");
        return dir;
    }

    [Fact]
    public async Task NewerSignedFileIsStagedAndApplyScriptWritten()
    {
        string appDir = NewAppDir();
        var log = new List<string>();
        var callbacks = new eViewUpdateCallbacks { LogAsync = text => { lock (log) log.Add(text); return Task.CompletedTask; } };

        // The script is launched through cmd.exe, which exists only on Windows; elsewhere the
        // launch throws after the file is staged and the script written.
        Exception? launch = await Record.ExceptionAsync(() => eViewUpdateManager.CheckAndApplyAsync(appDir, "test", 0, callbacks));
        Assert.Equal(OperatingSystem.IsWindows(), launch == null);

        string staged = Path.Combine(appDir, "MyDeskViewer.exe.MyDeskViewerUpd.tmp");
        Assert.Equal("new build", File.ReadAllText(staged));
        Assert.Equal("old build", File.ReadAllText(Path.Combine(appDir, "MyDeskViewer.exe")));
        Assert.False(File.Exists(Path.Combine(appDir, "leftover.txt")));

        string script = log.Single(x => x.StartsWith("Apply script created: ")).Substring("Apply script created: ".Length);
        string text = File.ReadAllText(script);
        // The script's folder is made new for this update, and only its owner may write in it.
        string scriptDir = Path.GetDirectoryName(script)!;
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(scriptDir));
        Directory.Delete(scriptDir, true);
        Assert.Contains("move /y \"" + staged + "\" \"" + Path.Combine(appDir, "MyDeskViewer.exe") + "\"", text);
        Assert.Contains("sc start \"MyDeskViewerSvc\"", text);
    }

    [Fact]
    public async Task FileWithWrongSignatureOrHashIsRefused()
    {
        // Another publisher's key, and no key at all: no file is trusted, nothing in the folder changes.
        string otherKey = Path.Combine(_root, "other.pem");
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256)) File.WriteAllText(otherKey, other.ExportSubjectPublicKeyInfoPem());
        foreach (string keyPath in new[] { otherKey, "" })
        {
            global::elmetix.secData.updatePublicKeyPath = keyPath;
            string dir = NewAppDir();
            var result = await eViewUpdateManager.CheckAndApplyAsync(dir, "test", 0, null);
            Assert.Equal(eViewUpdateStatus.NoRemoteFiles, result.Status);
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        // The file changes after the signed manifest was read: its hash no longer matches, the
        // download is refused and nothing is staged.
        global::elmetix.secData.updatePublicKeyPath = KeyPath;
        string appDir = NewAppDir();
        var callbacks = new eViewUpdateCallbacks
        {
            FilesLoaded = _ => File.WriteAllText(Path.Combine(Store, "MyDeskViewer", "net8", "0", "1.2.0.0", "MyDeskViewer.exe"), "tampered")
        };
        var ex = await Assert.ThrowsAsync<EViewApiException>(() => eViewUpdateManager.CheckAndApplyAsync(appDir, "test", 0, callbacks));
        Assert.Equal("sha256_mismatch", ex.Code);
        Assert.Equal(new[] { Path.Combine(appDir, "MyDeskViewer.exe") }, Directory.GetFiles(appDir));
    }

    [Fact]
    public async Task SecondUpdateOfTheSameFolderIsSkipped()
    {
        string appDir = NewAppDir();
        var lease = await eViewUpdateLease.TryAcquireAsync(appDir, TimeSpan.Zero, default);
        Assert.Equal(eViewUpdateLeaseAcquireStatus.Acquired, lease.Status);
        await using (lease.Lease)
        {
            Assert.Equal(eViewUpdateStatus.SkippedBusy, (await eViewUpdateManager.CheckAndApplyAsync(appDir, "test", 0, null)).Status);
        }

        // Released, but taken less than the default 10 minutes ago.
        Assert.Equal(eViewUpdateStatus.SkippedRecent, (await eViewUpdateManager.CheckAndApplyAsync(appDir, "test", 0, null)).Status);
        Assert.Equal(2, Directory.GetFiles(appDir).Length);
    }

    [Fact]
    public async Task MissingAppFolderIsSkipped()
    {
        var result = await eViewUpdateManager.CheckAndApplyAsync(Path.Combine(_root, "missing"), "test", 0, null);
        Assert.Equal(eViewUpdateStatus.SkippedInvalidAppDir, result.Status);
        Assert.False(Directory.Exists(Path.Combine(_root, "missing")));
    }
}
