using System.Text.Json.Nodes;
using MiriLix.Core.Cloud;
using MiriLix.Core.Engines;
using MiriLix.Stubs;

namespace MiriLix.Core.Tests;

/// <summary>The film from one sentence through FilmPipeline, against the provider stand-in.</summary>
[Collection("ffmpeg render")]
public sealed class FilmTests
{
    /// <summary>
    /// Runs once per provider, so both request shapes produce the same film.
    /// </summary>
    [Theory]
    [InlineData("openai")]
    [InlineData("gemini")]
    public async Task FilmFromOneSentenceSucceeds(string provider)
    {
        // Appending this line gives the script two sentences, which lets the subtitle check see
        // two cues.
        const string second = "列車進站時，她終於笑了。";
        using var host = new CloudTestHost(provider);
        var pipeline = host.Pipeline();
        // Start only records the run; nothing is sent until ContinueAsync. The 30 000 ms target
        // sets the length the checks below expect.
        var run = pipeline.Start(host.Film(FilmPipeline.AiFull, 30_000, CloudTestHost.Sentence + second));
        // The first continue stops at the sheet review, with the run paused rather than failed.
        Assert.Equal(("paused", FilmPipeline.Sheets), State(await pipeline.ContinueAsync(run.Id)));
        pipeline.ApproveSheets(run.Id);
        run = await pipeline.ContinueAsync(run.Id);
        // On failure Detail carries the reason, so it is the assertion message; on success it is
        // the film path used below.
        Assert.True(run.State == "succeeded", run.Detail);
        // 2 s opening title, four 6.5 s shots (each clip 8 s), 2 s closing title; the two lines open the first and third shots.
        Assert.Equal(30, host.Store.ProbeMedia(run.Detail).DurationSeconds, 0.3);
        // Worked from the durations above: the first cue spans 2 000 to 8 500 ms. The second
        // begins after the title and two shots, at 2 000 + 2 × 6 500 = 15 000 ms. Each \r?\n
        // accepts either line ending.
        Assert.Matches($"^1\r?\n00:00:02,000 --> 00:00:08,500\r?\n{CloudTestHost.Sentence}\r?\n\r?\n2\r?\n00:00:15,000 --> 00:00:21,500\r?\n{second}\r?\n\r?\n$", File.ReadAllText(Path.ChangeExtension(run.Detail, ".srt")));
        // Turns each shot into its sorted, comma-joined selection stages, so the comparison does
        // not depend on storage order.
        var stages = host.Store.ListShots(run.EpisodeId).Select(shot => string.Join(",", host.Store.ListSelections(shot.Id).Select(s => s.Stage).Order()));
        // Only the first and third shots carry a line, so only they have an audio selection.
        Assert.Equal(["audio,image,video", "image,video", "audio,image,video", "image,video"], stages);
    }

    [Fact]
    public async Task PauseQueryTheOriginalVideoThenCancel()
    {
        using var host = new CloudTestHost("gemini");
        // This token is cancelled from inside the consent callback, while the sheets batch is
        // being confirmed.
        using var stop = new CancellationTokenSource();
        // The callback still answers true, so the run stops because of cancellation and not
        // because consent was refused.
        var pipeline = host.Pipeline(batch => { if (batch.Stage == FilmPipeline.Sheets) stop.Cancel(); return true; });
        var run = pipeline.Start(host.Film(FilmPipeline.AiFull));
        // A cancelled continue leaves the run paused at Sheets rather than failed.
        Assert.Equal(("paused", FilmPipeline.Sheets), State(await pipeline.ContinueAsync(run.Id, stop.Token)));
        Assert.Single(host.Provider.Received); // the plan only: the paused sheets were not sent
        // Continues without a token, so the sheet stage can finish before approval.
        await pipeline.ContinueAsync(run.Id);
        // Continuing resumed the stored sheet task of the story's one scene instead of creating a new one.
        Assert.Equal(1, host.Store.ListTasks(host.ProjectId).Count(t => t.Operation == "image.generate"));
        // Approval lets the next continue go on to the shot videos.
        pipeline.ApproveSheets(run.Id);
        // The connection drops while the video is pending: the outcome is unknown, so the run asks for a query.
        host.Provider.Unreachable = r => r.RequestUri!.AbsolutePath.Contains("/operations/");
        run = await pipeline.ContinueAsync(run.Id);
        // With polling cut off, the run is blocked at ShotVideos instead of failing or
        // resubmitting.
        Assert.Equal(("blocked", FilmPipeline.ShotVideos), State(run));
        // The single shot's video step records "query" as the action needed to unblock it.
        Assert.Equal("query", host.Store.GetPipelineStep(run.Id, FilmPipeline.ShotVideos, host.Store.ListShots(run.EpisodeId).Single().Id)!.ErrorAction);
        host.Provider.Unreachable = null;
        // QueryOriginalAsync asks about the operation already submitted. The count below shows the
        // video was not sent a second time.
        run = await pipeline.QueryOriginalAsync(run.Id);
        // The query stores the video and leaves the run paused at the same stage.
        Assert.Equal(("paused", FilmPipeline.ShotVideos), State(run));
        Assert.Equal(1, host.Sent("POST", ":predictLongRunning"));
        var video = host.Store.ListSelections(host.Store.ListShots(run.EpisodeId).Single().Id).Single(s => s.Stage == "video");
        Assert.Equal(4, host.Probe(video.AssetId).DurationSeconds, 0.1); // the shortest offer covering the 3.9 s shot
        // The redirected download reached the storage host without the API key.
        Assert.Contains(host.Provider.Received, r => r.Url.Host == ProviderStandIn.DownloadHost && !r.KeySent);
        // Cancel returns the run in its cancelled state.
        Assert.Equal("cancelled", pipeline.Cancel(run.Id).State);
        // A cancelled run cannot be continued: ContinueAsync throws with a state-conflict code.
        Assert.Equal("PIPELINE_STATE_CONFLICT", (await Assert.ThrowsAsync<StudioException>(() => pipeline.ContinueAsync(run.Id))).Code);
    }

    [Fact]
    public async Task CharacterSheetsRegenerateUploadApproveAndRedoAShot()
    {
        using var host = new CloudTestHost("openai");
        var pipeline = host.Pipeline();
        // The StillStoryboard route is used so the run ends after the still images.
        var run = pipeline.Start(host.Film(FilmPipeline.StillStoryboard));
        await pipeline.ContinueAsync(run.Id);
        // The studio stopped after the plan was sent but before its task id reached the step: continuing takes the task found by its key.
        StudioStoreTests.Sql(host.Store.DatabasePath, "UPDATE pipeline_steps SET state='running',task_id=NULL WHERE run_id=$0 AND stage=$1", run.Id, FilmPipeline.Prepare);
        // Together with the SQL above, this makes the run look interrupted in the middle of
        // Prepare, ready for orphan recovery.
        host.Store.SetPipelineState(run.Id, "running", FilmPipeline.Prepare);
        FilmPipeline.RecoverOrphanedRuns(host.Store);
        Assert.Equal(("paused", FilmPipeline.Sheets), State(await pipeline.ContinueAsync(run.Id)));
        // Only one plan request was ever posted, so the plan was not sent again during recovery.
        Assert.Equal(1, host.Sent("POST", "/v1/responses"));
        // The story has one scene, hence one sheet subject.
        var scene = Assert.Single(host.Store.ListSheetSubjects(host.ProjectId));
        // Regeneration yields a new sheet asset for the same subject.
        var regenerated = await pipeline.RegenerateSheetAsync(run.Id, scene.RevisionId);
        Assert.NotEqual(scene.SheetAssetId, regenerated.SheetAssetId);
        var picture = host.Picture("color=c=green:s=640x480");
        // Replaces the regenerated sheet with an already imported and approved picture.
        var uploaded = pipeline.UseSheetPicture(run.Id, regenerated.RevisionId, picture.Path);
        // Compared by content hash, since the sheet asset's id may differ from the picture's.
        Assert.Equal(picture.Sha256, host.Store.ListAssets(host.ProjectId).Single(a => a.Id == uploaded.SheetAssetId).Sha256);
        // Approving the sheets moves the run on to ShotImages.
        Assert.Equal(FilmPipeline.ShotImages, pipeline.ApproveSheets(run.Id).Stage);
        var done = await pipeline.ContinueAsync(run.Id);
        Assert.True(done.State == "succeeded", done.Detail);
        var shot = host.Store.ListShots(host.Store.GetPipelineRun(run.Id).EpisodeId).Single();
        var before = host.Store.ListSelections(shot.Id).Single(s => s.Stage == "image").AssetId;
        // Redo draws the shot's image again after the run has succeeded.
        await pipeline.RedoShotImageAsync(run.Id, shot.Id);
        var after = host.Store.ListSelections(shot.Id).Single(s => s.Stage == "image").AssetId;
        Assert.NotEqual(before, after);
        // The pipeline step follows the redo, pointing at the new image rather than the old one.
        Assert.Equal(after, host.Store.GetPipelineStep(run.Id, FilmPipeline.ShotImages, shot.Id)!.AssetId);
        Assert.Equal((2, 2), (host.Sent("POST", "/v1/images/generations"), host.Sent("POST", "/v1/images/edits"))); // the scene's sheet and its regeneration; the shot and its redo
    }

    [Fact]
    public async Task DecliningConsentSendsNothing()
    {
        using var host = new CloudTestHost("openai");
        var asked = new List<CloudBatch>();
        // The callback records each batch it is asked about and refuses all of them.
        var pipeline = host.Pipeline(batch => { asked.Add(batch); return false; });
        var run = await pipeline.ContinueAsync(pipeline.Start(host.Film(FilmPipeline.AiFull)).Id);
        // Refusal leaves the run paused at the first stage, Prepare.
        Assert.Equal(("paused", FilmPipeline.Prepare), State(run));
        // Exactly one consent request was made, for the plan.
        Assert.Equal(("openai", "script.plan"), (Assert.Single(asked).Provider, asked[0].Operation));
        Assert.Empty(host.Provider.Received);
        // Consent is asked before any task is created, so refusal leaves no task behind.
        Assert.Empty(host.Store.ListTasks(host.ProjectId));
    }

    /// <summary>
    /// Returns state and stage as one tuple, so a single assert can check both.
    /// </summary>
    private static (string, string) State(PipelineRun run) => (run.State, run.Stage);
}

/// <summary>The studio's single-step cloud jobs, against the provider stand-in.</summary>
public sealed class FilmStepTests
{
    [Theory]
    [InlineData("openai")]
    [InlineData("gemini")]
    public async Task StoryboardPlanImportsOneShotPerSentence(string provider)
    {
        using var host = new CloudTestHost(provider);
        // Cloud profile ids take the form cloud:<provider>:<operation>.
        var profile = $"cloud:{provider}:script.plan";
        // The plan profile's form has exactly one parameter; its key is used, whatever name it
        // has.
        var form = await host.Generation.GetInputFormAsync(profile);
        var parameters = new JsonObject { [Assert.Single(form.Parameters).Key] = "阿明走進大廳。他抬頭看燈！" };
        // A plan belongs to no shot, so the shot and revision ids are null!. A new GUID gives the
        // request a fresh idempotency key.
        var result = await host.SendAsync(new GenerationRequest(host.ProjectId, host.EpisodeId, null!, null!, profile, parameters, [], Guid.NewGuid().ToString("N")));
        var shots = host.Store.ImportStoryboard(host.EpisodeId, File.ReadAllText(result.StoryboardPath));
        // The script is split into one shot per sentence, each keeping its closing punctuation.
        Assert.Equal(["阿明走進大廳。", "他抬頭看燈！"], shots.Select(s => s.Dialogue));
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("gemini")]
    public async Task PreparationWithMaterialsIsRestoredFromItsTask(string provider)
    {
        using var host = new CloudTestHost(provider);
        var hero = host.Picture("color=c=red:s=256x256");
        var hall = host.Picture("color=c=blue:s=256x256");
        var parameters = new JsonObject { ["script"] = "阿明走進大廳。他抬頭看燈！", ["prepare"] = true, ["target_duration_ms"] = 12_000 };
        // Binds two existing pictures as a named character and a named scene, so the plan can use
        // them instead of drawing new sheets.
        var request = host.Store.AttachPlanMaterials(new GenerationRequest(host.ProjectId, host.EpisodeId, null!, null!, $"cloud:{provider}:script.plan", parameters, [], Guid.NewGuid().ToString("N")),
            [new(hero.Id, PlanMaterials.Character, "阿明"), new(hall.Id, PlanMaterials.Scene, "大廳")]);
        var result = await host.SendAsync(request);
        var episode = host.Store.RestorePreparationResult(result.TaskId);
        // Restoring the same task a second time returns an equal episode.
        Assert.Equal(episode, host.Store.RestorePreparationResult(result.TaskId));
        // One request only: the plan itself. The attached pictures need no generation.
        Assert.Single(host.Provider.Received);
        var shots = host.Store.ListShots(episode.Id);
        Assert.Equal(2, shots.Count);
        // The shot durations add up exactly to the 12 000 ms target.
        Assert.Equal(12_000, shots.Sum(s => s.DurationMs));
        var subjects = host.Store.ListSheetSubjects(host.ProjectId);
        Assert.Equal(hero.Id, subjects.Single(s => s.Name == "阿明").SheetAssetId);
        Assert.Equal(hall.Id, subjects.Single(s => s.Name == "大廳").SheetAssetId);
    }

    [Fact]
    public async Task OverviewBatchDrawsEveryReadyShot()
    {
        using var host = new CloudTestHost("gemini");
        var sheeted = host.Store.SaveReference(host.ProjectId, "character", "阿明", "紅衣少年", [host.Picture("color=c=red:s=256x256").Id]);
        // This reference has no pictures, so a shot bound to it cannot be composed.
        var unsheeted = host.Store.SaveReference(host.ProjectId, "character", "小美", "藍衣少女", []);
        // Three cases: a shot bound to a sheeted character, a shot with no character, and a shot
        // bound to the unsheeted character.
        Shot[] shots = [host.Store.AddShot(host.EpisodeId, new("阿明揮手", "", 3000, "i2v", null, [sheeted.Id])),
            host.Store.AddShot(host.EpisodeId, new("空無一人的月台", "", 3000)),
            host.Store.AddShot(host.EpisodeId, new("小美轉身", "", 3000, "i2v", null, [unsheeted.Id]))];
        var batch = await ShotImageBatch.BuildAsync(host.Store, host.Generation, host.ProjectId, host.EpisodeId, shots, default);
        // The ready entries, in order: the sheeted shot composes from its sheet, the unbound shot
        // generates. The third entry is not ready.
        Assert.Equal(["image.compose", "image.generate"], batch.Where(b => b.Ready).Select(b => CloudProfiles.Parse(b.Request!.ProfileId).Operation));
        var outcome = await ShotImageBatch.RunAsync(host.Store, host.Generation, batch, null, default);
        // Only the two ready shots are drawn; the third becomes the one problem, naming its
        // character.
        Assert.Equal(2, outcome.Generated);
        Assert.Contains("小美", Assert.Single(outcome.Problems));
        Assert.All(shots[..2], shot => Assert.Contains(host.Store.ListSelections(shot.Id), s => s.Stage == "image"));
    }

    /// <summary>
    /// The second value is the expected rounded clip length for each provider.
    /// </summary>
    [Theory]
    [InlineData("openai", 8)]
    [InlineData("gemini", 6)]
    public async Task PerShotImageComposeInpaintVideoAndSpeech(string provider, int seconds)
    {
        using var host = new CloudTestHost(provider);
        string Profile(string operation) => $"cloud:{provider}:{operation}";
        var hero = host.Store.SaveReference(host.ProjectId, "character", "阿明", "紅衣少年", [host.Picture("color=c=red:s=256x256").Id]);
        var bound = host.Store.AddShot(host.EpisodeId, new("阿明在月台揮手", "", 3000, "i2v", null, [hero.Id]));
        // This shot has dialogue, so text-to-speech has something to read.
        var plain = host.Store.AddShot(host.EpisodeId, new("清晨的月台", "早安，今天也要加油。", 5000, "i2v"));
        var image = (await host.SendAsync(await host.Generation.ShotRequestFromDefaultsAsync(Profile("image.generate"), host.ProjectId, host.EpisodeId, plain.Id))).AssetIds.Single();
        Assert.Equal((576, 1024), (host.Probe(image).Width, host.Probe(image).Height)); // the prompt's 9:16
        // The generated image is assigned to the shot so that image-to-video has a source.
        host.Store.AssignAssetToShot(plain.Id, image);
        // The bound shot's compose request draws on its character's reference picture.
        var compose = await host.Generation.ShotImageRequestAsync(Profile("image.compose"), host.ProjectId, host.EpisodeId, bound.Id);
        Assert.Equal("image", host.Probe((await host.SendAsync(compose)).AssetIds.Single()).Kind);
        if (provider == "openai")
        {
            // A mask the same size as the source image: black, with a filled 200×200 white box.
            var mask = host.Picture("color=c=black:s=576x1024,drawbox=w=200:h=200:color=white:t=fill");
            var source = host.Store.ListAssets(host.ProjectId).Single(a => a.Id == image);
            // The image and the mask are passed by asset id and hash as the two named inputs.
            var inpaint = new GenerationRequest(host.ProjectId, host.EpisodeId, plain.Id, plain.RevisionId, Profile("image.inpaint"), new JsonObject { ["prompt"] = "把左上角換成朝陽" },
                [new("image", source.Id, source.Sha256), new("mask", mask.Id, mask.Sha256)], Guid.NewGuid().ToString("N"));
            Assert.Equal(576, host.Probe((await host.SendAsync(inpaint)).AssetIds.Single()).Width);
        }
        else Assert.Equal("ENGINE_UNAVAILABLE", Assert.Throws<StudioException>(() => CloudProfiles.Parse(Profile("image.inpaint"))).Code);
        var video = host.Probe((await host.SendAsync(await host.Generation.ShotVideoRequestAsync(Profile("video.i2v"), host.ProjectId, host.EpisodeId, plain.Id))).AssetIds.Single());
        // Both providers return 720×1280 video; only the rounded length differs.
        Assert.Equal((720, 1280, seconds), (video.Width, video.Height, (int)Math.Round(video.DurationSeconds)));
        var speech = host.Probe((await host.SendAsync(await host.Generation.ShotRequestFromDefaultsAsync(Profile("audio.tts"), host.ProjectId, host.EpisodeId, plain.Id))).AssetIds.Single());
        Assert.Equal(plain.Dialogue.Length * ProviderStandIn.SpeechSecondsPerCharacter, speech.DurationSeconds, 0.05);
    }

    [Fact]
    public async Task GeminiTextModelCheckNeedsAStoredKey()
    {
        using var host = new CloudTestHost("gemini");
        var check = new GeminiDiagnostics(host.Keys) { HttpFactory = (provider, key) => new CloudHttp(provider, key, host.Provider) };
        Assert.StartsWith("模型查詢成功", await check.CheckTextModelAsync("gemini-3.6-flash", default));
        // The check makes one request, to the model's own path.
        Assert.Equal("/v1beta/models/gemini-3.6-flash", Assert.Single(host.Provider.Received).Url.AbsolutePath);
        host.Keys.Delete("gemini");
        // With the key deleted, the check throws CLOUD_KEY_REQUIRED.
        Assert.Equal("CLOUD_KEY_REQUIRED", (await Assert.ThrowsAsync<StudioException>(() => check.CheckTextModelAsync("gemini-3.6-flash", default))).Code);
        // The count is still one, so no request was made without a key.
        Assert.Single(host.Provider.Received);
    }
}
