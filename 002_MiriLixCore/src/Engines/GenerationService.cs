/*
 * Builds generation requests for storyboard shots and runs them, either by handing cloud profile
 * ids to the cloud service or by starting a local engine process. The form methods fill field
 * defaults from the shot, the project settings and any bound character or scene references. The
 * request builders turn those defaults into a GenerationRequest, and GenerateAsync then validates
 * it, records it as a task, waits its turn in a process-wide single-slot queue and re-verifies
 * everything before it runs. The run happens under a machine GPU lease, either as a Python worker
 * that reads a job file or as a local HTTP server (Ollama or ComfyUI) on a free loopback port.
 * Outputs are imported as assets, and the attempt is recorded as finished only after the owned
 * process is confirmed stopped. ResumeQueuedAsync and RetryAsync rebuild a request from a stored
 * task snapshot.
 */
namespace MiriLix.Core.Engines;

using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiriLix.Core.Bootstrap;
using MiriLix.Core.Cloud;

/// <summary>
/// Holds only the injected services; the static Queue below is shared by every instance in the
/// process.
/// </summary>
public sealed class GenerationService
{
    private StudioStore store;
    private BootstrapService bootstrap;
    /// <summary>
    /// May be null; every cloud path goes through RequiredCloud, which then throws CLOUD_DISABLED.
    /// </summary>
    private CloudGenerationService? cloud;
    public GenerationService(StudioStore store, BootstrapService bootstrap, CloudGenerationService? cloud = null)
    {
        this.store = store; this.bootstrap = bootstrap; this.cloud = cloud;
    }
    /// <summary>
    /// When the cloud service is enabled, only cloud capabilities are returned and local profiles
    /// are not listed at all; otherwise each verified local profile is reported as available.
    /// </summary>
    public async Task<IReadOnlyList<EngineCapability>> CapabilitiesAsync(CancellationToken token = default)
    {
        if (cloud?.Enabled == true) return cloud.Capabilities();
        var profiles = await bootstrap.GetVerifiedEngineProfilesAsync(token);
        return profiles.Select(p => new EngineCapability(p.Id, p.Name, p.Operation, true, "材料與簽章驗證通過。")).ToArray();
    }
    /// <summary>
    /// Cloud ids return a form without touching bootstrap; local ids must match exactly one
    /// verified profile, or ENGINE_UNAVAILABLE is thrown.
    /// </summary>
    public async Task<EngineForm> GetInputFormAsync(string profileId, CancellationToken token = default)
    {
        if (CloudProfiles.IsCloud(profileId)) return CloudProfiles.Form(profileId);
        var profiles = await bootstrap.GetVerifiedEngineProfilesAsync(token);
        var profile = profiles.SingleOrDefault(p => p.Id == profileId) ?? throw new StudioException("ENGINE_UNAVAILABLE", "此模型方案不可用。");
        return EngineForms.For(profile);
    }
    /// <summary>
    /// Same form as GetInputFormAsync, but defaults are prefilled from this shot so the UI and
    /// ShotRequestFromDefaultsAsync start from shot-specific values.
    /// </summary>
    public async Task<EngineForm> GetShotInputFormAsync(string profileId, string projectId, string episodeId, string shotId, CancellationToken token = default)
    {
        if (CloudProfiles.IsCloud(profileId))
        {
            var form = CloudProfiles.Form(profileId);
            // Single throws if the shot id is not in this episode.
            var preview = store.ListShots(episodeId).Single(s => s.Id == shotId);
            if (form.Parameters["text"] is JsonObject textField) textField["default"] = preview.Dialogue;
            if (form.Parameters["prompt"] is JsonObject promptField)
                promptField["default"] = ConsistencyLock.ShotPrompt(preview, store.GetProjectSettings(projectId), promptField["max_length"]?.GetValue<int>() ?? 4000);
            if (form.Parameters["seconds"] is JsonObject secondsField && secondsField["enum"] is JsonArray durations)
            {
                // Picks the shortest allowed duration that covers the shot, or else the longest
                // one. With an enum of [15,5,10] and DurationMs 7200, the sorted list is 5,10,15;
                // 5000 < 7200 and 10000 ≥ 7200, so the default is 10. With DurationMs 20000, no
                // option covers it and 15 is used.
                var options = durations.Select(v => v!.GetValue<int>()).Order().ToArray();
                secondsField["default"] = options.FirstOrDefault(s => s * 1000 >= preview.DurationMs, options.Last());
            }
            if (form.Parameters["aspect"] is JsonObject aspectField && aspectField["enum"] is JsonArray aspects)
            {
                // The project aspect becomes the default only if it is one of the allowed values;
                // otherwise the form's own default is left alone.
                var preferred = store.GetProjectSettings(projectId).Aspect;
                if (aspects.Any(a => a?.ToString() == preferred)) aspectField["default"] = preferred;
            }
            return form;
        }
        var profiles = await bootstrap.GetVerifiedEngineProfilesAsync(token);
        var profile = profiles.SingleOrDefault(p => p.Id == profileId) ?? throw new StudioException("ENGINE_UNAVAILABLE", "此模型方案不可用。");
        var shot = store.ListShots(episodeId).Single(s => s.Id == shotId);
        // A throwaway request with empty parameters and the idempotency key "form"; it is never
        // submitted and only lets Capture resolve the shot's bound references.
        var request = new GenerationRequest(projectId, episodeId, shotId, shot.RevisionId, profileId, new JsonObject(), [], "form");
        var references = GenerationReferences.Capture(store, request);
        var uiForm = EngineForms.For(profile);
        if (profile.Definition.Engine == "comfyui")
        {
            var descriptor = JsonNode.Parse(File.ReadAllText(profile.File("descriptor")))!;
            var hasImageInput = uiForm.Inputs.Values.Any(kind => kind == "image");
            // Rejects a workflow that would silently drop bound references: the shot has a scene
            // or characters, yet the form takes no image input and no descriptor parameter is
            // sourced from shot.context.
            if ((references.Scene != null || references.Characters.Count > 0) && !hasImageInput &&
                descriptor["parameters"] is JsonObject fields &&
                !fields.Any(p => p.Value?["source"]?.ToString() == "shot.context"))
                throw new StudioException("REFERENCE_UNSUPPORTED", "此工作流不支援鏡頭已綁定的角色／場景描述。");
            foreach (var field in uiForm.Parameters)
            {
                // The descriptor's per-parameter "source" decides which shot text fills each
                // field; fields with no known source keep their form default.
                var source = descriptor["parameters"]?[field.Key]?["source"]?.ToString();
                if (source == "shot.visual") field.Value["default"] = shot.Visual;
                else if (source == "shot.dialogue") field.Value["default"] = shot.Dialogue;
                else if (source == "shot.context") field.Value["default"] = string.Join("\n", new[] { shot.Visual }.Concat(
                    references.Characters.Concat(references.Scene == null ? Array.Empty<ReferenceRevision>() : [references.Scene])
                        .Select(r => $"{r.Kind} {r.Name}（版本 {r.Revision}）：{r.Description}")));
            }
        }
        else if (profile.Definition.Engine == "cosyvoice")
        {
            uiForm.Parameters["text"]["default"] = shot.Dialogue;
            // Runs Apply with no parameters, inputs, project id or settings only to see what
            // values the references produce; only keys that are already form fields get a default.
            // DeepClone is needed because a JsonNode can belong to only one parent.
            foreach (var input in GenerationReferences.Apply(profile, references, new JsonObject(), [], null, null))
                if (uiForm.Parameters[input.Key] != null) uiForm.Parameters[input.Key]["default"] = input.Value?.DeepClone();
        }
        return uiForm;
    }
    /// <summary>
    /// Turns the shot form's defaults into a request. A field without a default falls back to the
    /// shot visual for prompt fields or to the dialogue for text fields; any other field throws.
    /// </summary>
    public async Task<GenerationRequest> ShotRequestFromDefaultsAsync(string profileId, string projectId, string episodeId,
        string shotId, CancellationToken token = default)
    {
        var form = await GetShotInputFormAsync(profileId, projectId, episodeId, shotId, token);
        var shot = store.ListShots(episodeId).Single(s => s.Id == shotId);
        var parameters = new JsonObject();
        foreach (var field in form.Parameters)
        {
            var spec = field.Value as JsonObject ?? throw new InvalidDataException("生成欄位格式錯誤。");
            var value = spec["default"]?.DeepClone();
            value ??= field.Key switch
            {
                "prompt" or "positive_prompt" => JsonValue.Create(shot.Visual),
                "text" or "script" => JsonValue.Create(shot.Dialogue),
                _ => throw new StudioException("INPUT_INVALID", "此方案缺少可自動填入的預設值：" + field.Key)
            };
            parameters[field.Key] = value;
        }
        // Checked after the parameter loop, so a missing default is reported before a required
        // asset input. This path attaches no assets, so any form input makes it unusable.
        if (form.Inputs.Count > 0) throw new StudioException("INPUT_INVALID", "此方案需要已核可素材，不能用鏡頭畫面描述一次產生。");
        // A fresh idempotency key on each call, so two calls produce two separate tasks.
        return new GenerationRequest(projectId, episodeId, shotId, shot.RevisionId, profileId, parameters, [], Guid.NewGuid().ToString("N"));
    }
    public async Task<GenerationRequest> ShotImageRequestAsync(string profileId, string projectId, string episodeId, string shotId, CancellationToken token = default)
    {
        // Only image.compose profiles take bound reference images; any other operation falls back
        // to the plain default-based request.
        if (await OperationAsync(profileId, token) != "image.compose")
            return await ShotRequestFromDefaultsAsync(profileId, projectId, episodeId, shotId, token);

        var shot = store.ListShots(episodeId).Single(s => s.Id == shotId);
        // Each reference carries the input role it needs, the EngineInput to attach and a legend
        // line describing it.
        var references = ShotComposition.References(store, shot, projectId);
        if (references.Count == 0) throw new StudioException("CHARACTER_SHEET_REQUIRED", "這一鏡沒有綁定任何已核可的角色定妝圖或場景圖。請先完成角色定妝。");
        var settings = store.GetProjectSettings(projectId);
        var form = await GetShotInputFormAsync(profileId, projectId, episodeId, shotId, token);
        var parameters = new JsonObject();
        foreach (var field in form.Parameters)
        {
            var spec = field.Value as JsonObject ?? throw new StudioException("PROFILE_INVALID", "生成欄位格式錯誤。");
            // Prompt, legend and seed are always derived; every other field must have a form
            // default or INPUT_INVALID is thrown.
            parameters[field.Key] = field.Key switch
            {
                "prompt" or "positive_prompt" => JsonValue.Create(ComposePrompt(shot, settings, references, spec, form)),
                "reference_legend" => JsonValue.Create(string.Join("\n", references.Select(r => r.Line))),
                "seed" => JsonValue.Create(ConsistencyLock.Seed(projectId, settings)),
                _ => spec["default"]?.DeepClone() is { } fallback ? fallback :
                    throw new StudioException("INPUT_INVALID", "此方案缺少可自動填入的預設值：" + field.Key)
            };
        }
        // Every reference role must exist as an input slot on the form; the message reports the
        // slot count against the reference count.
        var unsupported = references.Where(r => !form.Inputs.ContainsKey(r.Role)).ToArray();
        if (unsupported.Length > 0) throw new StudioException("REFERENCE_UNSUPPORTED",
            $"此生成方案最多接受 {form.Inputs.Count} 張參考圖，這一鏡需要 {references.Count} 張。請減少角色或改用支援更多參考圖的方案。");
        return new GenerationRequest(projectId, episodeId, shotId, shot.RevisionId, profileId, parameters,
            references.Select(r => r.Input).ToArray(), Guid.NewGuid().ToString("N"));
    }
    /// <summary>
    /// Appends the reference legend to the prompt only when the form has no separate
    /// reference_legend field and the combined text still fits. For example, with max 4000, a
    /// 3900-character prompt and a 150-character legend give 4050, so the prompt is returned
    /// without the legend.
    /// </summary>
    private static string ComposePrompt(Shot shot, ProjectSettings settings,
        IReadOnlyList<(string Role, EngineInput Input, string Line)> references, JsonObject definition, EngineForm form)
    {
        var maximum = definition["max_length"]?.GetValue<int>() ?? 4000;
        var prompt = ConsistencyLock.ShotPrompt(shot, settings, maximum);
        if (form.Parameters.ContainsKey("reference_legend") || references.Count == 0) return prompt;
        var legend = "\n" + string.Join("\n", references.Select(r => r.Line));
        return prompt.Length + legend.Length <= maximum ? prompt + legend : prompt;
    }
    /// <summary>
    /// Builds an image-to-video request from the image selected for the shot's current revision; an
    /// older revision's selection does not count.
    /// </summary>
    public async Task<GenerationRequest> ShotVideoRequestAsync(string profileId, string projectId, string episodeId, string shotId, CancellationToken token = default)
    {
        var shot = store.ListShots(episodeId).Single(s => s.Id == shotId);
        var selected = store.ListSelections(shotId).FirstOrDefault(s => s.Stage == "image" && s.RevisionId == shot.RevisionId)
            ?? throw new StudioException("SELECTION_REQUIRED", "這一鏡還沒有選用畫面，無法產生影片。請先完成這一鏡的生圖。");
        // The selected asset must still exist in the project and be approved, and it is verified
        // on disk before any form work.
        var asset = store.ListAssets(projectId).SingleOrDefault(a => a.Id == selected.AssetId && a.Approved)
            ?? throw new StudioException("INPUT_INVALID", "這一鏡選用的畫面已不可用，請重新選用或重產。");
        store.VerifyAsset(asset);
        var form = await GetShotInputFormAsync(profileId, projectId, episodeId, shotId, token);
        var parameters = new JsonObject();
        foreach (var field in form.Parameters)
        {
            var spec = field.Value as JsonObject ?? throw new StudioException("PROFILE_INVALID", "生成欄位格式錯誤。");
            parameters[field.Key] = field.Key switch
            {
                "prompt" or "positive_prompt" => JsonValue.Create(ConsistencyLock.ShotPrompt(shot, store.GetProjectSettings(projectId), spec["max_length"]?.GetValue<int>() ?? 4000)),
                _ => spec["default"]?.DeepClone() ?? throw new StudioException("INPUT_INVALID", "此方案缺少可自動填入的預設值：" + field.Key)
            };
        }
        // Only an input slot named exactly "image" is accepted for the frame.
        var imageRole = form.Inputs.Keys.FirstOrDefault(role => role == "image")
            ?? throw new StudioException("REFERENCE_UNSUPPORTED", "此影片方案不是以圖片為輸入，無法用這一鏡的畫面生成。");
        return new GenerationRequest(projectId, episodeId, shotId, shot.RevisionId, profileId, parameters,
            [new EngineInput(imageRole, asset.Id, asset.Sha256)], Guid.NewGuid().ToString("N"));
    }
    /// <summary>
    /// Resolves a profile's operation name without building a form; cloud ids are parsed directly.
    /// </summary>
    private async Task<string> OperationAsync(string profileId, CancellationToken token)
    {
        if (CloudProfiles.IsCloud(profileId)) return CloudProfiles.Parse(profileId).Operation;
        var profiles = await bootstrap.GetVerifiedEngineProfilesAsync(token);
        return (profiles.SingleOrDefault(p => p.Id == profileId) ?? throw new StudioException("ENGINE_UNAVAILABLE", "此模型方案不可用。")).Operation;
    }
    /// <summary>
    /// Cloud tasks are resumed by the cloud service. A local task must still be queued, and the
    /// stored snapshot, including its original idempotency key, is replayed.
    /// </summary>
    public Task<GenerationResult> ResumeQueuedAsync(string taskId, IProgress<EngineProgress>? progress = null, CancellationToken token = default)
    {
        if (IsCloudTask(taskId)) return RequiredCloud().ResumeAsync(taskId, progress, token);
        if (store.GetTask(taskId).State != "queued")
            throw new StudioException("TASK_STATE_CONFLICT", "僅可接續尚未提交的排隊工作。");
        var request = JsonSerializer.Deserialize<GenerationRequest>(store.GetTaskInput(taskId)) ??
            throw new StudioException("RECOVERY_INVALID", "工作快照無效。");
        return GenerateAsync(request, progress, token);
    }
    /// <summary>
    /// Only a failed local task is retried. Cloud tasks are refused because a retry would need a
    /// fresh cost confirmation.
    /// </summary>
    public Task<GenerationResult> RetryAsync(string taskId, IProgress<EngineProgress>? progress = null,
        CancellationToken token = default)
    {
        if (IsCloudTask(taskId))
            throw new StudioException("CLOUD_CONSENT_REQUIRED", "雲端重做請從 AI 創作建立新工作並重新確認費用；若中斷請使用接續／查詢。");
        if (store.GetTask(taskId).State != "failed")
            throw new StudioException("RECONCILE_REQUIRED", "僅可重試已確認停止的失敗工作。");
        var request = JsonSerializer.Deserialize<GenerationRequest>(store.GetTaskInput(taskId)) ??
            throw new StudioException("RECOVERY_INVALID", "工作快照無效。");
        // A new idempotency key creates a new task; the old key would reach the failed/cancelled
        // branch in GenerateAsync and be refused.
        return GenerateAsync(request with { IdempotencyKey = Guid.NewGuid().ToString("N") }, progress, token);
    }
    /// <summary>
    /// A snapshot that deserializes to null is treated as a local task.
    /// </summary>
    public bool IsCloudTask(string taskId) =>
        CloudProfiles.IsCloud(JsonSerializer.Deserialize<GenerationRequest>(store.GetTaskInput(taskId))?.ProfileId ?? "");
    private CloudGenerationService RequiredCloud() => cloud ?? throw new StudioException("CLOUD_DISABLED", "尚未配置雲端服務。");
    public GenerationRequest PrepareCloud(GenerationRequest request) => RequiredCloud().Prepare(request);
    public GenerationRequest AcceptCloud(GenerationRequest request) => RequiredCloud().Accept(request);
    public GenerationResult? CloudExistingResult(string taskId, GenerationRequest request)
        => RequiredCloud().ExistingResult(taskId, request);
    public void ReconcileInterrupted() => MachineGpuLease.Reconcile(store);
    /// <summary>
    /// One local generation runs at a time across every instance in this process; the machine GPU
    /// lease covers other processes.
    /// </summary>
    private static readonly SemaphoreSlim Queue = new(1, 1);
    /// <summary>
    /// Handed out by EnterQueueAsync; disposing it gives the single queue slot back.
    /// </summary>
    private sealed class QueueTurn : IDisposable
    {
        public void Dispose() => Queue.Release();
    }
    /// <summary>
    /// Runs a request to completion and returns its task id, imported asset ids and any storyboard
    /// text. Checks run before the task is recorded and again after the queue wait, and the attempt
    /// is closed only once the engine process is known to be stopped.
    /// </summary>
    public async Task<GenerationResult> GenerateAsync(GenerationRequest request,
        IProgress<EngineProgress>? progress = null, CancellationToken token = default)
    {
        if (CloudProfiles.IsCloud(request.ProfileId))
            return await RequiredCloud().GenerateAsync(request, progress, token);
        // Works on private copies so the with-expressions and Apply/Normalize below never touch
        // the caller's JsonObject or array.
        request = request with { Parameters = (JsonObject)request.Parameters.DeepClone(), Inputs = request.Inputs.ToArray() };
        var profiles = await bootstrap.GetVerifiedEngineProfilesAsync(token);
        var profile = profiles.SingleOrDefault(p => p.Id == request.ProfileId) ??
            throw new StudioException("ENGINE_UNAVAILABLE", "尚無可信且通過 Windows/GPU 驗證的模型方案。");
        var liveReferences = GenerationReferences.Capture(store, request);
        // A replayed snapshot must still match the live character/scene revisions; a new request
        // has no snapshot and adopts the live one.
        if (request.References != null) GenerationReferences.VerifySnapshot(request.References, liveReferences);
        request = request with { References = liveReferences,
            Parameters = GenerationReferences.Apply(profile, liveReferences, request.Parameters, request.Inputs, request.ProjectId, store.GetProjectSettings(request.ProjectId)) };
        var fingerprint = profile.Fingerprint;
        // Replays from an older profile version are refused instead of being run on changed model
        // material.
        if (request.ProfileFingerprint != null && request.ProfileFingerprint != fingerprint)
            throw new StudioException("STALE_PROFILE", "生成方案與原任務鎖定版本不同，請建立新工作。");
        // Parameters are normalized after references are applied, and the fingerprint is stored so
        // the snapshot locks this profile version.
        request = request with { Parameters = EngineForms.Normalize(profile, request.Parameters), ProfileFingerprint = fingerprint };
        if (!store.ListEpisodes(request.ProjectId).Any(e => e.Id == request.EpisodeId))
            throw new StudioException("INPUT_INVALID", "專案與集數不符。");
        // Requests without a shot skip the revision check; shot requests must name the shot's
        // current revision.
        if (request.ShotId != null && !store.ListShots(request.EpisodeId)
            .Any(s => s.Id == request.ShotId && s.RevisionId == request.ShotRevisionId))
            throw new StudioException("STALE_INPUT", "分鏡版本已變更。");
        var assets = store.ListAssets(request.ProjectId).ToDictionary(a => a.Id);
        Dictionary<string, string> inputPaths = [];
        foreach (var input in request.Inputs)
        {
            // Each input must name an approved asset whose hash still matches, and each role may
            // appear only once because TryAdd fails on a duplicate role.
            if (!assets.TryGetValue(input.AssetId, out var asset) || !asset.Approved ||
                asset.Sha256 != input.Sha256 || !inputPaths.TryAdd(input.Role, asset.Path))
            throw new StudioException("INPUT_INVALID", "輸入素材、版本或核可狀態不符。");
            store.VerifyAsset(asset);
        }
        if (profile.Operation == "script.plan" && request.Inputs.Count > 0)
            throw new StudioException("REFERENCE_UNSUPPORTED",
                "本機文字模型無法讀取參考圖。請改用雲端自動準備，或先移除參考圖，之後在角色定妝步驟指定這些圖片。");
        // Every local operation except script.plan produces media, which needs the probe tool.
        if (profile.Operation != "script.plan" && store.MediaProbePath == null)
            throw new StudioException("MEDIA_PROBE_UNAVAILABLE", "請先準備媒體驗證元件。");
        var snapshot = JsonSerializer.Serialize(request);
        // Caps the serialized snapshot at 1,048,576 characters.
        if (snapshot.Length > 1024 * 1024)
            throw new StudioException("INPUT_INVALID", "生成請求超過大小限制。");
        // Given the idempotency key, the task may already exist, so its state decides what
        // happens: succeeded returns the stored result, in-flight or interrupted states need
        // reconciliation first, finished failures refuse reuse, and only queued continues.
        var task = store.CreateTask(request.ProjectId, profile.Operation, snapshot, request.IdempotencyKey);
        var current = store.GetTask(task);
        if (current.State == "succeeded")
        {
            return new GenerationResult(task, store.AssetsForTask(request.ProjectId, task), store.PlanResultPath(task, request.ProfileId));
        }
        if (current.State is "interrupted" or "dispatching" or "running" or "cancel_requested")
            throw new StudioException("RECONCILE_REQUIRED", "本機工作尚未確認停止，不會重複提交。請先查詢原工作。");
        if (current.State is "failed" or "cancelled")
            throw new StudioException("TASK_STATE_CONFLICT", "這個工作已結束。要再生成請明確重試；不會沿用同一個識別重送。");
        progress?.Report(new EngineProgress(task, "queued", null, "正在等候本機引擎。"));
        // Holds the queue slot until the method returns; if cancelled while waiting,
        // EnterQueueAsync marks the task cancel-requested.
        using var _ = await EnterQueueAsync(task, token);
        // Profiles, references and assets may have changed during the wait, so all of them are
        // checked again against the locked snapshot.
        profiles = await bootstrap.GetVerifiedEngineProfilesAsync(token);
        profile = profiles.SingleOrDefault(p => p.Id == request.ProfileId) ??
            throw new StudioException("ENGINE_UNAVAILABLE", "排隊期間模型材料已改變，請重新準備。");
        GenerationReferences.VerifySnapshot(request.References, GenerationReferences.Capture(store, request));
        if (profile.Fingerprint != request.ProfileFingerprint)
            throw new StudioException("STALE_PROFILE", "排隊期間模型方案已改變。原工作不會改用其他版本。 ");
        foreach (var input in request.Inputs)
        {
            var asset = store.ListAssets(request.ProjectId).Single(a => a.Id == input.AssetId);
            if (!asset.Approved || asset.Sha256 != input.Sha256)
                throw new StudioException("STALE_INPUT", "排隊期間素材核可狀態已改變。");
            store.VerifyAsset(asset);
        }
        // Another path may have cancelled or claimed the task during the wait; only a task that is
        // still queued is submitted.
        if (store.ListTasks(request.ProjectId).Single(t => t.Id == task).State != "queued")
            throw new StudioException("TASK_ALREADY_SUBMITTED", "任務已處理或需恢復，不會重複提交。");
        // The machine-wide lease is taken first, then the store's GPU fence, which BeginAttempt
        // records and which is released directly if no attempt is begun.
        using var machine = MachineGpuLease.Acquire();
        var fence = store.AcquireGpu(task);
        TaskAttempt? attempt = null;
        OwnedWindowsProcess? process = null;
        // stopped means the owned process is confirmed ended; finalized means the attempt outcome
        // has been recorded. The catch block relies on both.
        var stopped = false;
        var finalized = false;
        try
        {
            attempt = store.BeginAttempt(task, fence, profile.Definition.Engine, snapshot);
            // The per-attempt job name is recorded in the lease so a later reconcile can find and
            // stop the owned process.
            var jobName = @"Global\MiriLixStudio.Engine." + attempt.Id;
            machine.Record(new GpuOwner(store.DataDirectory, task, attempt.Id, jobName));
            var stage = Path.Combine(store.DataDirectory, "attempts", attempt.Id);
            Directory.CreateDirectory(stage);
            // The session id is ComfyUI's client id and the Ollama receipt key.
            var session = Guid.NewGuid().ToString("N");
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Polls the store so a cancel requested elsewhere cancels this run; it is shut down
            // and awaited in the inner finally.
            var cancellationMonitor = MonitorCancellationAsync(task, cancel);
            IReadOnlyList<EngineOutput> outputs = Array.Empty<EngineOutput>();
            string? storyboard = null;
            try
            {
            progress?.Report(new EngineProgress(task, "starting", null, "正在啟動本機引擎。"));
            var engine = profile.Definition.Engine;
            // cosyvoice and latentsync run as a one-shot Python worker that reads job.json and
            // reports outputs itself.
            if (engine is "cosyvoice" or "latentsync")
            {
                var job = PythonModelEngine.BuildJob(profile, request, attempt, stage, inputPaths);
                var jobPath = Path.Combine(stage, "job.json");
                await File.WriteAllTextAsync(jobPath, job.ToJsonString(), cancel.Token);
                process = OwnedWindowsProcess.Start(profile.File("python"),
                    [profile.File("worker"), "--job", jobPath],
                    Path.GetDirectoryName(profile.File("worker"))!, jobName, OfflineEnvironment(stage));
                store.RecordProcess(task, process.Id, process.Started);
                store.RecordReceipt(attempt.Id, process.Id.ToString(), JsonSerializer.Serialize(
                    new { process.Id, process.Started, jobName }));
                // Standard error is drained in parallel so a full pipe cannot stall the worker
                // while ReadAsync consumes its output.
                var diagnostics = DrainAsync(process.Error, cancel.Token);
                outputs = await PythonModelEngine.ReadAsync(process, attempt, stage, progress, cancel.Token);
                await diagnostics;
            }
            else
            {
                // The port is only free at the moment it is chosen; WaitReadyAsync checks that
                // this process owns it before probing.
                var port = UnusedPort();
                var endpoint = new Uri($"http://127.0.0.1:{port}/");
                var env = OfflineEnvironment(stage);
                string executable, workingDirectory;
                IReadOnlyList<string> arguments;
                if (engine == "ollama")
                {
                    executable = profile.File("executable");
                    workingDirectory = Path.GetDirectoryName(executable)!;
                    arguments = ["serve"];
                    // Binds Ollama to the chosen loopback port and the profile's model folder,
                    // unloads the model after use and keeps at most one loaded.
                    env["OLLAMA_HOST"] = $"127.0.0.1:{port}";
                    env["OLLAMA_NO_CLOUD"] = "1";
                    env["OLLAMA_MODELS"] = ModelRoot(profile.File("model_manifest"));
                    env["OLLAMA_KEEP_ALIVE"] = "0";
                    env["OLLAMA_MAX_LOADED_MODELS"] = "1";
                }
                else
                {
                    executable = profile.File("python");
                    workingDirectory = Path.GetDirectoryName(profile.File("entrypoint"))!;
                    var inputRoot = Path.Combine(stage, "inputs");
                    Directory.CreateDirectory(inputRoot);
                    Dictionary<string, string> stagedNames = [];
                    foreach (var input in inputPaths)
                    {
                        // Each input is copied under a random name into the attempt's input folder
                        // without overwriting, and inputPaths is swapped to these names relative
                        // to --input-directory.
                        var leaf = Guid.NewGuid().ToString("N") + Path.GetExtension(input.Value);
                        File.Copy(input.Value, Path.Combine(inputRoot, leaf), false);
                        stagedNames[input.Key] = leaf;
                    }
                    inputPaths = stagedNames;
                    arguments = [profile.File("entrypoint"), "--listen", "127.0.0.1", "--port", port.ToString(),
                        "--disable-auto-launch", "--input-directory", inputRoot,
                        "--output-directory", Path.Combine(stage, "comfy-output"), "--temp-directory", Path.Combine(stage, "comfy-temp"),
                        "--extra-model-paths-config", profile.File("model_paths")];
                }
                process = OwnedWindowsProcess.Start(executable, arguments, workingDirectory, jobName, env);
                store.RecordProcess(task, process.Id, process.Started);
                // Both pipes are drained for the server's lifetime so its logging cannot block it.
                var drainOut = DrainAsync(process.Output, cancel.Token);
                var drainErr = DrainAsync(process.Error, cancel.Token);
                using var http = new EngineHttp(endpoint);
                await WaitReadyAsync(http, engine, process, cancel.Token);
                if (engine == "ollama")
                {
                    var ollama = new OllamaEngine(http);
                    await ollama.ValidateAsync(profile, cancel.Token);
                    store.RecordReceipt(attempt.Id, session, JsonSerializer.Serialize(new { session, jobName, endpoint = endpoint.ToString() }));
                    progress?.Report(new EngineProgress(task, "inference", null, "本機模型正在生成，請稍候。"));
                    storyboard = await ollama.GenerateAsync(profile, request.Parameters, stage, cancel.Token);
                }
                else
                {
                    var comfy = new ComfyEngine(http);
                    var promptObject = await comfy.PrepareAsync(profile, request.Parameters, inputPaths, cancel.Token);
                    string promptId;
                    // If submission throws, the server may still have accepted the prompt, so the
                    // attempt is marked as unknown before rethrowing.
                    try { promptId = await comfy.SubmitAsync(promptObject, attempt.Id, session, cancel.Token); }
                    catch { store.MarkSubmissionUnknown(attempt.Id); throw; }
                    store.RecordReceipt(attempt.Id, promptId, JsonSerializer.Serialize(
                        new { promptId, client = session, jobName, endpoint = endpoint.ToString() }));
                    progress?.Report(new EngineProgress(task, "inference", null, "本機模型正在生成，請稍候。"));
                    JsonObject? terminal = null;
                    // Polls every 500 ms until ComfyUI reports a terminal result, failing early on
                    // cancellation or if the server exits.
                    while (terminal == null)
                    {
                        cancel.Token.ThrowIfCancellationRequested();
                        if (process.HasExited) throw new StudioException("ENGINE_CRASH", "ComfyUI 提前結束。");
                        terminal = await comfy.QueryAsync(attempt.Id, session, promptId, cancel.Token);
                        if (terminal == null) await Task.Delay(500, cancel.Token);
                    }
                    outputs = await comfy.CollectAsync(profile, terminal, stage, cancel.Token);
                }
                // The server is stopped before outputs are imported, and stopped is set so neither
                // the next line nor the catch stops it again.
                await process.StopAsync();
                stopped = true;
                await Task.WhenAll(drainOut, drainErr);
            }
            // Only the Python worker path reaches here with stopped still false.
            if (!stopped) { await process.StopAsync(); stopped = true; }
            // The linked token also trips on a store-side cancel from the monitor, so a cancel
            // that arrives during the run blocks the import.
            cancel.Token.ThrowIfCancellationRequested();
            var assetIds = new List<string>();
            foreach (var output in outputs)
            {
                token.ThrowIfCancellationRequested();
                assetIds.Add(store.ImportGeneratedAsset(request.ProjectId, output.Path, task).Id);
            }
            // Success is recorded only after the process stop is confirmed, with the storyboard
            // kept in the receipt.
            store.CompleteAttemptAfterConfirmedStop(attempt.Id, true, assetIds,
                JsonSerializer.Serialize(new { ownedProcessStopped = true, storyboard }));
            finalized = true;
            machine.ConfirmStopped();
            progress?.Report(new EngineProgress(task, "succeeded", 100, "本機生成已完成，請預覽並核可素材。"));
            return new GenerationResult(task, assetIds, storyboard);
            }
            finally
            {
                // Ends the monitor loop and waits for it, so no polling outlives this run.
                cancel.Cancel();
                await cancellationMonitor;
            }
        }
        catch (Exception failure)
        {
            // If stopping fails, the process may still be running, so the attempt is marked as
            // unknown and left unfinished for reconciliation.
            if (process != null && !stopped)
            {
                try { await process.StopAsync(); stopped = true; }
                catch { if (attempt != null) store.MarkSubmissionUnknown(attempt.Id); }
            }
            // No process was started, so there is nothing to stop.
            if (process == null) stopped = true;
            if (stopped && !finalized && attempt != null)
            {
                // A caller-side cancellation is also written to the store, so the task record
                // shows it was cancelled.
                if (token.IsCancellationRequested && !store.IsCancellationRequested(task))
                    store.RequestCancel(task);
                // Studio errors keep their code, cancellations become USER_CANCELLED and anything
                // else becomes ENGINE_FAILED.
                var code = failure is StudioException studio ? studio.Code :
                    failure is OperationCanceledException ? "USER_CANCELLED" : "ENGINE_FAILED";
                store.CompleteAttemptAfterConfirmedStop(attempt.Id, false, [],
                    JsonSerializer.Serialize(new { ownedProcessStopped = true, code }), code);
            }
            // With no attempt begun, the fence taken by AcquireGpu is released directly.
            if (stopped && !finalized && attempt == null) store.ReleaseGpuAfterConfirmedStop(task, fence);
            // The machine lease is released only when the stop is confirmed; otherwise it stays
            // held for a later reconcile.
            if (stopped && !finalized) machine.ConfirmStopped();
            throw;
        }
        finally
        {
            process?.Dispose();
        }
    }
    /// <summary>
    /// Waits for the single queue slot; a cancellation while waiting is recorded against the task
    /// before it propagates.
    /// </summary>
    private async Task<IDisposable> EnterQueueAsync(string task, CancellationToken token)
    {
        try
        {
            await Queue.WaitAsync(token);
            return new QueueTurn();
        }
        catch (OperationCanceledException)
        {
            store.RequestCancel(task);
            throw;
        }
    }
    /// <summary>
    /// Checks the store every 200 ms and cancels the source once a cancel is requested for the
    /// task; its own cancellation ends the loop quietly.
    /// </summary>
    private async Task MonitorCancellationAsync(string task, CancellationTokenSource source)
    {
        try
        {
            while (!source.IsCancellationRequested)
            {
                if (store.IsCancellationRequested(task)) { source.Cancel(); return; }
                await Task.Delay(200, source.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// A new dictionary on each call, so the Ollama branch can add keys. It forces Hugging Face
    /// libraries offline, keeps their cache inside the attempt folder and ignores user
    /// site-packages.
    /// </summary>
    private static Dictionary<string, string> OfflineEnvironment(string stage) => new()
    {
        ["HF_HUB_OFFLINE"] = "1",
        ["TRANSFORMERS_OFFLINE"] = "1",
        ["HF_DATASETS_OFFLINE"] = "1",
        ["HF_HOME"] = Path.Combine(stage, "hf-cache"),
        ["PYTHONNOUSERSITE"] = "1",
        ["PYTHONUNBUFFERED"] = "1"
    };
    /// <summary>
    /// Walks up from the manifest's folder to the nearest ancestor named "manifests" and returns
    /// that folder's parent. For example, root/manifests/reg/lib/model/tag gives root;
    /// PROFILE_INVALID is thrown if there is no such folder.
    /// </summary>
    private static string ModelRoot(string manifest)
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(manifest)!);
        while (directory != null && directory.Name != "manifests") directory = directory.Parent;
        return directory?.Parent?.FullName ?? throw new StudioException("PROFILE_INVALID", "Ollama 模型資料夾配置無效。");
    }
    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port, which is read and then released.
    /// </summary>
    private static int UnusedPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
    /// <summary>
    /// Waits up to 60 seconds in total, probing every 250 ms once the process owns the port and
    /// giving each probe 3 seconds. Connection errors and probe timeouts are retried, and a crash
    /// fails at once.
    /// </summary>
    private static async Task WaitReadyAsync(EngineHttp http, string engine, OwnedWindowsProcess process, CancellationToken token)
    {
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
        startup.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            while (true)
            {
                startup.Token.ThrowIfCancellationRequested();
                if (process.HasExited) throw new StudioException("ENGINE_CRASH", "本機引擎啟動失敗。");
                if (process.OwnsListeningPort(http.Port))
                {
                    using var probe = CancellationTokenSource.CreateLinkedTokenSource(startup.Token);
                    probe.CancelAfter(TimeSpan.FromSeconds(3));
                    try
                    {
                        await http.JsonAsync(HttpMethod.Get, engine == "ollama" ? "/api/version" : "/system_stats",
                            null, probe.Token, 16 * 1024 * 1024);
                        return;
                    }
                    catch (HttpRequestException) { }
                    catch (OperationCanceledException) when (!startup.IsCancellationRequested) { }
                }
                await Task.Delay(250, startup.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new StudioException("ENGINE_TIMEOUT", "本機引擎啟動逾時。");
        }
    }
    /// <summary>
    /// Reads and discards text until end of stream, and ends quietly on cancellation or when the
    /// stream is disposed as the process is stopped.
    /// </summary>
    private static async Task DrainAsync(StreamReader reader, CancellationToken token)
    {
        var buffer = new char[4096];
        try
        {
            while (await reader.ReadAsync(buffer, token) > 0) { }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }
}
