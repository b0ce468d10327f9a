/*
 * Turns a script into a film through a fixed chain of stages: shot preparation, character sheets,
 * per-shot images, per-shot videos, per-shot voice, and a final render. Every step and the run's
 * state go to the store, so a run can pause, block or be recovered after a crash and then continue
 * from its recorded stage. Start records a run, and ContinueAsync walks Stages from that point.
 * The generation stages send each job through RunStepAsync, which reuses a stored request, a known
 * task or an idempotency key before it submits anything new. Cloud batches must pass ConsentAsync
 * first. A step whose submitted outcome is unknown is marked with the "query" action and blocks
 * the run until QueryOriginalAsync settles it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using MiriLix.Core.Cloud;
using MiriLix.Core.Engines;
using MiriLix.Core.Diagnostics;

namespace MiriLix.Core;

/// <summary>
/// When render is null, the Render stage throws MEDIA_TOOL_UNAVAILABLE, and the readiness check is
/// told that no renderer exists. RecoverOrphanedRuns passes a null generation because recovery only
/// touches the store.
/// </summary>
public sealed class FilmPipeline(StudioStore store, GenerationService generation, RenderService? render = null)
{
    /// <summary>
    /// These stage names are saved as run and step stages and are compared as exact strings.
    /// Prepare also serves as a key in the planning input JSON built by PrepareAsync.
    /// </summary>
    public const string Prepare = "prepare";
    public const string Sheets = "character_sheets";
    public const string ShotImages = "shot_images";
    public const string ShotVideos = "shot_videos";
    public const string Voice = "voice";
    public const string Render = "render";
    /// <summary>
    /// AiFull and StillStoryboard are route values, not stages, and they do not appear in Stages.
    /// </summary>
    public const string AiFull = "ai_full";
    public const string StillStoryboard = "still_storyboard";
    /// <summary>
    /// The order here is the execution order. ContinueAsync skips entries until it reaches the
    /// run's stored stage, so a stage name missing from this array leaves nothing to run.
    /// </summary>
    public static readonly string[] Stages = [Prepare, Sheets, ShotImages, ShotVideos, Voice, Render];

    /// <summary>
    /// Any unknown stage name falls back to the raw string, so FailedDetail still has a label to
    /// show.
    /// </summary>
    public static string StageLabel(string stage) => stage switch
    {
        Prepare => "自動準備角色、場景與分鏡",
        Sheets => "角色定妝",
        ShotImages => "逐鏡生圖",
        ShotVideos => "逐鏡生影片",
        Voice => "逐鏡配音",
        Render => "成片輸出",
        _ => stage,
    };
    /// <summary>
    /// A false answer makes the caller throw OperationCanceledException, which ContinueAsync turns
    /// into a pause at the current stage. If this is null when a cloud batch needs consent,
    /// ConsentAsync throws CLOUD_CONSENT_REQUIRED, and that blocks the run.
    /// </summary>
    public Func<CloudBatch, CancellationToken, Task<bool>>? ConfirmCloud { get; set; }
    /// <summary>
    /// Reads of this property happen at report time, so it can be changed while a run is in
    /// progress.
    /// </summary>
    public IProgress<PipelineStep>? Progress { get; set; }

    /// <summary>
    /// Validates the request, optionally creates a fresh episode, and stores the run without
    /// starting any work. ContinueAsync does the actual work.
    /// </summary>
    public PipelineRun Start(FilmRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Script)) throw new StudioException("INPUT_INVALID", "請先輸入故事或腳本。");
        if (request.Route is not (AiFull or StillStoryboard)) throw new StudioException("INPUT_INVALID", "請選擇完整 AI 影片或靜圖故事板。");
        // A target of zero means the length follows the content. Any other value must fall inside
        // the preparation limits.
        if (request.TargetDurationMs != 0)
        {
            if (request.TargetDurationMs is < CreativePreparation.MinTargetDurationMs or > CreativePreparation.MaxTargetDurationMs)
                throw new StudioException("INPUT_INVALID", "目標影片長度需介於 5 到 1800 秒，且包含片頭片尾。");
            // The return value is discarded, so this call matters only for its effects or any
            // exception it raises. PrepareAsync computes the same content length later.
            FilmPackaging.ContentDurationMs(request.TargetDurationMs, request.Render);
        }
        if (request.FreshEpisode)
        {
            // A blank title falls back to a default. The title is cut to 120 characters before the
            // stamp is appended.
            var title = string.IsNullOrWhiteSpace(request.Render.Title) ? "影片" : request.Render.Title.Trim();
            if (title.Length > 120) title = title[..120];
            // The local month-day and time stamp gives each fresh episode of the same title a
            // distinct name.
            var episodeId = store.CreateEpisode(request.ProjectId, title + " · " + DateTime.Now.ToString("MMdd-HHmmss")).Id;
            // The stored request carries the new episode id, so every later stage works on that
            // episode.
            request = request with { EpisodeId = episodeId };
        }
        return store.CreatePipelineRun(request);
    }

    /// <summary>
    /// Runs stages from the run's recorded stage until one pauses, blocks, fails or renders. Every
    /// outcome is written to the store before it is returned.
    /// </summary>
    public async Task<PipelineRun> ContinueAsync(string runId, CancellationToken token = default)
    {
        // Recovery comes first. A run left "running" by a process that died becomes paused or
        // blocked here; otherwise the running check below would reject it.
        RecoverOrphanedRun(runId);
        var run = store.GetPipelineRun(runId);
        // Succeeded and cancelled runs are terminal and are never restarted.
        if (run.State is "succeeded" or "cancelled") throw new StudioException("PIPELINE_STATE_CONFLICT", "這次出片已結束。要再做一次請重新開始，既有成果不會被覆寫。");
        if (run.State == "running") throw new StudioException("PIPELINE_STATE_CONFLICT", "這次製作正在進行中。");
        // A block caused by an unknown submission outcome is answered by querying the original
        // tasks rather than by running the stages again.
        if (run.State == "blocked" && store.ListPipelineSteps(runId).Any(s => s.ErrorAction == "query"))
            return await QueryOriginalAsync(runId, token);
        // This request includes the prepared episode id once PrepareAsync has stored it with
        // SetPipelineEpisode.
        var request = store.GetPipelineRequest(runId);
        try
        {
            // The readiness check runs before any state change. A failure here reaches the outer
            // catch and blocks the run at its stored stage.
            await PipelineReadiness.EnsureReadyAsync(generation, request, render is not null, store.MediaProbePath is not null, token);
            foreach (var stage in Stages.SkipWhile(s => s != run.Stage))
            {
                token.ThrowIfCancellationRequested();
                // The state becomes "running" before any work starts. The inner cancellation
                // filter relies on this to tell a pause from a Cancel call.
                store.SetPipelineState(runId, "running", stage);
                try
                {
                    switch (stage)
                    {
                        case Prepare:
                            request = await PrepareAsync(runId, request, token);
                            // The storyboard review pause happens only once: when shots exist and
                            // no Sheets step has yet succeeded or is running. Moving the stage to
                            // Sheets means the next continue starts there.
                            if (request.ReviewStoryboard && store.ListShots(request.EpisodeId).Count > 0 && !store.ListPipelineSteps(runId).Any(s => s.Stage == Sheets && s.State is "succeeded" or "running"))
                                return store.SetPipelineState(runId, "paused", Sheets, "分鏡已準備。請先在分鏡卡確認內容，再繼續角色定妝；不滿意可到專家模式改這一鏡。");
                            break;
                        case Sheets:
                            await SheetsAsync(runId, request, token);
                            // A pause here happens only when at least one character or scene bound
                            // to the episode still lacks a sheet.
                            if (SheetsIncomplete(request.EpisodeId, request.ProjectId)) return store.SetPipelineState(runId, "paused", Sheets, "角色定妝尚未全部完成。可從這裡繼續生成，或改為上傳定妝圖。");
                            // Whenever Sheets has recorded any step, the run stops for
                            // confirmation, and ApproveSheets is the way past it. An episode with
                            // no bound subjects records no Sheets steps and goes straight on.
                            if (store.ListPipelineSteps(runId).Any(s => s.Stage == Sheets)) return store.SetPipelineState(runId, "paused", Sheets, "請確認角色定妝圖：可換一張、上傳自己的，或全部通過後繼續。");
                            break;
                        case ShotImages: await ShotImagesAsync(runId, request, token); break;
                        case ShotVideos: await ShotVideosAsync(runId, request, token); break;
                        case Voice: await VoiceAsync(runId, request, token); break;
                        // Render returns at once, so the failed-step check below never runs for
                        // it.
                        case Render: return await RenderAsync(runId, request, token);
                    }
                }
                // A run cancelled in the meantime keeps its state; the outer catch returns it.
                catch (OperationCanceledException) when (store.GetPipelineRun(runId).State == "running") { return store.SetPipelineState(runId, "paused", stage, "已暫停。已完成的步驟都保留，可從這裡繼續。"); }
                catch (Exception error) { return Block(runId, stage, error); }
                // After a stage returns normally, any failed step in that stage blocks the run
                // before the next stage begins.
                var failed = store.ListPipelineSteps(runId).Where(s => s.Stage == stage && s.State == "failed").ToArray();
                if (failed.Length != 0) return store.SetPipelineState(runId, "blocked", stage, FailedDetail(stage, failed));
            }
            // This is reached only when no stage ran, because every pass through the loop that
            // gets to Render returns from it. That happens when the stored stage is not in Stages.
            return store.GetPipelineRun(runId);
        }
        catch (OperationCanceledException)
        {
            var current = store.GetPipelineRun(runId);
            return current.State == "running" ? store.SetPipelineState(runId, "paused", current.Stage, "已暫停。已完成的步驟都保留，可從這裡繼續。") : current;
        }
        catch (Exception error)
        {
            var current = store.GetPipelineRun(runId);
            // A run that has already ended, for example through Cancel during work, is not
            // overwritten; the error is rethrown instead.
            if (current.State is "succeeded" or "cancelled") throw;
            return Block(runId, current.Stage, error);
        }
    }

    /// <summary>
    /// Settles a run that a process left in the "running" state. Each running step becomes pending
    /// or an unknown-outcome failure, depending on its task.
    /// </summary>
    public PipelineRun RecoverOrphanedRun(string runId)
    {
        var run = store.GetPipelineRun(runId);
        if (run.State != "running") return run;
        var unknownTaskResult = false;
        foreach (var step in store.ListPipelineSteps(runId).Where(s => s.State == "running"))
        {
            if (step.TaskId is { } taskId)
            {
                var task = store.GetTask(taskId);
                // For these task states the provider may or may not have accepted the job. The
                // step gets the "query" action so that nothing is billed twice.
                if (task.State is "interrupted" or "dispatching" or "running" or "cancel_requested")
                {
                    var reason = string.IsNullOrWhiteSpace(task.Error) ? "CLOUD_RECONCILE_REQUIRED" : task.Error!;
                    store.SavePipelineStep(runId, step.Stage, step.TargetId, "failed", taskId, step.AssetId, "提交結果不明，已停止以免重複計費。請先查詢原任務。", step.RequestJson, reason, "query");
                    unknownTaskResult = true;
                }
                else if (task.State is "queued" or "succeeded")
                    store.SavePipelineStep(runId, step.Stage, step.TargetId, "pending", taskId, step.AssetId, "程式中斷時此步驟尚未結案，繼續時會先接回原工作。", step.RequestJson);
            }
            else store.SavePipelineStep(runId, step.Stage, step.TargetId, "pending", null, step.AssetId, "程式中斷時尚未送出，可安全繼續。", step.RequestJson);
        }
        // A single unknown outcome is enough to block the whole run. Otherwise the run is paused
        // at its stored stage.
        return unknownTaskResult
            ? store.SetPipelineState(runId, "blocked", run.Stage, "上次提交結果不明。請先查詢原任務，不要重新送出。")
            : store.SetPipelineState(runId, "paused", run.Stage, "程式中斷後已停止。已完成的步驟都保留；繼續前會先核對原工作。");
    }

    /// <summary>
    /// Runs recovery on every running run of every project. Only store calls are involved, so no
    /// generation service is needed.
    /// </summary>
    public static void RecoverOrphanedRuns(StudioStore store)
    {
        foreach (var project in store.ListProjects())
            foreach (var run in store.ListPipelineRuns(project.Id).Where(r => r.State == "running"))
                new FilmPipeline(store, null!).RecoverOrphanedRun(run.Id);
    }

    /// <summary>
    /// Asks each original task about every step marked failed with the "query" action. Steps that
    /// are resolved become succeeded, and the rest keep the run blocked.
    /// </summary>
    public async Task<PipelineRun> QueryOriginalAsync(string runId, CancellationToken token = default)
    {
        var run = store.GetPipelineRun(runId);
        var request = store.GetPipelineRequest(runId);
        var unresolved = new List<string>();
        foreach (var step in store.ListPipelineSteps(runId).Where(s => s.State == "failed" && s.ErrorAction == "query"))
        {
            // A step with no task id cannot be queried, so it stays unresolved and the run stays
            // blocked.
            if (step.TaskId is null) { unresolved.Add(step.Detail + "（沒有原任務可查）"); continue; }
            try
            {
                var result = await generation.ResumeQueuedAsync(step.TaskId, null, token);
                // When the task returns no assets, the asset already recorded on the step is kept.
                store.SavePipelineStep(runId, step.Stage, step.TargetId, "succeeded", result.TaskId,
                    result.AssetIds.Count == 0 ? step.AssetId : result.AssetIds[^1], "已從原任務取回結果。", step.RequestJson);
                // Only shot stages get the asset selected onto the shot here. Sheets and Prepare
                // steps are just marked succeeded.
                if ((step.Stage is ShotImages or ShotVideos or Voice) && result.AssetIds.Count > 0)
                    TrySelect(step.TargetId, result.AssetIds[^1], request.ProjectId);
            }
            // A stop leaves the step as it was, still marked for a query.
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // The failure is recorded again with the new code, and its action comes from
                // PipelineActions, so it may no longer be "query".
                var code = ErrorCatalog.CodeOf(error);
                store.SavePipelineStep(runId, step.Stage, step.TargetId, "failed", step.TaskId, step.AssetId,
                    ErrorCatalog.Redact(error.Message), step.RequestJson, code, PipelineActions.For(code));
                unresolved.Add("[" + code + "] " + ErrorCatalog.Redact(error.Message));
            }
        }
        // Any unresolved step keeps the run blocked, and the message lists every one of them.
        if (unresolved.Count > 0)
            return store.SetPipelineState(runId, "blocked", run.Stage,
                "查詢原任務後仍無法確認結果。請到供應商控制台核對，確認失敗後才能重新生成：\n" + string.Join("\n", unresolved.Select(s => "· " + s)));
        // Continuing after this reuses the succeeded steps through RunStepAsync rather than
        // resubmitting them.
        return store.SetPipelineState(runId, "paused", run.Stage, "已從原任務接回結果，可繼續尚未完成的步驟。");
    }

    /// <summary>
    /// Selects the asset only when it belongs to the project. A StudioException from the assignment
    /// is swallowed so that the queried result is still recorded.
    /// </summary>
    private void TrySelect(string shotId, string assetId, string projectId)
    {
        if (store.ListAssets(projectId).SingleOrDefault(a => a.Id == assetId) is null) return;
        try { store.AssignAssetToShot(shotId, assetId); } catch (StudioException) { }
    }

    /// <summary>
    /// Records a stage-level failed step with an empty target and blocks the run with the same
    /// message.
    /// </summary>
    private PipelineRun Block(string runId, string stage, Exception error)
    {
        var code = ErrorCatalog.CodeOf(error);
        var action = PipelineActions.For(code);
        var guidance = ErrorCatalog.Describe(error);
        var message = guidance.Title + "：" + ErrorCatalog.Redact(error.Message);
        // The next-step guidance is appended only when the message does not already contain it, so
        // the text is not duplicated.
        if (!message.Contains(guidance.NextStep, StringComparison.Ordinal)) message += "\n" + guidance.NextStep;
        store.SavePipelineStep(runId, stage, "", "failed", null, null, message, errorCode: code, errorAction: action);
        return store.SetPipelineState(runId, "blocked", stage, message);
    }

    /// <summary>
    /// Any step needing a query switches the lead to the query warning. For example, three plain
    /// failures produce the "3 items unfinished" lead, followed by one bullet per step with its
    /// error code in brackets.
    /// </summary>
    private static string FailedDetail(string stage, IReadOnlyList<PipelineStep> failed)
    {
        var lead = failed.Any(s => s.ErrorAction == "query")
            ? $"「{StageLabel(stage)}」有提交結果不明的項目。請先查詢原任務，不要從這裡重新送出："
            : $"「{StageLabel(stage)}」有 {failed.Count} 項未完成，先停在這裡，不繼續下一階段：";
        return lead + "\n" + string.Join("\n", failed.Select(s => "· " + (s.ErrorCode is null ? s.Detail : "[" + s.ErrorCode + "] " + s.Detail)));
    }
    /// <summary>
    /// Returns false when the episode binds no subjects, so a subject-free episode never pauses for
    /// missing sheets.
    /// </summary>
    private bool SheetsIncomplete(string episodeId, string projectId)
    {
        var bound = Bound(episodeId);
        var subjects = store.ListSheetSubjects(projectId).Where(s => bound.Contains(s.RevisionId)).ToArray();
        return subjects.Length > 0 && subjects.Any(s => !s.Ready);
    }

    /// <summary>
    /// Valid only while the run is paused at Sheets. Every bound subject must have a sheet before
    /// the run can move on.
    /// </summary>
    public PipelineRun ApproveSheets(string runId)
    {
        var run = store.GetPipelineRun(runId);
        if (run.Stage != Sheets || run.State != "paused") throw new StudioException("PIPELINE_STATE_CONFLICT", "目前不在角色定妝確認階段。");
        var missing = store.ListSheetSubjects(run.ProjectId).Where(s => !s.Ready && Bound(run.EpisodeId).Contains(s.RevisionId)).Select(s => s.Name).ToArray();
        if (missing.Length > 0) throw new StudioException("CHARACTER_SHEET_REQUIRED", "「" + string.Join("、", missing) + "」還沒有定妝圖。請先產生或上傳，才能讓這些角色在每個鏡頭保持一致。");
        // The run stays paused but its stage moves to ShotImages, so the next continue starts
        // image generation.
        return store.SetPipelineState(runId, "paused", ShotImages, "角色定妝已確認，可以開始逐鏡生圖。");
    }

    /// <summary>
    /// Works in any state, including running. An in-flight ContinueAsync then leaves the cancelled
    /// state alone, because of its cancellation filter and the rethrow in its outer catch.
    /// </summary>
    public PipelineRun Cancel(string runId) => store.SetPipelineState(runId, "cancelled", store.GetPipelineRun(runId).Stage, "已取消。已完成的素材與成片都保留。");
    /// <summary>
    /// Gathers every character revision id and scene revision id used by the episode's shots. A
    /// null character list counts as empty, and comparison is ordinal.
    /// </summary>
    private HashSet<string> Bound(string episodeId) => store.ListShots(episodeId).SelectMany(s => (s.CharacterRevisionIds ?? []).Concat(s.SceneRevisionId is null ? [] : [s.SceneRevisionId])).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Splits the script into shots with the script.plan capability, applies the storyboard, and
    /// returns the request pointing at the resulting episode.
    /// </summary>
    private async Task<FilmRequest> PrepareAsync(string runId, FilmRequest request, CancellationToken token)
    {
        // A prepared run returns the stored request, which SetPipelineEpisode has already updated.
        if (store.ListPipelineSteps(runId).Any(s => s.Stage == Prepare && s.State == "succeeded"))
            return request;
        var profile = await ProfileAsync("script.plan", token) ?? throw new StudioException("ENGINE_UNAVAILABLE", "尚無可用的劇本拆鏡方案。請先在環境與安裝選擇雲端服務並保存 API key，或安裝本機文字模型。");
        store.SaveScript(request.EpisodeId, request.Script);
        // For example, a 90000 ms target yields its content length after packaging, and a zero
        // target leaves the length to the planner.
        var content = request.TargetDurationMs <= 0 ? 0 : FilmPackaging.ContentDurationMs(request.TargetDurationMs, request.Render);
        var input = new JsonObject { ["script"] = request.Script, [Prepare] = true, ["creative_context"] = JsonSerializer.Serialize(store.GetProjectSettings(request.ProjectId)) };
        if (content > 0) input["target_duration_ms"] = content;
        // A fresh key is made on each call. RunStepAsync prefers a stored request, though, so a
        // retried step keeps its original key.
        var generationRequest = store.AttachPlanMaterials(new GenerationRequest(request.ProjectId, request.EpisodeId, null, null, profile.ProfileId, input, Array.Empty<EngineInput>(), Guid.NewGuid().ToString("N"), null, null, null), request.Materials);
        // The label shows seconds to one decimal, so 12345 ms reads as 12.3. The consent item is
        // the script cut to 400 characters with an ellipsis.
        var result = await RunStepAsync(runId, Prepare, "", $"自動準備（成片 {(request.TargetDurationMs > 0 ? $"{request.TargetDurationMs / 1000d:0.#} 秒" : "依內容")}，正片 {(content > 0 ? $"{content / 1000d:0.#} 秒" : "依內容")}）", generationRequest, [request.Script.Length > 400 ? request.Script[..400] + "…" : request.Script], token);
        // A null result means RunStepAsync already recorded the failure, so its code and detail
        // are reused in the exception that blocks the run.
        if (result?.StoryboardPath is null)
        {
            var step = store.GetPipelineStep(runId, Prepare, "");
            throw new StudioException(step?.ErrorCode ?? "PIPELINE_STEP_BLOCKED", step?.Detail ?? "自動準備未產生分鏡，無法繼續。原始結果保留在任務紀錄中。");
        }
        // The preparation may produce a different episode id. It is stored on the run so that
        // later stages and resumes use it.
        var episode = store.ApplyPreparation(result.TaskId, await File.ReadAllTextAsync(result.StoryboardPath, token));
        var prepared = request with { EpisodeId = episode.Id };
        store.SetPipelineEpisode(runId, episode.Id, prepared);
        // Success is recorded last. A stop before this point re-enters through RunStepAsync, which
        // finds the finished task and reuses it rather than submitting again.
        store.SavePipelineStep(runId, Prepare, "", "succeeded", result.TaskId, null, $"已準備 {store.ListShots(episode.Id).Count} 鏡。");
        return prepared;
    }

    /// <summary>
    /// Subjects that already have sheets are recorded as succeeded without any task. The pending
    /// ones are generated one at a time after a single consent.
    /// </summary>
    private async Task SheetsAsync(string runId, FilmRequest request, CancellationToken token)
    {
        var bound = Bound(request.EpisodeId);
        var subjects = store.ListSheetSubjects(request.ProjectId).Where(s => bound.Contains(s.RevisionId)).ToArray();
        var pending = subjects.Where(s => !s.Ready).ToArray();
        foreach (var ready in subjects.Where(s => s.Ready))
            store.SavePipelineStep(runId, Sheets, ready.RevisionId, "succeeded", null, ready.SheetAssetId, ready.Name + "：已有定妝圖。");
        if (pending.Length == 0) return;
        var requests = new List<(SheetSubject Subject, GenerationRequest Request)>();
        // Every request is built before consent, so a missing profile or missing default fails
        // before anything is sent.
        foreach (var subject in pending) requests.Add((subject, await SheetRequestAsync(subject, request.ProjectId, request.EpisodeId, token)));
        // Declining consent becomes a cancellation, which pauses the run at Sheets.
        if (!await ConsentAsync(Sheets, requests.Select(r => r.Request).ToArray(), requests.Select(r => r.Subject.Name + "：定妝圖").ToArray(), token)) throw new OperationCanceledException();
        foreach (var item in requests) await SheetStepAsync(runId, item.Subject, item.Request, token);
    }

    /// <summary>
    /// Truncates to max characters without adding any marker.
    /// </summary>
    private static string Fit(string text, int max) => text.Length <= max ? text : text[..max];
    /// <summary>
    /// Fills every form parameter. Prompt fields get the sheet prompt cut to the schema's
    /// max_length, or 4000. Every other field takes its schema default, cloned because a JsonNode
    /// can have only one parent. A field with no default stops with INPUT_INVALID.
    /// </summary>
    private async Task<GenerationRequest> SheetRequestAsync(SheetSubject subject, string projectId, string episodeId, CancellationToken token)
    {
        var profile = await ProfileAsync("image.generate", token) ?? throw new StudioException("ENGINE_UNAVAILABLE", "尚無可用的生圖方案，無法產生定妝圖。可改為自行上傳定妝圖。");
        var settings = store.GetProjectSettings(projectId);
        var form = await generation.GetInputFormAsync(profile.ProfileId, token);
        var parameters = new JsonObject();
        foreach (var item in form.Parameters)
        {
            var schema = (JsonObject)item.Value;
            parameters[item.Key] = item.Key is "prompt" or "positive_prompt"
                ? Fit(CharacterSheets.Prompt(subject, settings), schema["max_length"]?.GetValue<int>() ?? 4000)
                : schema["default"]?.DeepClone() ?? throw new StudioException("INPUT_INVALID", "此生圖方案缺少可自動填入的預設值：" + item.Key);
        }
        return new GenerationRequest(projectId, episodeId, null, null, profile.ProfileId, parameters, Array.Empty<EngineInput>(), Guid.NewGuid().ToString("N"), null, null, null);
    }

    /// <summary>
    /// A null result means the failure is already recorded. A result with no assets is marked for
    /// query rather than resent.
    /// </summary>
    private async Task SheetStepAsync(string runId, SheetSubject subject, GenerationRequest request, CancellationToken token, bool replaceRequest = false)
    {
        var result = await RunStepAsync(runId, Sheets, subject.RevisionId, subject.Name + "：定妝圖", request, null, token, replaceRequest);
        if (result is null) return;
        if (result.AssetIds.Count == 0)
        {
            store.SavePipelineStep(runId, Sheets, subject.RevisionId, "failed", result.TaskId, null, subject.Name + "：沒有產生圖片。", errorCode: "OUTPUT_MISSING", errorAction: "query");
            return;
        }
        // The last asset becomes the reference sheet, which creates a new revision whose number
        // appears in the detail.
        var revision = store.AttachReferenceSheet(subject.RevisionId, result.AssetIds[^1]);
        store.SavePipelineStep(runId, Sheets, subject.RevisionId, "succeeded", result.TaskId, result.AssetIds[^1], $"{subject.Name}：定妝圖已套用（版本 {revision.Revision}）。");
    }

    /// <summary>
    /// Valid only while the run is paused at Sheets. replaceRequest forces a new submission with a
    /// fresh key, ignoring the stored request and any succeeded step.
    /// </summary>
    public async Task<SheetSubject> RegenerateSheetAsync(string runId, string referenceRevisionId, CancellationToken token = default)
    {
        var run = store.GetPipelineRun(runId);
        if (run.Stage != Sheets || run.State != "paused")
            throw new StudioException("PIPELINE_STATE_CONFLICT", "目前不在角色定妝確認階段，無法換圖。");
        var subject = Subject(run, referenceRevisionId);
        var request = await SheetRequestAsync(subject, run.ProjectId, run.EpisodeId, token);
        // Consent is asked for here with one item. RunStepAsync receives null items, so the user
        // is not asked twice.
        if (!await ConsentAsync(Sheets, [request], [subject.Name + "：重新產生定妝圖"], token)) throw new OperationCanceledException();
        await SheetStepAsync(runId, subject, request, token, replaceRequest: true);
        // The subject is looked up again by entity rather than revision id, so the returned
        // subject reflects the sheet that was just attached.
        return store.ListSheetSubjects(run.ProjectId).First(s => s.EntityId == subject.EntityId);
    }

    /// <summary>
    /// The file is imported before its kind is checked, so a rejected non-image still ends up
    /// imported into the project.
    /// </summary>
    public SheetSubject UseSheetPicture(string runId, string referenceRevisionId, string imagePath)
    {
        var run = store.GetPipelineRun(runId);
        if (run.Stage != Sheets || run.State != "paused")
            throw new StudioException("PIPELINE_STATE_CONFLICT", "目前不在角色定妝確認階段，無法上傳定妝圖。");
        var subject = Subject(run, referenceRevisionId);
        var asset = store.ImportAsset(run.ProjectId, imagePath);
        if (asset.Kind != "image")
            throw new StudioException("INPUT_INVALID", "定妝圖必須是圖片檔。");
        var revision = store.AttachReferenceSheet(referenceRevisionId, asset.Id);
        store.SavePipelineStep(runId, Sheets, referenceRevisionId, "succeeded", null, asset.Id, $"{subject.Name}：已改用你上傳的定妝圖（版本 {revision.Revision}）。");
        return store.ListSheetSubjects(run.ProjectId).First(s => s.EntityId == subject.EntityId);
    }

    /// <summary>
    /// Only a current revision matches. An outdated id throws STALE_REFERENCE.
    /// </summary>
    private SheetSubject Subject(PipelineRun run, string referenceRevisionId) =>
        store.ListSheetSubjects(run.ProjectId).FirstOrDefault(s => s.RevisionId == referenceRevisionId)
        ?? throw new StudioException("STALE_REFERENCE", "這個角色或場景已有更新版本。請重新整理後再操作。");

    /// <summary>
    /// A shot counts as done when it already has a selected image or video for its current
    /// revision.
    /// </summary>
    private async Task ShotImagesAsync(string runId, FilmRequest request, CancellationToken token)
    {
        var shots = store.ListShots(request.EpisodeId);
        if (shots.Count == 0) throw new StudioException("PIPELINE_STEP_BLOCKED", "這一集還沒有分鏡，無法生圖。");
        var toGenerate = new List<Shot>();
        foreach (var shot in shots)
        {
            if (Selected(shot, "image") is not null || Selected(shot, "video") is not null)
                store.SavePipelineStep(runId, ShotImages, shot.Id, "succeeded", null, Selected(shot, "image")?.AssetId, $"鏡 {shot.Number}：已有選用畫面。");
            else toGenerate.Add(shot);
        }
        if (toGenerate.Count == 0) return;
        var prepared = await ShotImageBatch.BuildAsync(store, generation, request.ProjectId, request.EpisodeId, toGenerate, token);
        // Shots the batch cannot prepare are recorded as failed with the batch's problem text.
        // They block the run once the stage returns.
        foreach (var blocked in prepared.Where(item => !item.Ready))
            store.SavePipelineStep(runId, ShotImages, blocked.Shot.Id, "failed", null, null, blocked.Problem!);
        var pending = prepared.Where(item => item.Ready).ToArray();
        if (pending.Length == 0) return;
        if (!await ConsentAsync(ShotImages, pending.Select(p => p.Request).ToArray(), pending.Select(p => p.ConsentItem).ToArray(), token)) throw new OperationCanceledException();
        foreach (var item in pending) await SelectStepAsync(runId, ShotImages, item.Shot, item.Request, "image", $"鏡 {item.Shot.Number}：畫面", token);
    }

    /// <summary>
    /// For the still storyboard route every shot is skipped. Otherwise an I2V request is built for
    /// each shot that has no selected video.
    /// </summary>
    private async Task ShotVideosAsync(string runId, FilmRequest request, CancellationToken token)
    {
        var profile = await ProfileAsync("video.i2v", token);
        var shots = store.ListShots(request.EpisodeId);
        if (request.Route == AiFull && profile is null) throw new StudioException("PIPELINE_CAPABILITY_MISSING", "完整 AI 影片需要圖片轉影片。不會改用靜圖輸出卻仍顯示影片完成。請補齊 I2V，或明確選擇靜圖故事板。");
        // Start admits only the two routes, so this branch is taken only for StillStoryboard.
        // AiFull without a profile has already thrown above.
        if (profile is null || request.Route == StillStoryboard)
        {
            foreach (var shot in shots)
                store.SavePipelineStep(runId, ShotVideos, shot.Id, "skipped", null, null, $"鏡 {shot.Number}：你選擇了靜圖故事板，這一鏡保持靜態畫面，不是 AI 影片。");
            return;
        }
        var pending = new List<(Shot Shot, GenerationRequest Request)>();
        foreach (var shot in shots)
        {
            if (Selected(shot, "video") is { } existing)
            {
                store.SavePipelineStep(runId, ShotVideos, shot.Id, "succeeded", null, existing.AssetId, $"鏡 {shot.Number}：已有選用影片。");
                continue;
            }
            // A StudioException fails only this shot, and the other shots still proceed. Any other
            // exception escapes and blocks the stage.
            try { pending.Add((shot, await generation.ShotVideoRequestAsync(profile.ProfileId, request.ProjectId, request.EpisodeId, shot.Id, token))); }
            catch (StudioException error) { store.SavePipelineStep(runId, ShotVideos, shot.Id, "failed", null, null, $"鏡 {shot.Number}：{ErrorCatalog.Redact(error.Message)}", errorCode: error.Code, errorAction: PipelineActions.For(error.Code)); }
        }
        if (pending.Count == 0) return;
        // When the request has no prompt parameter, the indexer yields null and the consent item
        // shows an empty prompt.
        if (!await ConsentAsync(ShotVideos, pending.Select(p => p.Request).ToArray(), pending.Select(p => $"鏡 {p.Shot.Number}：{p.Request.Parameters["prompt"]}").ToArray(), token)) throw new OperationCanceledException();
        foreach (var item in pending) await SelectStepAsync(runId, ShotVideos, item.Shot, item.Request, "video", $"鏡 {item.Shot.Number}：影片", token);
    }

    /// <summary>
    /// Shots without dialogue are skipped before any profile lookup, so an episode with no dialogue
    /// never needs TTS.
    /// </summary>
    private async Task VoiceAsync(string runId, FilmRequest request, CancellationToken token)
    {
        var shots = store.ListShots(request.EpisodeId);
        var speaking = shots.Where(s => !string.IsNullOrWhiteSpace(s.Dialogue)).ToArray();
        foreach (var shot in shots.Except(speaking)) store.SavePipelineStep(runId, Voice, shot.Id, "skipped", null, null, $"鏡 {shot.Number}：沒有台詞，不配音。");
        if (speaking.Length == 0) return;
        var profile = await ProfileAsync("audio.tts", token);
        // Missing TTS stops the AiFull route. The storyboard route skips voice for every speaking
        // shot.
        if (profile is null)
        {
            if (request.Route == AiFull) throw new StudioException("PIPELINE_CAPABILITY_MISSING", "完整 AI 影片需要中文配音，目前沒有可用的配音方案。");
            foreach (var shot in speaking) store.SavePipelineStep(runId, Voice, shot.Id, "skipped", null, null, $"鏡 {shot.Number}：靜圖故事板未配音，字幕仍會保留台詞。");
            return;
        }
        var pending = new List<(Shot Shot, GenerationRequest Request)>();
        foreach (var shot in speaking)
        {
            if (Selected(shot, "audio") is { } existing)
            { store.SavePipelineStep(runId, Voice, shot.Id, "succeeded", null, existing.AssetId, $"鏡 {shot.Number}：已有選用配音。"); continue; }
            try { pending.Add((shot, await generation.ShotRequestFromDefaultsAsync(profile.ProfileId, request.ProjectId, request.EpisodeId, shot.Id, token))); }
            catch (StudioException error) { store.SavePipelineStep(runId, Voice, shot.Id, "failed", null, null, $"鏡 {shot.Number}：{ErrorCatalog.Redact(error.Message)}", errorCode: error.Code, errorAction: PipelineActions.For(error.Code)); }
        }
        if (pending.Count == 0) return;
        if (!await ConsentAsync(Voice, pending.Select(p => p.Request).ToArray(), pending.Select(p => $"鏡 {p.Shot.Number}：{p.Shot.Dialogue}").ToArray(), token)) throw new OperationCanceledException();
        foreach (var item in pending) await SelectStepAsync(runId, Voice, item.Shot, item.Request, "audio", $"鏡 {item.Shot.Number}：配音", token);
    }

    /// <summary>
    /// Only a progress report marks the render as running. The success step and the final state are
    /// saved after the output exists.
    /// </summary>
    private async Task<PipelineRun> RenderAsync(string runId, FilmRequest request, CancellationToken token)
    {
        if (render is null) throw new StudioException("MEDIA_TOOL_UNAVAILABLE", "請先準備 FFmpeg，才能把分鏡合成影片。");
        Progress?.Report(new PipelineStep(runId, Render, "", "running", Detail: "正在合成影片與字幕。"));
        var output = await render.RenderAsync(request.EpisodeId, request.OutputPath, token, request.Render, request.TargetDurationMs);
        var kind = request.Route == StillStoryboard ? "靜圖故事板（不是 AI 影片驗收）" : "AI 影片";
        // Duration is added only when a probe tool is configured, formatted with up to three
        // decimals.
        var duration = store.MediaProbePath is null ? "" : $"｜{store.ProbeMedia(output).DurationSeconds:0.###} 秒";
        store.SavePipelineStep(runId, Render, "", "succeeded", null, null, output + "｜" + kind + duration);
        return store.SetPipelineState(runId, "succeeded", Render, output);
    }

    /// <summary>
    /// Only selections for the shot's current revision count, so a revised shot is generated again.
    /// </summary>
    private Selection? Selected(Shot shot, string stage) => store.ListSelections(shot.Id).FirstOrDefault(s => s.Stage == stage && s.RevisionId == shot.RevisionId);
    /// <summary>
    /// Takes the first available capability for the operation, in the order the generation service
    /// lists them.
    /// </summary>
    private async Task<EngineCapability?> ProfileAsync(string operation, CancellationToken token) => (await generation.CapabilitiesAsync(token)).FirstOrDefault(c => c.Available && c.Operation == operation);

    /// <summary>
    /// Runs one generation job without resubmitting it needlessly. It reuses a succeeded step,
    /// reattaches to a known or key-matched task, or submits once after recording the exact
    /// request. A null return means the failure is already saved.
    /// </summary>
    private async Task<GenerationResult?> RunStepAsync(string runId, string stage, string targetId, string label, GenerationRequest request, IReadOnlyList<string>? consentItems, CancellationToken token, bool replaceRequest = false)
    {
        var step = store.GetPipelineStep(runId, stage, targetId);
        // A stored request wins unless replaceRequest is set, which keeps the original idempotency
        // key and cloud acceptance. A null deserialization falls back to the new request.
        var working = !replaceRequest && step?.RequestJson is { Length: > 0 } stored ? JsonSerializer.Deserialize<GenerationRequest>(stored) ?? request : request;
        if (!replaceRequest && step?.State == "succeeded") return ResultFromStep(working, step);
        var taskId = step?.TaskId;
        // With no task id on the step, the key lookup finds a task that was created before its id
        // reached the step.
        if (taskId is null && working.IdempotencyKey.Length > 0)
            taskId = store.TryFindTaskByIdempotencyKey(working.IdempotencyKey);
        if (!replaceRequest && taskId is not null)
        {
            var task = store.GetTask(taskId);
            // A missing step is replaced by a synthesized succeeded step, so the result can still
            // be rebuilt.
            if (task.State == "succeeded")
                return ResultFromStep(working, (step ?? new PipelineStep(runId, stage, targetId, "succeeded", taskId, Detail: label)) with { TaskId = taskId });
            // A confirmed failure is recorded with its task and is never resent automatically.
            if (task.State == "failed")
            {
                var reason = task.Error ?? "CLOUD_GENERATION_FAILED";
                store.SavePipelineStep(
                    runId,
                    stage,
                    targetId,
                    "failed",
                    taskId,
                    step?.AssetId,
                    label + "：原工作已確認失敗，不會自動重送。" + ErrorCatalog.Redact(task.Error ?? ""),
                    step?.RequestJson ?? JsonSerializer.Serialize(working),
                    reason,
                    PipelineActions.For(reason));
                return null;
            }
            // These states have an unknown end, so the run waits on the original task. Other
            // states, such as queued, fall through to GenerateAsync with the same request and key.
            if (task.State is "interrupted" or "dispatching" or "running" or "cancel_requested")
                try { return await generation.ResumeQueuedAsync(taskId, ProgressFor(runId, stage, targetId, label), token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { FailStep(runId, stage, targetId, label, working, taskId, error); return null; }
        }
        // The request is saved as pending before submission, so a crash leaves the exact request
        // and key on record.
        if (step?.RequestJson is null || replaceRequest)
        {
            if (consentItems is not null && !await ConsentAsync(stage, [working], consentItems, token)) throw new OperationCanceledException();
            // A cloud request without cloud data is prepared and accepted here. The accepted form
            // is what gets stored and sent.
            if (CloudProfiles.IsCloud(working.ProfileId) && working.Cloud is null) working = generation.AcceptCloud(generation.PrepareCloud(working));
            store.SavePipelineStep(runId, stage, targetId, "pending", taskId, null, label, JsonSerializer.Serialize(working));
        }
        store.SavePipelineStep(runId, stage, targetId, "running", taskId, step?.AssetId, label, JsonSerializer.Serialize(working));
        Progress?.Report(new PipelineStep(runId, stage, targetId, "running", taskId, Detail: label));
        try
        {
            var result = await generation.GenerateAsync(working, ProgressFor(runId, stage, targetId, label), token);
            // The task id is saved while the step is still running. Callers write the final state
            // after they check the assets.
            store.SavePipelineStep(runId, stage, targetId, "running", result.TaskId, step?.AssetId, label, JsonSerializer.Serialize(working));
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { FailStep(runId, stage, targetId, label, working, store.TryFindTaskByIdempotencyKey(working.IdempotencyKey) ?? taskId, error); return null; }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts each callback to the synchronization context captured when it was
    /// created.
    /// </summary>
    private IProgress<EngineProgress> ProgressFor(string runId, string stage, string targetId, string label) =>
        new Progress<EngineProgress>(p => Progress?.Report(new PipelineStep(runId, stage, targetId, "running", p.TaskId, Detail: label + "：" + p.Message)));

    /// <summary>
    /// Cloud steps ask the provider for their existing result. Local steps collect the task's
    /// assets, falling back to the step's own asset. For example, a ready sheet step with no task
    /// yields an empty task id and that one asset.
    /// </summary>
    private GenerationResult ResultFromStep(GenerationRequest request, PipelineStep step)
    {
        if (step.TaskId is not null && CloudProfiles.IsCloud(request.ProfileId)) return generation.CloudExistingResult(step.TaskId, request);
        var assets = step.TaskId is null ? [] : store.AssetsForTask(request.ProjectId, step.TaskId);
        var resultPath = step.TaskId is null ? null : store.PlanResultPath(step.TaskId, request.ProfileId);
        return new GenerationResult(step.TaskId ?? "", step.AssetId is not null && assets.Count == 0 ? [step.AssetId] : assets, resultPath);
    }

    /// <summary>
    /// The request JSON is saved with the failure, so a retry resends the same request and key. The
    /// asset id is cleared.
    /// </summary>
    private void FailStep(string runId, string stage, string targetId, string label, GenerationRequest request, string? taskId, Exception error)
    {
        var code = ErrorCatalog.CodeOf(error);
        var action = PipelineActions.For(code);
        var detail = label + "：" + ErrorCatalog.Redact(error.Message);
        store.SavePipelineStep(runId, stage, targetId, "failed", taskId, null, detail, JsonSerializer.Serialize(request), code, action);
        Progress?.Report(new PipelineStep(runId, stage, targetId, "failed", taskId, Detail: detail));
    }

    /// <summary>
    /// Runs the job and selects its last asset onto the shot only when the asset has the expected
    /// kind and, for audio, fits the shot.
    /// </summary>
    private async Task SelectStepAsync(string runId, string stage, Shot shot, GenerationRequest request, string expected, string label, CancellationToken token, bool replaceRequest = false)
    {
        var result = await RunStepAsync(runId, stage, shot.Id, label, request, null, token, replaceRequest);
        if (result is null) return;
        if (result.AssetIds.Count == 0) { store.SavePipelineStep(runId, stage, shot.Id, "failed", result.TaskId, null, label + "：沒有產生素材。", errorCode: "OUTPUT_MISSING", errorAction: "query"); return; }
        var assetId = result.AssetIds[^1];
        // Single throws when the asset is missing from the project, and that exception blocks the
        // stage in ContinueAsync.
        var asset = store.ListAssets(request.ProjectId).Single(a => a.Id == assetId);
        if (asset.Kind != expected)
        {
            store.SavePipelineStep(runId, stage, shot.Id, "failed", result.TaskId, assetId, label + "：產生的素材不是" + expected + "，不會選用。", errorCode: "OUTPUT_INVALID", errorAction: "edit");
            return;
        }
        // There is a 0.05 s tolerance. For example, a 4000 ms shot accepts up to 4.05 s, so 4.1 s
        // of audio is rejected. The check runs only when probing is available.
        if (expected == "audio" && store.MediaProbePath is not null && store.ProbeMedia(asset.Path).DurationSeconds > shot.DurationMs / 1000.0 + 0.05)
        {
            store.SavePipelineStep(runId, stage, shot.Id, "failed", result.TaskId, assetId, label + $"：配音長度超過這一鏡 {shot.DurationMs / 1000.0:0.#} 秒，未選用以免截掉台詞。可加長這一鏡或縮短台詞後重做。", errorCode: "AUDIO_TOO_LONG", errorAction: "edit");
            return;
        }
        store.AssignAssetToShot(shot.Id, assetId);
        store.SavePipelineStep(runId, stage, shot.Id, "succeeded", result.TaskId, assetId, label + "：已完成並選用。");
        Progress?.Report(new PipelineStep(runId, stage, shot.Id, "succeeded", result.TaskId, assetId, label + "：已完成並選用。"));
    }

    /// <summary>
    /// Refused only while the run is running. Paused, blocked and finished runs can redo a single
    /// shot with a fresh request.
    /// </summary>
    public async Task RedoShotImageAsync(string runId, string shotId, CancellationToken token = default)
    {
        var run = store.GetPipelineRun(runId);
        if (run.State == "running") throw new StudioException("PIPELINE_STATE_CONFLICT", "製作正在進行中，請先暫停再重做這一鏡。");
        var shot = store.ListShots(run.EpisodeId).SingleOrDefault(s => s.Id == shotId)
            ?? throw new StudioException("INPUT_INVALID", "找不到這一鏡。");
        var built = await ShotImageBatch.BuildAsync(store, generation, run.ProjectId, run.EpisodeId, [shot], token);
        var item = built.Single();
        // Problem text mentioning character sheets maps to CHARACTER_SHEET_REQUIRED. Any other
        // problem maps to ENGINE_UNAVAILABLE.
        if (!item.Ready)
            throw new StudioException(item.Problem is not null && item.Problem.Contains("定妝", StringComparison.Ordinal) ? "CHARACTER_SHEET_REQUIRED" : "ENGINE_UNAVAILABLE", item.Problem ?? "這一鏡無法重做。");
        if (!await ConsentAsync(ShotImages, [item.Request], [item.ConsentItem], token)) throw new OperationCanceledException();
        await SelectStepAsync(runId, ShotImages, item.Shot, item.Request, "image", $"鏡 {item.Shot.Number}：畫面", token, replaceRequest: true);
    }

    /// <summary>
    /// Only the first request's profile decides. Local profiles return true without asking, and
    /// cloud batches go to ConfirmCloud with the provider, operation and fingerprint.
    /// </summary>
    private async Task<bool> ConsentAsync(string stage, IReadOnlyList<GenerationRequest> requests, IReadOnlyList<string> items, CancellationToken token)
    {
        if (requests.Count == 0 || !CloudProfiles.IsCloud(requests[0].ProfileId)) return true;
        var prepared = generation.PrepareCloud(requests[0]);
        var (provider, operation) = CloudProfiles.Parse(prepared.ProfileId);
        if (ConfirmCloud is null) throw new StudioException("CLOUD_CONSENT_REQUIRED", "雲端生成需要先確認傳送內容與可能費用。");
        // A missing fingerprint is passed as an empty string.
        return await ConfirmCloud(new CloudBatch(provider, operation, prepared.ProfileFingerprint ?? "", stage, items), token);
    }
}
