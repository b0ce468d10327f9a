using System.Diagnostics;
using MiriLix.Core.Bootstrap;
using MiriLix.Core.Cloud;
using MiriLix.Core.Engines;
using MiriLix.Stubs;

namespace MiriLix.Core.Tests;

/// <summary>
/// The program's classes joined as MainWindow joins them after a scan: StudioStore with ffprobe,
/// CloudGenerationService on the real CloudHttp with the provider stand-in as its handler,
/// GenerationService, and FilmPipeline with a ConfirmCloud callback and RenderService on Debian's
/// ffmpeg. MemoryKeys stands in for the Windows credential store.
/// </summary>
internal sealed class CloudTestHost : IDisposable
{
    public const string OpenAiKey = "sk-stand-in", GeminiKey = "gemini-stand-in", Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    public const string Sentence = "小雨在清晨的車站等待遠方的朋友。";
    public static readonly string Ffmpeg = Tool("ffmpeg"), Ffprobe = Tool("ffprobe");
    public readonly string Root = Directory.CreateTempSubdirectory("mirilix-film-").FullName;
    public readonly ProviderStandIn Provider = new(OpenAiKey, GeminiKey, Ffmpeg);
    public readonly MemoryKeys Keys = new();
    public readonly StudioStore Store;
    public readonly GenerationService Generation;
    public readonly string ProjectId, EpisodeId;

    public CloudTestHost(string provider)
    {
        var settings = new AiSettingsStore(Path.Combine(Root, "Preferences"));
        settings.Save(AiSettings.Default with { Mode = provider });
        Keys.Save(provider, provider == "openai" ? OpenAiKey : GeminiKey);
        Store = new StudioStore(Path.Combine(Root, "Data"));
        Store.Initialize();
        Store.MediaProbePath = Ffprobe;
        var cloud = new CloudGenerationService(Store, settings, Keys) { FfmpegPath = Ffmpeg, HttpFactory = (p, key) => new CloudHttp(p, key, Provider) };
        Generation = new GenerationService(Store, new BootstrapService(Path.Combine(Root, "Environment"), null), cloud);
        ProjectId = Store.CreateProject("雨中車站").Id;
        EpisodeId = Store.CreateEpisode(ProjectId, "第一集").Id;
    }

    public FilmPipeline Pipeline(Func<CloudBatch, bool>? confirm = null) =>
        new(Store, Generation, new RenderService(Store, Ffmpeg)) { ConfirmCloud = (batch, _) => Task.FromResult(confirm?.Invoke(batch) ?? true) };

    public FilmRequest Film(string route, int targetMs = 0, string script = Sentence) =>
        new(ProjectId, EpisodeId, script, targetMs, [], Path.Combine(Root, route + ".mp4"), new RenderOptions("雨中車站", "感謝觀賞", true, Font), route);

    /// <summary>Confirms and sends one request as the generation window does: PrepareCloud, AcceptCloud, GenerateAsync.</summary>
    public Task<GenerationResult> SendAsync(GenerationRequest request) => Generation.GenerateAsync(Generation.AcceptCloud(Generation.PrepareCloud(request)));

    /// <summary>A PNG drawn by an ffmpeg lavfi source, imported and approved.</summary>
    public Asset Picture(string source)
    {
        var asset = Store.ImportAsset(ProjectId, Media(Root, Guid.NewGuid().ToString("N") + ".png", "-f", "lavfi", "-i", source, "-frames:v", "1"));
        Store.ApproveAsset(asset.Id, true);
        return asset with { Approved = true };
    }

    /// <summary>Makes a small real media file with ffmpeg, from lavfi sources for the tests that need one.</summary>
    public static string Media(string directory, string name, params string[] arguments)
    {
        var path = Path.Combine(directory, name);
        var start = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true };
        foreach (var argument in (string[])["-v", "error", "-y", .. arguments, path]) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    public MediaInfo Probe(string assetId) => Store.ProbeMedia(Store.ListAssets(ProjectId).Single(a => a.Id == assetId).Path);
    public int Sent(string method, string path) => Provider.Received.Count(r => r.Method == method && r.Url.AbsolutePath.EndsWith(path));
    public void Dispose() => Directory.Delete(Root, true);

    private static string Tool(string name) => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists) ?? throw new InvalidOperationException(name + " is not on PATH.");
}

/// <summary>An in-memory ICloudKeys in place of the Windows credential store.</summary>
internal sealed class MemoryKeys : ICloudKeys
{
    private readonly Dictionary<string, string> keys = [];
    public bool Has(string provider) => keys.ContainsKey(provider);
    public string? Read(string provider) => keys.GetValueOrDefault(provider);
    public void Save(string provider, string key) => keys[provider] = key;
    public void Delete(string provider) => keys.Remove(provider);
}
