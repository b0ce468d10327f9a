/*
 * Builds a throwaway environment for testing BootstrapService: a temp directory, packages whose
 * payloads are zipped (or kept raw for stage_model) and hashed, an Ed25519-signed manifest written
 * to disk or packed into an offline bundle, and an in-memory HTTP handler that serves those
 * payloads. Add records each package in Packages and its payload in Payloads, keyed by URL path,
 * and DownloadHost looks payloads up by that path. Manifest, Sign and Bundle serialize Packages at
 * call time, so packages added afterwards are not in the signed list. AddProfiles builds profile
 * packages on top of Add, and Dispose deletes the whole temp tree.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiriLix.Core.Bootstrap;
using MiriLix.Core.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace MiriLix.Core.Tests;

/// <summary>A materials catalog signed with a throwaway test key, its payloads served by <see cref="DownloadHost"/>.</summary>
internal sealed class TestCatalog : IDisposable
{
    public const string Host = "downloads.test";
    /// <summary>
    /// Each instance gets its own fresh temp directory, so tests share no files.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("mirilix-env-").FullName;
    public string Data => Path.Combine(Dir, "data");
    public string CatalogDir => Path.Combine(Dir, "catalog");
    public string Root => Path.Combine(Data, "bootstrap");
    public readonly List<BootstrapPackage> Packages = [];
    public readonly Dictionary<string, byte[]> Payloads = [];
    /// <summary>
    /// A new key is made per instance, and Manifest always signs with it whatever keyId it writes
    /// into the manifest.
    /// </summary>
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    /// <summary>
    /// Publishes only the public half, under "test-key", as a new dictionary on each read.
    /// </summary>
    public IReadOnlyDictionary<string, string> Keys => new Dictionary<string, string> { ["test-key"] = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()) };
    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>persisted: no catalog directory, so catalog-active/-previous are read, as the app does.</summary>
    public BootstrapService Service(HttpMessageHandler? handler = null, bool persisted = false) =>
        new(Data, persisted ? null : CatalogDir, Keys, new HashSet<string> { Host }, new HttpClient(handler ?? new DownloadHost(Payloads)));

    /// <summary>
    /// Lowercase hex SHA-256, the format used for both the package hash and each file hash.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// With the default empty file, this returns the package's version directory itself.
    /// </summary>
    public string PackagePath(BootstrapPackage p, string file = "") => Path.Combine(Root, "packages", p.Id, p.Version, file);

    public BootstrapPackage Add(string id, IReadOnlyDictionary<string, byte[]> files, bool installed = false, string version = "1.0.0", string handler = "extract_managed")
    {
        // Single throws unless a stage_model package has exactly one file, whose raw bytes become
        // the payload; every other handler gets a zip of all files.
        byte[] payload = handler == "stage_model" ? files.Single().Value : Zip(files);
        // The field after payload.Length is the total file size plus one, so files of 3 and 5
        // bytes give 9.
        var package = new BootstrapPackage(id, version, id + " 材料", "tool", $"https://{Host}/{id}/{version}.bin", payload.Length,
            files.Sum(f => f.Value.Length) + 1, Hash(payload), "MIT", $"https://{Host}/license", handler, [.. files.Select(f => new PackageFile(f.Key, f.Value.Length, Hash(f.Value)))]);
        Packages.Add(package);
        // The key is only the URL path, such as "/tool/1.0.0.bin", so re-adding the same id and
        // version replaces the payload while Packages gains a second entry.
        Payloads[new Uri(package.Url).AbsolutePath] = payload;
        // Installed files are written straight under PackagePath, with no download involved.
        if (installed)
            foreach (var (name, bytes) in files)
            {
                var path = PackagePath(package, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                // Sets mode 0755 (rwx for the owner, r-x for the rest) on non-Windows systems.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
            }
        return package;
    }

    public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps memory usable after the archive is disposed, and that disposal must come
        // before ToArray because it writes the zip's central directory.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in files) using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
        return memory.ToArray();
    }

    public (byte[] Manifest, byte[] Signature) Manifest(string keyId = "test-key")
    {
        // The signature covers these exact bytes, so the manifest and its signature must be stored
        // unchanged.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 2, releaseReady = true, keyId, packages = Packages });
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(manifest, 0, manifest.Length);
        return (manifest, signer.GenerateSignature());
    }

    public void Sign(string keyId = "test-key")
    {
        var (manifest, signature) = Manifest(keyId);
        Directory.CreateDirectory(CatalogDir);
        File.WriteAllBytes(Path.Combine(CatalogDir, "manifest.json"), manifest);
        File.WriteAllBytes(Path.Combine(CatalogDir, "manifest.sig"), signature);
    }

    /// <summary>The offline materials bundle: the signed manifest plus payload/&lt;sha256&gt; per package.</summary>
    public string Bundle(string name)
    {
        var (manifest, signature) = Manifest();
        var path = Path.Combine(Dir, name);
        // Prepend puts manifest.json first and manifest.sig second, followed by one
        // payload/<sha256> entry per package.
        File.WriteAllBytes(path, Zip(Packages.Select(p => KeyValuePair.Create("payload/" + p.Sha256, Payloads[new Uri(p.Url).AbsolutePath]))
            .Prepend(new("manifest.sig", signature)).Prepend(new("manifest.json", manifest))));
        return path;
    }

    /// <summary>
    /// AddProfiles indexes this table by profile.Engine, so an engine missing from it throws
    /// KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string[]> Roles = new()
    {
        ["ollama"] = ["executable", "model_manifest", "schema", "evidence"],
        ["comfyui"] = ["python", "entrypoint", "workflow", "descriptor", "model_paths", "evidence"],
        ["cosyvoice"] = ["python", "worker", "sdk_entrypoint", "model_entrypoint", "ffmpeg", "evidence"],
    };

    /// <summary>
    /// Profiles start with an empty Files map, which AddProfiles fills in place.
    /// </summary>
    public static ProfileDefinition Profile(string id, string engine, string operation, string runtime = "0.6.0", bool validated = true) =>
        new(id, id + " 方案", engine, operation, runtime, "qwen:7b", new string('a', 64), validated, "ev-" + id, []);

    /// <summary>
    /// Installs an engine-files package with each profile's missing role files (evidence says status
    /// on platform) and the native-engine-profiles package listing the profiles.
    /// </summary>
    public void AddProfiles(params (ProfileDefinition Profile, string Status, string Platform)[] profiles)
    {
        var files = new Dictionary<string, byte[]>();
        // The index prefixes each path so that profiles sharing roles do not collide; for example,
        // the second profile's evidence is stored at "1/evidence".
        foreach (var ((profile, status, platform), index) in profiles.Select((p, i) => (p, i)))
            foreach (var role in Roles[profile.Engine].Where(r => !profile.Files.ContainsKey(r)))
            {
                var path = $"{index}/{role}";
                // Only evidence carries content (profile id, status and platform), and every other
                // role gets an empty JSON object.
                files[path] = role == "evidence" ? JsonSerializer.SerializeToUtf8Bytes(new { profile_id = profile.Id, status, platform }) : "{}"u8.ToArray();
                profile.Files[role] = new ProfileFile("engine-files", path);
            }
        // Both packages are installed directly, and the profiles are serialized only after their
        // Files maps are filled.
        Add("engine-files", files, installed: true);
        Add("native-engine-profiles", new Dictionary<string, byte[]> { ["profiles.json"] = JsonSerializer.SerializeToUtf8Bytes(new ProfileCatalog(1, [.. profiles.Select(p => p.Profile)])) }, installed: true);
    }

    /// <summary>
    /// Defaults each profile's evidence to PASS on windows-x64.
    /// </summary>
    public void AddProfiles(params ProfileDefinition[] profiles) => AddProfiles([.. profiles.Select(p => (p, "PASS", "windows-x64"))]);
}

/// <summary>
/// Stands in for the download host: serves payloads by URL path with a strong ETag and honours
/// Range + If-Range like a CDN. Respond may replace the answer for a request.
/// </summary>
internal sealed class DownloadHost(IReadOnlyDictionary<string, byte[]> payloads) : HttpMessageHandler
{
    /// <summary>
    /// A strong ETag; changing it makes later If-Range checks fail, so the host returns a full 200
    /// response.
    /// </summary>
    public string ETag = "\"v1\"";
    /// <summary>
    /// Logs one entry per request: the Range header, or "" when there is none.
    /// </summary>
    public readonly List<string> Ranges = [];
    public Func<HttpRequestMessage, HttpResponseMessage?>? Respond;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Ranges.Add(request.Headers.Range?.ToString() ?? "");
        // A Respond result of null falls through to normal serving.
        if (Respond?.Invoke(request) is { } answer) return Task.FromResult(answer);
        if (!payloads.TryGetValue(request.RequestUri!.AbsolutePath, out var body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // Only a single range is supported (Single throws otherwise), and a missing start counts
        // as 0.
        long from = request.Headers.Range?.Ranges.Single().From ?? 0;
        // A partial response needs both a nonzero start and an exact If-Range match; a Range
        // without If-Range gets the full body with 200.
        bool partial = from > 0 && request.Headers.TryGetValues("If-Range", out var tags) && tags.Single() == ETag;
        var response = new HttpResponseMessage(partial ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(partial ? body[(int)from..] : body) };
        response.Headers.ETag = EntityTagHeaderValue.Parse(ETag);
        // For a 10-byte body, "bytes=4-" with If-Range "v1" returns bytes 4..9 and Content-Range
        // bytes 4-9/10.
        if (partial) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
        return Task.FromResult(response);
    }
}
