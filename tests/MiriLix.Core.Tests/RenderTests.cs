/*
 * Runs RenderService end to end against real ffmpeg and ffprobe. Each test builds an episode of
 * shots in a fresh StudioStore, renders it to a file in a temp folder, and then checks the film's
 * probed duration, the .srt beside it and the state of the "render.ffmpeg" task. The constructor
 * makes three small inputs with ffmpeg's lavfi sources: a one-frame 64x64 still, a 0.8 s sine
 * voice, and a 1.2 s clip with both video and audio. Episode links those files to shots, Render
 * calls the service with defaults, and Dispose removes the whole temp tree, including the store's
 * data.
 */
namespace MiriLix.Core.Tests;

/// <summary>Renders hold the machine-wide render lock, so they share a collection with the other render tests.</summary>
[Collection("ffmpeg render")]
public sealed class RenderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, so the database, the media and the renders of
    /// different tests never share paths.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("mirilix-render-").FullName;
    readonly StudioStore store;
    readonly string projectId, still, voice, clip;

    public RenderTests()
    {
        // The store keeps its data under dir/data and probes imported media with the test host's
        // ffprobe. Initialize runs before any project is created.
        store = new StudioStore(Path.Combine(dir, "data")) { MediaProbePath = CloudTestHost.Ffprobe };
        store.Initialize();
        projectId = store.CreateProject("作品").Id;
        still = CloudTestHost.Media(dir, "still.png", "-f", "lavfi", "-i", "color=c=blue:s=64x64", "-frames:v", "1");
        // The voice lasts 0.8 s, so it fits a 1000 ms shot but is too long for the 700 ms shot in
        // the refusal test.
        voice = CloudTestHost.Media(dir, "voice.wav", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.8");
        // The clip lasts 1.2 s, so it covers a 1000 ms shot but is too short for a 1300 ms one.
        // -shortest ends the file when its shorter stream ends.
        clip = CloudTestHost.Media(dir, "clip.mp4", "-f", "lavfi", "-i", "testsrc=size=64x64:rate=30:duration=1.2", "-f", "lavfi", "-i", "sine=duration=1.2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
    }

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>An episode whose shots use the given picture, optional voice and length.</summary>
    string Episode(params (string? Picture, string? Voice, string Dialogue, int Ms)[] shots)
    {
        var episode = store.CreateEpisode(projectId, "第一集").Id;
        // Each tuple becomes one shot, in order. OfType drops a null picture or voice, so a shot
        // can end up with no media, which the SELECTION_REQUIRED case relies on.
        foreach (var (picture, line, dialogue, ms) in shots)
        {
            var shot = store.AddShot(episode, new ShotInput("畫面", dialogue, ms));
            foreach (var media in new[] { picture, line }.OfType<string>()) store.AssignAssetToShot(shot.Id, store.ImportAsset(projectId, media).Id);
        }
        return episode;
    }

    /// <summary>
    /// The .srt path is derived from name with ChangeExtension, so "film.mp4" pairs with
    /// "film.srt". expectedMs is passed to the service unchanged.
    /// </summary>
    Task<string> Render(string episode, RenderOptions options, CancellationToken token = default, int expectedMs = 0, string name = "film.mp4") =>
        new RenderService(store, CloudTestHost.Ffmpeg).RenderAsync(episode, Path.Combine(dir, name), token, options, expectedMs);
    /// <summary>
    /// First throws if no render task was recorded, so this also asserts that one exists.
    /// </summary>
    string RenderState() => store.ListTasks(projectId).First(t => t.Operation == "render.ffmpeg").State;

    [Fact]
    public async Task ExpertRenderDrawsTitleCardsBurnsSubtitlesAndWritesTheSrtBeside()
    {
        var episode = Episode((clip, null, "", 1000), (still, voice, "再見", 1000));
        var film = await Render(episode, new RenderOptions("片頭", "片尾", true, CloudTestHost.Font));
        // The expected 6.0 s is the 2 s title card, the two 1 s shots and a 2 s end card
        // (2+1+1+2), with 0.3 s of tolerance.
        Assert.Equal(6.0, store.ProbeMedia(film).DurationSeconds, 0.3);
        // The cue starts after the two-second title and the silent first shot.
        Assert.Equal("1\n00:00:03,000 --> 00:00:04,000\n再見", File.ReadAllText(Path.ChangeExtension(film, ".srt")).Trim());
        Assert.Equal("succeeded", RenderState());
        // The render is the project's only task, and exactly one asset is recorded for it.
        Assert.Single(store.AssetsForTask(projectId, store.ListTasks(projectId)[0].Id));
    }

    [Fact]
    public async Task TitleOfSpacesDrawsNoCardAndNeedsNoFont()
    {
        // Titles made only of spaces add no time: the film lasts just the 1 s shot. A null font is
        // accepted, and with subtitles off no .srt is written.
        var film = await Render(Episode((still, null, "", 1000)), new RenderOptions("   ", " ", false, null));
        Assert.Equal(1.0, store.ProbeMedia(film).DurationSeconds, 0.3);
        Assert.False(File.Exists(Path.ChangeExtension(film, ".srt")));
        Assert.Equal("succeeded", RenderState());
    }

    [Fact]
    public async Task CancelledRenderStopsFfmpegAndLeavesTheTaskCancelled()
    {
        // A 60 s shot keeps ffmpeg busy when the 400 ms token fires.
        var episode = Episode((still, null, "", 60000));
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Render(episode, new RenderOptions("", "", false, null), cancel.Token));
        Assert.Equal("cancelled", RenderState());
        // A cancelled render leaves no partial film behind.
        Assert.False(File.Exists(Path.Combine(dir, "film.mp4")));
        // The GPU fence was released, so the next render can start.
        await Render(Episode((still, null, "", 500)), new RenderOptions("", "", false, null), name: "next.mp4");
    }

    [Fact]
    public async Task RenderRefusesMissingToolsTakenNamesAndMediaThatDoNotFitTheShot()
    {
        // Awaits the StudioException and returns its Code, so each refusal can be checked in one
        // line.
        async Task<string> Code(Func<Task> render) => (await Assert.ThrowsAsync<StudioException>(render)).Code;
        var plain = new RenderOptions("", "", false, null);
        var ok = Episode((still, null, "", 1000));
        // The test expects a bare "ffmpeg" tool path to be refused as ENGINE_UNAVAILABLE.
        Assert.Equal("ENGINE_UNAVAILABLE", await Code(() => new RenderService(store, "ffmpeg").RenderAsync(ok, Path.Combine(dir, "a.mp4"))));
        // Only the sidecar exists. taken.mp4 is absent, yet the render is refused as
        // OUTPUT_EXISTS.
        File.WriteAllText(Path.Combine(dir, "taken.srt"), "");
        Assert.Equal("OUTPUT_EXISTS", await Code(() => Render(ok, plain, name: "taken.mp4")));
        Assert.Equal("SELECTION_REQUIRED", await Code(() => Render(Episode((null, null, "", 1000)), plain)));
        // The 0.8 s voice is longer than the 700 ms shot.
        Assert.Equal("AUDIO_TOO_LONG", await Code(() => Render(Episode((still, voice, "台詞", 700)), plain)));
        // The 1.2 s clip is shorter than the 1300 ms shot.
        Assert.Equal("VIDEO_TOO_SHORT", await Code(() => Render(Episode((clip, null, "", 1300)), plain)));
        // An empty .srt file given as the font is refused while a title card needs a font.
        Assert.Equal("FONT_UNAVAILABLE", await Code(() => Render(ok, new RenderOptions("片頭", "", false, Path.Combine(dir, "taken.srt")))));
        // Every refusal so far comes before a task is created.
        Assert.Empty(store.ListTasks(projectId));
        // A 201-character title fails only after the task exists, so the task is left "failed".
        Assert.Equal("INPUT_INVALID", await Code(() => Render(ok, new RenderOptions(new string('長', 201), "", false, CloudTestHost.Font))));
        Assert.Equal("failed", RenderState());
        // A 1000 ms episode checked against an expected 5000 ms is refused, and no film.mp4
        // remains.
        Assert.Equal("RENDER_DURATION_MISMATCH", await Code(() => Render(ok, plain, expectedMs: 5000)));
        Assert.False(File.Exists(Path.Combine(dir, "film.mp4")));
    }
}
