// Stand-in for the product's HTTP API, not the real server: the update manifest and files, read
// from the folder given by --update-files, laid out <dir>/<appKind>/<platform>/<updateType>/<version>/<fileName>.
// The key pair is made at start; its public key is written as PEM to --update-public-key.
//
// Signature of a manifest entry: Base64 of the IEEE P1363 (r||s) ECDSA P-256 SHA-256 signature over
// the UTF-8 bytes of string.Join("\n", "eView-update-v1", "stable", updateType, appKind, fileName,
// version, sizeBytes, sha256 lowercase hex), numbers in the invariant culture.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using pl.elmetix.eViewCore;

namespace MyDeskViewer.Stubs.ApiServer;

public sealed class UpdateStore
{
    private const string Channel = "stable";
    private const string DefaultPlatform = "net8";

    private readonly string _root;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly object _sync = new();
    private readonly Dictionary<string, long> _idByPath = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> _pathById = new();

    public UpdateStore(ApiServerOptions options)
    {
        _root = options.UpdateFilesDir;
        PublicKeyPem = _key.ExportSubjectPublicKeyInfoPem();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.UpdatePublicKeyPath))!);
        System.IO.File.WriteAllText(options.UpdatePublicKeyPath, PublicKeyPem + "\n");
    }

    public string PublicKeyPem { get; }

    /// <summary>
    /// Files of the newest version folder of the asked update type. A platform without a folder
    /// falls back to net8, and the answer's Platform says which one was served.
    /// </summary>
    internal IResult Manifest(string appKind, int updateType, string platform)
    {
        if (_root.Length == 0 || appKind.Length == 0)
            return Results.Json(new EViewApiUpdateManifestResponse { Ok = true, Platform = DefaultPlatform });
        string kindDir = Path.Combine(_root, appKind);
        if (platform.Length == 0 || !Directory.Exists(Path.Combine(kindDir, platform)))
            platform = DefaultPlatform;
        string platformDir = Path.Combine(kindDir, platform);
        var manifest = new EViewApiUpdateManifestResponse
        {
            Ok = true,
            Platform = platform,
            NormalVersion = NewestVersion(Path.Combine(platformDir, "0")) ?? "",
            BetaVersion = NewestVersion(Path.Combine(platformDir, "1")) ?? ""
        };
        string typeDir = Path.Combine(platformDir, updateType.ToString(CultureInfo.InvariantCulture));
        if (NewestVersion(typeDir) is { } version)
        {
            foreach (string path in Directory.GetFiles(Path.Combine(typeDir, version)).Order(StringComparer.Ordinal))
            {
                string fileName = Path.GetFileName(path);
                long size = new FileInfo(path).Length;
                string sha256 = Sha256Of(path);
                string payload = string.Join("\n", "eView-update-v1", Channel, updateType.ToString(CultureInfo.InvariantCulture),
                    appKind, fileName, version, size.ToString(CultureInfo.InvariantCulture), sha256);
                manifest.Files.Add(new EViewApiUpdateFileDto
                {
                    Id = IdOf(path),
                    AppKind = appKind,
                    FileName = fileName,
                    Version = version,
                    Sha256 = sha256,
                    SizeBytes = size,
                    UpdateType = updateType,
                    Signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256))
                });
            }
        }
        return Results.Json(manifest);
    }

    internal IResult File(long id, string sha256)
    {
        string? path;
        lock (_sync) _pathById.TryGetValue(id, out path);
        if (path is null || !System.IO.File.Exists(path))
            return ApiState.Fail(404, "update_file_not_found", "No update file with this id.");
        byte[] bytes = System.IO.File.ReadAllBytes(path);
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return ApiState.Fail(409, "sha256_mismatch", "The file does not have this SHA-256.");
        return Results.Bytes(bytes, "application/octet-stream", Path.GetFileName(path));
    }

    private long IdOf(string path)
    {
        lock (_sync)
        {
            if (!_idByPath.TryGetValue(path, out long id))
            {
                _idByPath[path] = id = _idByPath.Count + 1;
                _pathById[id] = path;
            }
            return id;
        }
    }

    private static string? NewestVersion(string typeDir) =>
        Directory.Exists(typeDir)
            ? Directory.GetDirectories(typeDir).Select(Path.GetFileName).MaxBy(v => v, Comparer<string?>.Create(eViewVersion.Compare))
            : null;

    private static string Sha256Of(string path)
    {
        using var stream = System.IO.File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
