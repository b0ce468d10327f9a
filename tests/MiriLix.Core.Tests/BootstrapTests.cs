/*
 * Tests of BootstrapService, the step that checks the machine, lists the AI material packages a
 * signed catalog offers, and downloads or unpacks them into place. Each test fills the catalog
 * field with packages and engine profiles, signs the manifest, then drives a scan, an online or
 * offline install, or a profile or executable lookup. Refusals are checked by exception type and
 * by the error code at the start of the message. Install results are checked through the files on
 * disk, the per-package journal state and the ranges the download host was asked for.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiriLix.Core.Bootstrap;
using MiriLix.Core.Engines;

namespace MiriLix.Core.Tests;

public sealed class BootstrapTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts from an empty
    /// catalog and Dispose runs after each one.
    /// </summary>
    readonly TestCatalog c = new();
    public void Dispose() => c.Dispose();
    /// <summary>
    /// Each file's content is "內容 " plus its own path, so an installed file can be read back and
    /// compared, as with "內容 share/c".
    /// </summary>
    static Dictionary<string, byte[]> Files(params string[] names) => names.ToDictionary(n => n, n => Encoding.UTF8.GetBytes("內容 " + n));
    /// <summary>
    /// Both flags are set to true here; the tests that set either one to false expect
    /// LICENSE_REQUIRED.
    /// </summary>
    static InstallConsent Consent(params string[] ids) => new(true, true, ids);
    /// <summary>
    /// Reads the journal the service writes as &lt;id&gt;.journal.json under the root and returns
    /// its State, such as "installed" or "failed".
    /// </summary>
    string Journal(string id) => JsonSerializer.Deserialize<InstallJournal>(File.ReadAllText(Path.Combine(c.Root, id + ".journal.json")))!.State;
    /// <summary>
    /// Asserts that exactly T is thrown and returns its message, which the callers compare to an
    /// error code.
    /// </summary>
    static async Task<string> Refused<T>(Func<Task> action) where T : Exception => (await Assert.ThrowsAsync<T>(action)).Message;

    [Fact]
    public async Task ScanWithoutCatalogReportsMaterialsUnavailableAndStillReturns()
    {
        // With null as the second argument there is no catalog to read, yet the scan still
        // finishes and ends its checks with "AI 材料" as unavailable.
        var report = await new BootstrapService(c.Data, null).ScanAsync();
        Assert.Equal(["作業系統", "磁碟空間", "GPU 加速", "系統重新啟動", "應用程式執行環境", "AI 材料"], report.Checks.Select(x => x.Name));
        Assert.Equal("unavailable", report.Checks[^1].Status);
        Assert.False(report.Ready);
        Assert.Empty(report.Packages);
        Assert.Null(report.FfmpegPath);
    }

    [Fact]
    public async Task ScanListsInstalledAndMissingPackagesAndVerifiedProfiles()
    {
        c.Add("noto-sans-tc", Files("NotoSansTC.ttf"), installed: true);
        c.Add("noto-sans-tc-license", Files("OFL.txt"), installed: true);
        c.Add("tool", Files("bin/tool"));
        c.AddProfiles(TestCatalog.Profile("plan", "ollama", "script.plan"));
        c.Sign();
        var report = await c.Service().ScanAsync();
        // Only packages that still need installing are listed; the two font packages were added as
        // installed.
        Assert.Equal(["tool"], report.Packages.Select(p => p.Id));
        Assert.Equal(["installed", "installed", "needs_install", "installed", "installed"], report.Checks.Where(x => x.Name.EndsWith(" 材料")).Select(x => x.Status));
        Assert.Equal(c.PackagePath(c.Packages[0], "NotoSansTC.ttf"), report.FontPath);
        Assert.Equal("verified_profile", report.Checks.Single(x => x.Name == "script.plan").Status);
        Assert.Equal("unavailable", report.Checks.Single(x => x.Name == "video.i2v").Status);
        Assert.Equal(["plan"], report.EngineCapabilities!.Select(e => e.ProfileId));
        // The overall material check stays needs_install while any listed package is missing.
        Assert.Equal("needs_install", report.Checks[^1].Status);
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("unknown-key")]
    public async Task TamperedManifestOrUnknownKeyIsRefused(string fault)
    {
        c.Add("noto-sans-tc", Files("NotoSansTC.ttf"), installed: true);
        // The unknown-key case signs with "someone-else" instead of "test-key"; the tampered case
        // signs correctly and then changes the manifest bytes, so the signature no longer matches.
        c.Sign(fault == "unknown-key" ? "someone-else" : "test-key");
        var manifest = Path.Combine(c.CatalogDir, "manifest.json");
        if (fault == "tampered") File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("1.0.0", "1.0.1"));
        var report = await c.Service().ScanAsync();
        Assert.Equal(("AI 材料", "unavailable"), (report.Checks[^1].Name, report.Checks[^1].Status));
        Assert.Empty(report.Packages);
        Assert.Null(await c.Service().GetVerifiedFontPathAsync());
        // A bad signature refuses everything at once: no packages, no font path, and install fails
        // with PACKAGE_SIGNATURE_INVALID.
        Assert.Equal("PACKAGE_SIGNATURE_INVALID", await Refused<CryptographicException>(() => c.Service().InstallAsync(Consent("noto-sans-tc"))));
    }

    [Theory]
    [InlineData("version", "2.0-latest", "PACKAGE_MANIFEST_INVALID")]
    [InlineData("url", "https://elsewhere.test/tool.zip", "PACKAGE_HOST_REJECTED")]
    [InlineData("path", "../outside", "PACKAGE_PATH_INVALID")]
    [InlineData("path", "BIN/TOOL", "PACKAGE_FILES_INVALID")]
    [InlineData("handler", "run_installer", "INSTALL_HANDLER_UNAVAILABLE")]
    [InlineData("id", "tool", "PACKAGE_MANIFEST_INVALID")]
    public async Task ManifestRulesRefuseUnsafePackages(string field, string value, string code)
    {
        var tool = c.Add("tool", Files("bin/tool"));
        c.Add("other", Files("x"));
        // Each change is made before Sign, so the manifest is correctly signed and only the rule
        // under test is broken; the "BIN/TOOL" row adds a path that differs from "bin/tool" only
        // in case.
        c.Packages[0] = field switch
        {
            "version" => tool with { Version = value },
            "url" => tool with { Url = value },
            "path" => tool with { Files = [.. tool.Files, tool.Files[0] with { Path = value }], InstalledBytes = 1000 },
            "handler" => tool with { Handler = value },
            _ => tool
        };
        // Renaming the second package to "tool" gives two packages the same id.
        if (field == "id") c.Packages[1] = c.Packages[1] with { Id = value };
        c.Sign();
        Assert.Equal(code, await Refused<InvalidDataException>(() => c.Service().InstallAsync(Consent("tool"))));
    }

    [Fact]
    public async Task InstallDownloadsVerifiesAndReplacesAChangedTree()
    {
        var tool = c.Add("tool", Files("bin/tool", "share/readme.txt"));
        var model = c.Add("model", Files("weights/model.bin"), handler: "stage_model");
        c.Sign();
        await c.Service().InstallAsync(Consent("tool", "model"));
        Assert.Equal("內容 share/readme.txt", File.ReadAllText(c.PackagePath(tool, "share/readme.txt")));
        Assert.Equal("內容 weights/model.bin", File.ReadAllText(c.PackagePath(model, "weights/model.bin")));
        Assert.Equal(("installed", "installed"), (Journal("tool"), Journal("model")));
        // After a successful install the tree matches the catalog, so the scan lists nothing left
        // to install.
        Assert.Empty((await c.Service().ScanAsync()).Packages);

        // An extra file means the tree no longer matches the catalog, so it is listed again and
        // reinstalled with the old tree moved aside.
        File.WriteAllText(c.PackagePath(tool, "bin/extra"), "x");
        Assert.Equal(["tool"], (await c.Service().ScanAsync()).Packages.Select(p => p.Id));
        await c.Service().InstallAsync(Consent("tool"));
        Assert.False(File.Exists(c.PackagePath(tool, "bin/extra")));
        // The replaced tree is kept in a sibling directory named after the version with a
        // ".quarantine-" suffix, here 1.0.0.quarantine-*.
        Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(Path.GetDirectoryName(c.PackagePath(tool))!, "1.0.0.quarantine-*").Single(), "bin", "extra")));
    }

    [Fact]
    public async Task InstallNeedsConsentAndTheCurrentPlan()
    {
        c.Add("tool", Files("bin/tool"));
        c.Sign();
        var service = c.Service();
        Assert.StartsWith("LICENSE_REQUIRED", await Refused<InvalidOperationException>(() => service.InstallAsync(new(true, false, ["tool"]))));
        Assert.StartsWith("LICENSE_REQUIRED", await Refused<InvalidOperationException>(() => service.InstallAsync(new(false, true, ["tool"]))));
        // An empty list, a repeated id and an id absent from the catalog are each refused as
        // INPUT_INVALID.
        foreach (string[] ids in (string[][])[[], ["tool", "tool"], ["tool", "gone"]])
            Assert.StartsWith("INPUT_INVALID", await Refused<InvalidDataException>(() => service.InstallAsync(Consent(ids))));
        // No packages directory exists afterwards, so all of these refusals happen before anything
        // is written.
        Assert.False(Directory.Exists(Path.Combine(c.Root, "packages")));
    }

    [Fact]
    public async Task PayloadWithWrongHashIsQuarantinedAndRedownloaded()
    {
        var tool = c.Add("tool", Files("bin/tool"));
        c.Sign();
        var payload = c.Payloads[new Uri(tool.Url).AbsolutePath];
        // Flipping the last bit keeps the length but changes the SHA-256, so the download
        // completes and then fails the hash check.
        payload[^1] ^= 1;
        Assert.Equal("PACKAGE_HASH_MISMATCH", await Refused<InvalidDataException>(() => c.Service().InstallAsync(Consent("tool"))));
        // The bad download is kept as <sha>.part.quarantine-* and no package directory is created.
        Assert.Single(Directory.GetFiles(c.Root, tool.Sha256 + ".part.quarantine-*"));
        Assert.False(Directory.Exists(c.PackagePath(tool)));
        Assert.Equal("failed", Journal("tool"));
        payload[^1] ^= 1;
        var host = new DownloadHost(c.Payloads);
        await c.Service(host).InstallAsync(Consent("tool"));
        // The single empty entry means the retry made one request with no range, so nothing of the
        // quarantined part was reused.
        Assert.Equal([""], host.Ranges);
        Assert.Equal("installed", Journal("tool"));
    }

    [Theory]
    [InlineData("\"v1\"")]
    [InlineData("\"v2\"")]
    public async Task InterruptedDownloadResumesOnlyWithTheSameStrongETag(string hostETag)
    {
        var tool = c.Add("tool", Files("bin/tool", "share/a", "share/b", "share/c"));
        c.Sign();
        var payload = c.Payloads[new Uri(tool.Url).AbsolutePath];
        var part = Path.Combine(c.Root, tool.Sha256 + ".part");
        Directory.CreateDirectory(c.Root);
        // A 100-byte part with ETag "v1" stands for an interrupted earlier download.
        File.WriteAllBytes(part, payload[..100]);
        File.WriteAllText(part + ".etag", "\"v1\"");
        var host = new DownloadHost(c.Payloads) { ETag = hostETag };
        await c.Service(host).InstallAsync(Consent("tool"));
        // A changed ETag makes the host send the whole file, which must replace the stale part.
        Assert.Equal(["bytes=100-"], host.Ranges);
        Assert.Equal("內容 share/c", File.ReadAllText(c.PackagePath(tool, "share/c")));
        // Whichever way the host answered, the stored ETag becomes the host's current one.
        Assert.Equal(hostETag, File.ReadAllText(part + ".etag"));
    }

    [Theory]
    [InlineData("range", "DOWNLOAD_RANGE_INVALID")]
    [InlineData("oversized", "DOWNLOAD_SIZE_INVALID")]
    [InlineData("redirect-away", "PACKAGE_REDIRECT_REJECTED")]
    [InlineData("redirect-loop", "PACKAGE_REDIRECT_LIMIT")]
    public async Task DownloadRefusesBadRangesSizesAndRedirects(string fault, string code)
    {
        var tool = c.Add("tool", Files("bin/tool"));
        c.Sign();
        var part = Path.Combine(c.Root, tool.Sha256 + ".part");
        Directory.CreateDirectory(c.Root);
        // A three-byte part with ETag "v1" makes the service ask for a resume from byte 3.
        File.WriteAllBytes(part, [1, 2, 3]);
        File.WriteAllText(part + ".etag", "\"v1\"");
        var host = new DownloadHost(c.Payloads)
        {
            Respond = request => fault switch
            {
                // A host that ignores If-Range and answers the range of a changed file.
                "range" => new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(new byte[10]) { Headers = { ContentRange = new(3, 12, 13) } }, Headers = { ETag = new("\"v2\"") } },
                "oversized" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[tool.Bytes + 1]) },
                _ => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = fault == "redirect-loop" ? new Uri("/again", UriKind.Relative) : new Uri("https://elsewhere.test/tool.zip") } }
            }
        };
        Assert.Equal(code, await Refused<InvalidDataException>(() => c.Service(host).InstallAsync(Consent("tool"))));
        // Every download refusal leaves the package journal as "failed".
        Assert.Equal("failed", Journal("tool"));
    }

    [Fact]
    public async Task OfflineBundleInstallsWithoutNetworkAndSwapsTheCatalog()
    {
        // Every request to this host throws, so any network use during the offline install would
        // fail the test.
        var offline = new DownloadHost(c.Payloads) { Respond = _ => throw new HttpRequestException("offline") };
        var service = c.Service(offline, persisted: true);
        var v1 = c.Add("tool", Files("bin/tool"));
        var first = c.Bundle("v1.zip");
        Assert.Equal(["tool"], (await service.InspectOfflineAsync(first)).Select(p => p.Id));
        // Inspecting a bundle does not activate its catalog; the scan still has nothing to offer.
        Assert.Equal("unavailable", (await service.ScanAsync()).Checks[^1].Status);
        await service.InstallOfflineAsync(first, Consent("tool"));
        // Installing from the bundle copies its manifest byte for byte into catalog-active.
        Assert.Equal(c.Manifest().Manifest, File.ReadAllBytes(Path.Combine(c.Root, "catalog-active", "manifest.json")));
        Assert.Empty((await service.ScanAsync()).Packages);

        var firstManifest = c.Manifest().Manifest;
        c.Packages.Clear();
        var v2 = c.Add("tool", Files("bin/tool", "bin/tool2"), version: "2.0.0");
        await service.InstallOfflineAsync(c.Bundle("v2.zip"), Consent("tool"));
        // The second bundle moves the first manifest to catalog-previous before its own becomes
        // active.
        Assert.Equal(firstManifest, File.ReadAllBytes(Path.Combine(c.Root, "catalog-previous", "manifest.json")));
        Assert.Equal(c.Manifest().Manifest, File.ReadAllBytes(Path.Combine(c.Root, "catalog-active", "manifest.json")));
        // Version 2.0.0 is installed beside 1.0.0 rather than over it.
        Assert.True(File.Exists(c.PackagePath(v2, "bin/tool2")) && File.Exists(c.PackagePath(v1, "bin/tool")));
        Assert.Empty(offline.Ranges);
        // The bundle is unpacked into offline-* directories that are removed afterwards.
        Assert.Empty(Directory.GetDirectories(c.Root, "offline-*"));
    }

    [Fact]
    public async Task OfflineBundleRulesLeaveTheActiveCatalogAlone()
    {
        var service = c.Service(persisted: true);
        var tool = c.Add("tool", Files("bin/tool"));
        var payload = c.Payloads[new Uri(tool.Url).AbsolutePath];
        Assert.StartsWith("LICENSE_REQUIRED", await Refused<InvalidOperationException>(() => service.InstallOfflineAsync(c.Bundle("a.zip"), new(true, false, ["tool"]))));
        // One extra byte makes the payload in the bundle differ from its catalog entry, which is
        // refused as OFFLINE_PAYLOAD_INVALID.
        c.Payloads[new Uri(tool.Url).AbsolutePath] = [.. payload, 0];
        Assert.Equal("OFFLINE_PAYLOAD_INVALID", await Refused<InvalidDataException>(() => service.InstallOfflineAsync(c.Bundle("b.zip"), Consent("tool"))));
        // Same length with the last bit flipped gets past that check and fails on the hash
        // instead.
        c.Payloads[new Uri(tool.Url).AbsolutePath] = [.. payload[..^1], (byte)(payload[^1] ^ 1)];
        Assert.Equal("PACKAGE_HASH_MISMATCH", await Refused<InvalidDataException>(() => service.InstallOfflineAsync(c.Bundle("c.zip"), Consent("tool"))));
        c.Sign("someone-else");
        var foreign = Path.Combine(c.Dir, "foreign.zip");
        // A bundle holding only a manifest signed with a foreign key is refused while it is still
        // being inspected.
        File.WriteAllBytes(foreign, TestCatalog.Zip([new("manifest.json", File.ReadAllBytes(Path.Combine(c.CatalogDir, "manifest.json"))), new("manifest.sig", File.ReadAllBytes(Path.Combine(c.CatalogDir, "manifest.sig")))]));
        await Assert.ThrowsAsync<CryptographicException>(() => service.InspectOfflineAsync(foreign));
        // None of the refused bundles activated a catalog or installed a package.
        Assert.False(Directory.Exists(Path.Combine(c.Root, "catalog-active")));
        Assert.False(Directory.Exists(c.PackagePath(tool)));
    }

    [Fact]
    public async Task ProfilesNeedPassingWindowsEvidenceFixedVersionsAndVerifiedFiles()
    {
        var absent = TestCatalog.Profile("absent-file", "ollama", "script.plan");
        absent.Files["schema"] = new ProfileFile("engine-files", "nowhere.json");
        // Only "good" should pass: the others have FAIL evidence, a "latest" runtime, validated
        // set to false, a "latest" model digest, or a file that is not in the package.
        c.AddProfiles(
            (TestCatalog.Profile("good", "ollama", "script.plan"), "PASS", "windows-x64"),
            (TestCatalog.Profile("failed", "comfyui", "image.generate"), "FAIL", "windows-x64"),
            (TestCatalog.Profile("latest", "ollama", "script.plan", runtime: "latest"), "PASS", "windows-x64"),
            (TestCatalog.Profile("unproven", "cosyvoice", "audio.tts", validated: false), "PASS", "windows-x64"),
            (TestCatalog.Profile("tag", "ollama", "script.plan") with { ModelDigest = "latest" }, "PASS", "windows-x64"),
            (absent, "PASS", "windows-x64"));
        c.Sign();
        var profile = Assert.Single(await c.Service().GetVerifiedEngineProfilesAsync());
        Assert.Equal("good", profile.Id);
        // Profile file names resolve to paths inside the package, here "0/executable" in the first
        // package.
        Assert.Equal(c.PackagePath(c.Packages[0], "0/executable"), profile.File("executable"));
        // Appending one space breaks the schema file's hash, so the only valid profile is dropped
        // too.
        File.AppendAllText(c.PackagePath(c.Packages[0], "0/schema"), " ");
        Assert.Empty(await c.Service().GetVerifiedEngineProfilesAsync());
    }

    [Fact]
    public async Task DuplicateProfileIdsAreRefused()
    {
        c.AddProfiles(TestCatalog.Profile("same", "ollama", "script.plan"), TestCatalog.Profile("same", "comfyui", "image.generate"));
        c.Sign();
        Assert.Equal("PROFILE_DUPLICATE", await Refused<InvalidDataException>(() => c.Service().GetVerifiedEngineProfilesAsync()));
    }

    [Fact]
    public async Task VerifiedExecutableComesFromTheCheckedFfmpegPackageAndMustRun()
    {
        // ffmpeg is a real binary copied from the test host; ffprobe is a script that always exits
        // with 1.
        var ffmpeg = c.Add("ffmpeg", new Dictionary<string, byte[]> { ["bin/ffmpeg"] = File.ReadAllBytes(CloudTestHost.Ffmpeg), ["bin/ffprobe"] = "#!/bin/sh\nexit 1\n"u8.ToArray() }, installed: true);
        c.Sign();
        var service = c.Service();
        Assert.Equal(c.PackagePath(ffmpeg, "bin/ffmpeg"), await service.GetVerifiedExecutableAsync("ffmpeg"));
        // ffprobe passes the hash check but fails when run, so it is not returned.
        Assert.Null(await service.GetVerifiedExecutableAsync("ffprobe"));
        // ffplay is not in the package at all.
        Assert.Null(await service.GetVerifiedExecutableAsync("ffplay"));
        // One appended NUL byte changes the file's hash, so the same path is no longer returned.
        File.AppendAllText(c.PackagePath(ffmpeg, "bin/ffmpeg"), "\0");
        Assert.Null(await service.GetVerifiedExecutableAsync("ffmpeg"));
    }
}
