/*
 * Sends a generation request to a configured cloud provider, but only after the user has seen and
 * confirmed exactly what will be uploaded. Prepare validates a request and pins its references and
 * model, Accept stamps a consent carrying a hash of that prepared payload, and GenerateAsync
 * re-runs Prepare and refuses to dispatch unless the consent still matches. Each dispatch is
 * tracked as a store task with one attempt, and the provider's receipt is saved as response.json
 * in a per-task directory. ResumeAsync and CollectAsync use that saved receipt to finish a task
 * without submitting it again. The same task directory and its collect.lock file are shared by
 * every entry point.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using MiriLix.Core.Bootstrap;
using MiriLix.Core.Engines;

namespace MiriLix.Core.Cloud;

/// <summary>
/// The store, the settings and the key source are all reached on every call rather than cached, so
/// a change of provider or key in settings takes effect on the next Prepare or Resume.
/// </summary>
public sealed class CloudGenerationService(StudioStore store, AiSettingsStore settings,
    ICloudKeys keys)
{
    public string? FfmpegPath { get; set; }
    /// <summary>
    /// Builds the HTTP client from a provider name and its key for each dispatch or resume. It is
    /// settable within the assembly so another client can be substituted; GenerateAsync and
    /// ResumeAsync dereference it with !, so it must not be set to null.
    /// </summary>
    internal Func<string, string, CloudHttp>? HttpFactory { get; set; } =
        (provider, key) => new CloudHttp(provider, key, null);
    public bool Enabled => settings.Load().Provider != null;
    public IReadOnlyList<EngineCapability> Capabilities() =>
        CloudProfiles.Capabilities(settings.Load(), keys);

    /// <summary>
    /// Returns a normalized copy of the request, or throws a StudioException with a stable code on
    /// the first rule it breaks; GenerateAsync calls it again, so every check here is repeated at
    /// dispatch time.
    /// </summary>
    public GenerationRequest Prepare(GenerationRequest request)
    {
        var (provider, operation) = CloudProfiles.Parse(request.ProfileId);
        var configured = settings.Load();
        if (configured.Provider != provider) throw new StudioException(
            "CLOUD_DISABLED", "請先在環境與安裝選擇這家雲端服務。本機失敗不會自動切换。");
        if (!keys.Has(provider)) throw new StudioException("CLOUD_KEY_REQUIRED", "請先保存 API key。");
        // Deep-cloning Parameters and copying Inputs keeps the caller's object from being mutated,
        // and clearing Cloud means a prepared request never carries a consent, which is what
        // PayloadHash expects.
        request = request with
        {
            Parameters = (JsonObject)request.Parameters.DeepClone(), Inputs = [.. request.Inputs],
            Cloud = null
        };
        CloudProfiles.Validate(request);
        if (!store.ListEpisodes(request.ProjectId).Any(e => e.Id == request.EpisodeId)) throw new StudioException("INPUT_INVALID", "作品與集數不符。");
        // Only script.plan and image.generate work at chapter level; every other operation needs a
        // shot.
        bool chapterOutput = operation is "script.plan" or "image.generate";
        if (!chapterOutput && request.ShotId is null) throw new StudioException(
            "INPUT_INVALID", "請選擇鏡頭。");
        // References are captured fresh from the store; if the caller sent a snapshot, it must
        // still match, so a binding edited after the user reviewed it is rejected rather than
        // silently replaced.
        var captured = GenerationReferences.Capture(store, request);
        if (request.References is not null) GenerationReferences.VerifySnapshot(request.References, captured);
        // The fingerprint is the model configured now for this provider and operation, so changing
        // the model in settings changes the payload hash and voids an earlier consent.
        request = request with { References = captured, ProfileFingerprint = configured.Model(provider, operation) };
        if (operation == "audio.tts" && captured?.Voice is not null) throw new StudioException(
            "VOICE_PROFILE_UNAVAILABLE",
            "鏡頭綁定本機或匯入聲線；請先解除聲音綁定，再明確選擇雲端預設聲線，或改用錄音／匯入。");
        var snapshot = captured?.Characters ?? [];
        var sceneSnapshot = captured?.Scene;
        // Collects the distinct asset ids of every bound character revision plus the scene
        // revision, if there is one.
        var referenced = snapshot.Concat(sceneSnapshot is null ? [] : [sceneSnapshot])
            .SelectMany(revision => revision.AssetIds).Distinct().ToArray();

        if (operation.StartsWith("image."))
        {
            // image.compose accepts the referenced assets in any input role, while other image
            // operations need each one as the "image" input. ValidateAssets later allows only one
            // input per role, so those operations pass only when at most one distinct asset is
            // referenced; a shot bound to two character sheets fails here.
            bool exact = operation == "image.compose"
                ? referenced.All(id => request.Inputs.Any(input => input.AssetId == id))
                : referenced.All(id => request.Inputs.Any(input => input.AssetId == id && input.Role == "image"));
            if (!exact) throw new StudioException(
                "REFERENCE_UNSUPPORTED", operation == "image.compose"
                ? "鏡頭綁定的角色定妝圖或場景圖尚未全部附上。請先完成角色定妝，或簡化這一鏡的參考綁定。"
                : "此雲端表單使用一張明確選取的參考圖；鏡頭綁定的參考圖尚未全部包含。請選取相同參考圖，或先簡化鏡頭參考綁定。角色與場景文字會列入本次上傳確認。");
        }
        if (operation == "video.i2v")
        {
            // For video, the source frame may be any referenced asset or an image-stage selection
            // made for this exact shot revision; at least one "image" input must be from that set.
            var allowed = referenced.Concat(store.ListSelections(request.ShotId!)
                .Where(s => s.RevisionId == request.ShotRevisionId && s.Stage == "image")
                .Select(s => s.AssetId)).ToHashSet(StringComparer.Ordinal);
            if (!request.Inputs.Any(i => i.Role == "image" && allowed.Contains(i.AssetId)))
                throw new StudioException("REFERENCE_UNSUPPORTED", "影片必須用這一鏡已選用的畫面，或這一鏡綁定的參考圖來生成。請先完成這一鏡的生圖並選用，再產生影片。");
        }
        ValidateAssets(request);
        // Every operation except script.plan needs the media probe, even when nothing is generated
        // locally.
        if (operation != "script.plan" && store.MediaProbePath is null) throw new StudioException(
            "MEDIA_PROBE_UNAVAILABLE",
            "請先準備 FFmpeg／ffprobe，無 GPU 也需要影音檢查與輸出工具。");
        // The `or` pattern binds to operation, so this applies to OpenAI video.i2v and
        // image.inpaint only; those paths later convert the reference or mask with FFmpeg.
        if (provider == "openai" && operation is "video.i2v" or "image.inpaint")
        {
            if (FfmpegPath is null || !File.Exists(FfmpegPath)) throw new StudioException(
                "MEDIA_TOOL_UNAVAILABLE", "請先準備 FFmpeg，轉換影片參考圖或重繪遮罩。");
        }
        if (operation == "image.inpaint")
        {
            var assets = ValidateAssets(request);
            // OpenAI's documented rule is "same size" — verify at the source, not as
            // an opaque 400 after a paid upload.
            var source = store.ProbeMedia(assets["image"].Path);
            var mask = store.ProbeMedia(assets["mask"].Path);
            if (source.Width != mask.Width || source.Height != mask.Height
                || Path.GetExtension(assets["mask"].Path).ToLowerInvariant() != ".png")
                throw new StudioException("MASK_INVALID", "遮罩需為與原圖相同尺寸的黑白 PNG（白色重繪、黑色保留）。");
        }
        return request;
    }

    // Canonical byte stream without the cloud envelope holding this hash — stable
    // across processes, unlike Dictionary.GetHashCode.
    public static string PayloadHash(GenerationRequest request) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request with { Cloud = null }))));

    // Called only after an explicit human confirmation for this irreversible disclosure.
    public GenerationRequest Accept(GenerationRequest prepared)
    {
        string provider = CloudProfiles.Parse(prepared.ProfileId).Provider;
        return prepared with { Cloud = new CloudConsent(
            provider, prepared.ProfileFingerprint, PayloadHash(prepared), DateTimeOffset.UtcNow,
            true, true, "mirilix.cloud/3") };
    }

    /// <summary>
    /// Maps each input role to its asset. An input must belong to the project, be approved, match
    /// the recorded Sha256, be an image and be at most 20 * 1024 * 1024 = 20,971,520 bytes; a
    /// second input with the same role fails TryAdd and throws.
    /// </summary>
    private Dictionary<string, Asset> ValidateAssets(GenerationRequest request)
    {
        var owned = store.ListAssets(request.ProjectId).ToDictionary(a => a.Id);
        var result = new Dictionary<string, Asset>();
        foreach (var input in request.Inputs)
        {
            if (!owned.TryGetValue(input.AssetId, out var asset) || !asset.Approved
                || asset.Sha256 != input.Sha256 || asset.Kind != "image"
                || asset.Bytes > 20 * 1024 * 1024 || !result.TryAdd(input.Role, asset))
                throw new StudioException("INPUT_INVALID", "輸入圖片需屬於此作品、已核可、版本相符且不超過 20 MiB。");
            store.VerifyAsset(asset);
            // Its return value is discarded, so this call matters only for any exception it raises
            // on the asset's path.
            CloudAdapter.Mime(asset.Path);
        }
        return result;
    }

    /// <summary>
    /// The only path that submits to a provider. A request that already has a task under its
    /// idempotency key is answered from that task's state instead of being sent again.
    /// </summary>
    public async Task<GenerationResult> GenerateAsync(GenerationRequest request,
        IProgress<EngineProgress>? progress, CancellationToken token)
    {
        var prepared = Prepare(request);
        // Compares the consent with a freshly prepared copy: same adapter version, provider, model
        // fingerprint and payload hash. Any edited input, reference or configured model yields a
        // different hash and requires a new confirmation.
        if (request.Cloud is not { AcceptUpload: true, AcceptUnknownCost: true } consent
            || consent.AdapterVersion != "mirilix.cloud/3"
            || consent.Provider != CloudProfiles.Parse(request.ProfileId).Provider
            || consent.Model != prepared.ProfileFingerprint
            || consent.PayloadHash != PayloadHash(prepared))
            throw new StudioException("CLOUD_CONSENT_REQUIRED",
                "此任務需先確認實際傳送內容、模型與可能費用；修改輸入後須重新確認。");
        request = prepared with { Cloud = consent };
        var inputs = ValidateAssets(request);
        var operation = CloudProfiles.Parse(request.ProfileId).Operation;
        var json = JsonSerializer.Serialize(request);
        // The limit counts characters of the serialized snapshot, 1,048,576, before anything is
        // stored.
        if (json.Length > 1024 * 1024) throw new StudioException("INPUT_INVALID", "雲端請求過大。");
        var taskId = store.CreateTask(request.ProjectId, operation, json, request.IdempotencyKey);
        var task = store.GetTask(taskId);
        // Succeeded returns the stored outputs, failed and cancelled refuse to resend, and any
        // other state that is not queued is resumed from its saved receipt.
        if (task.State == "succeeded") return ExistingResult(taskId, request);
        if (task.State == "failed") throw new StudioException(task.Error ?? "CLOUD_GENERATION_FAILED",
            "這個雲端工作已確認失敗，不會自動重送。請修改輸入後重新生成，或到任務紀錄查看原因。");
        if (task.State == "cancelled") throw new StudioException("TASK_STATE_CONFLICT",
            "這個雲端工作已取消，不會重送。要再生成請建立新工作並重新確認費用。");
        if (task.State != "queued") return await ResumeAsync(taskId, progress, token);
        token.ThrowIfCancellationRequested();

        using var http = HttpFactory!(consent.Provider, keys.Read(consent.Provider));
        var adapter = new CloudAdapter(http);
        var directory = Path.Combine(store.DataDirectory, "cloud-attempts", taskId);
        Directory.CreateDirectory(directory);
        // FileShare.None makes this handle exclusive, so a second dispatch or resume of the same
        // task cannot open the lock while this one holds it; it is released when the method ends.
        using var ownership = new FileStream(Path.Combine(directory, "collect.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Normalize a local image-to-video reference for the requested aspect.
        if (consent.Provider == "openai" && operation == "video.i2v")
            inputs["image"] = await CloudImagePreparation.ForVideoAsync(inputs["image"],
                request.Parameters["aspect"]!.ToString(), FfmpegPath!, directory, token);
        // Prepare the edit mask before upload.
        if (consent.Provider == "openai" && operation == "image.inpaint")
            inputs["mask"] = await CloudImagePreparation.ForMaskAsync(inputs["mask"],
                FfmpegPath!, directory, token);
        // The attempt is recorded before the network call, so a crash mid-submit leaves an attempt
        // that can be reconciled rather than a task that looks unsent.
        var attempt = store.BeginCloudAttempt(taskId, consent.Provider, json);
        try
        {
            progress?.Report(new EngineProgress(taskId, "dispatching", null,
                "正在等候雲端回傳，請稍候。費用以服務帳單為準；取消等待不代表供應商已停止計費。"));
            var response = await adapter.SubmitAsync(request, inputs, token);
            // Saved immediately, because ResumeAsync can only continue from response.json.
            SaveResponse(directory, response);
            // OpenAI video jobs are identified by "id" and other providers by "name"; other
            // operations use "id", falling back to "responseId".
            var externalId = operation == "video.i2v"
                ? response.Receipt[consent.Provider == "openai" ? "id" : "name"]?.ToString()
                : response.Receipt["id"]?.ToString() ?? response.Receipt["responseId"]?.ToString();
            store.CloudReceipt(attempt.Id, externalId, JsonSerializer.Serialize(
                new { accepted = true, model = consent.Model }));
            return await CollectAsync(request, attempt, adapter, directory, response, progress, token);
        }
        catch (Exception error)
        {
            // Explicit token cancellation is recorded, whether or not the adapter
            // reports it as TaskCanceledException.
            if (token.IsCancellationRequested && store.GetTask(taskId).State is not "succeeded" and not "failed" and not "cancelled")
                store.RequestCancel(taskId);
            // Provider rejected the request. Stable errors may be fixed and retried
            // as a new consented attempt; other outcomes must reconcile instead.
            if (error is StudioException { Code: "CLOUD_HTTP_400" or "CLOUD_HTTP_401" or "CLOUD_HTTP_403"
                or "CLOUD_HTTP_404" or "CLOUD_HTTP_422" or "CLOUD_HTTP_429" } stable)
                store.CompleteCloud(attempt.Id, false, [], stable.Code);
            else store.CloudUnknown(attempt.Id, "CLOUD_RECONCILE_REQUIRED");
            throw SafeFailure(error);
        }
    }

    /// <summary>
    /// Continues a task from its stored snapshot and saved receipt without submitting again; a task
    /// still queued is handed back to GenerateAsync, which checks consent afresh.
    /// </summary>
    public async Task<GenerationResult> ResumeAsync(string taskId, IProgress<EngineProgress>? progress,
        CancellationToken token)
    {
        var request = JsonSerializer.Deserialize<GenerationRequest>(store.GetTaskInput(taskId))
            ?? throw new StudioException("RECOVERY_INVALID", "雲端快照無效。");
        var task = store.GetTask(taskId);
        if (task.State == "queued") return await GenerateAsync(request, progress, token);
        var consent = request.Cloud ?? throw new StudioException("RECOVERY_INVALID", "缺少雲端同意紀錄。");
        // The currently configured provider must be the one that was consented to before any query
        // is sent.
        if (settings.Load().Provider != consent.Provider) throw new StudioException("CLOUD_DISABLED",
            "請選回原雲端服務才能查詢；本機模式不連線。");
        if (task.State is "succeeded" or "cancelled" or "failed") throw new StudioException("TASK_STATE_CONFLICT",
            "任務已結束；重新生成需要新的費用確認。");
        var directory = Path.Combine(store.DataDirectory, "cloud-attempts", taskId);
        Directory.CreateDirectory(directory);
        using var ownership = new FileStream(Path.Combine(directory, "collect.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var attempt = store.CloudAttempt(taskId);
        if (!File.Exists(Path.Combine(directory, "response.json"))) throw new StudioException(
            "CLOUD_SUBMISSION_UNKNOWN", "沒有可恢復的回條；請先至供應商控制台確認。此工作不會重送或自動重試。");
        using var http = HttpFactory!(consent.Provider, keys.Read(consent.Provider));
        var adapter = new CloudAdapter(http);
        try
        {
            var response = JsonSerializer.Deserialize<CloudResponse>(await File.ReadAllTextAsync(
                Path.Combine(directory, "response.json"), token))!;
            // A finished video receipt goes straight to collection; an unfinished one is queried
            // once and saved before CollectAsync continues polling.
            if (CloudProfiles.Parse(request.ProfileId).Operation == "video.i2v" &&
                !CloudAdapter.VideoDone(consent.Provider, response.Receipt))
            {
                var job = response.Receipt[consent.Provider == "openai" ? "id" : "name"]?.ToString()
                    ?? throw new StudioException("CLOUD_RECEIPT_INVALID", "缺少影片任務識別。");
                response = new CloudResponse(await adapter.QueryVideoAsync(consent.Provider, job, token), null, null);
                SaveResponse(directory, response);
            }
            return await CollectAsync(request, attempt, adapter, directory, response, progress, token);
        }
        catch (Exception error)
        { store.CloudUnknown(attempt.Id, "CLOUD_RECONCILE_REQUIRED"); throw SafeFailure(error); }
    }

    /// <summary>
    /// Turns a saved receipt into stored output. Every step either reuses a file or asset left by
    /// an earlier run or writes it atomically, so calling it again for the same task does not
    /// duplicate output.
    /// </summary>
    private async Task<GenerationResult> CollectAsync(GenerationRequest request, TaskAttempt attempt,
        CloudAdapter adapter, string directory, CloudResponse response,
        IProgress<EngineProgress>? progress, CancellationToken token)
    {
        var (provider, operation) = CloudProfiles.Parse(request.ProfileId);
        if (operation == "video.i2v")
        {
            var id = response.Receipt[provider == "openai" ? "id" : "name"]?.ToString()
                ?? throw new StudioException("CLOUD_RECEIPT_INVALID", "雲端影片未回傳任務識別，請先確認控制台。");
            store.CloudReceipt(attempt.Id, id, JsonSerializer.Serialize(
                new { accepted = true, model = request.Cloud!.Model }));
            // Polls every five seconds, saving each receipt; both the token and the store's cancel
            // flag stop waiting, the latter surviving restarts.
            while (!CloudAdapter.VideoDone(provider, response.Receipt))
            {
                token.ThrowIfCancellationRequested();
                if (store.IsCancellationRequested(attempt.TaskId)) throw new StudioException(
                    "CLOUD_CANCEL_PENDING", "已停止等待；雲端可能繼續運算與計費。請稍後使用「接續／查詢」確認完成狀態。");
                progress?.Report(new EngineProgress(attempt.TaskId, "running", null,
                    "雲端影片生成中；取消等待不代表供應商已停止計費。"));
                await Task.Delay(TimeSpan.FromSeconds(5), token);
                response = new CloudResponse(await adapter.QueryVideoAsync(provider, id, token), null, null);
                SaveResponse(directory, response);
            }
            // A finished job counts as failed if its receipt has an "error" entry or status
            // "failed".
            if (response.Receipt["error"] is not null || response.Receipt["status"]?.ToString() == "failed")
            { store.CompleteCloud(attempt.Id, false, [], "CLOUD_GENERATION_FAILED");
                throw new StudioException("CLOUD_GENERATION_FAILED", "供應商回報生成失敗；不會自動再試。"); }
        }

        // A cancel requested while the job was running wins even if the provider finished, and the
        // attempt is closed as USER_CANCELLED.
        if (store.IsCancellationRequested(attempt.TaskId))
        {
            store.CompleteCloud(attempt.Id, false, [], "USER_CANCELLED");
            throw new StudioException("USER_CANCELLED", "雲端已完成，取消請求已確認；供應商可能已計費。");
        }
        // The tuple holds the bytes and the file extension. A video already on disk as result.mp4
        // is read back instead of downloaded again.
        var result = operation == "video.i2v" && File.Exists(Path.Combine(directory, "result.mp4"))
            ? (await File.ReadAllBytesAsync(Path.Combine(directory, "result.mp4"), token), ".mp4")
            : operation == "video.i2v"
            ? await adapter.DownloadVideoAsync(provider, response.Receipt, token)
            : CloudAdapter.Decode(provider, operation, response);
        var path = Path.Combine(directory, "result" + result.Item2);
        // Written to a .part file and then moved, so result files exist only complete; an existing
        // result is kept and the newly fetched bytes are dropped.
        if (!File.Exists(path)) { var part = path + ".part";
            await File.WriteAllBytesAsync(part, result.Item1, token); File.Move(part, path); }
        // Re-records the receipt while keeping the external id already stored for the attempt.
        store.CloudReceipt(attempt.Id, store.GetAttempt(attempt.Id).ExternalId, JsonSerializer.Serialize(
            new { accepted = true, model = request.Cloud!.Model }));
        var outputIds = new List<string>();
        string? artifactPath = null;
        if (operation == "script.plan") artifactPath = path;
        else
        {
            // If an earlier collection reached durable import but lost its final
            // database response, reuse that exact asset instead of adding it twice.
            var existing = store.ListAllAssets(request.ProjectId).SingleOrDefault(a => a.TaskId == attempt.TaskId);
            if (existing is not null) { store.VerifyAsset(existing); outputIds.Add(existing.Id); }
            else outputIds.Add(store.ImportGeneratedAsset(request.ProjectId, path, attempt.TaskId).Id);
        }
        store.CompleteCloud(attempt.Id, true, outputIds, null);
        progress?.Report(new EngineProgress(attempt.TaskId, "succeeded", 100,
            "雲端生成已保存為候選版本，請預覽及核可。"));
        return new GenerationResult(attempt.TaskId, outputIds, artifactPath);
    }

    /// <summary>
    /// Builds the result for a task already marked succeeded: a script.plan returns its result.json
    /// path from the attempt directory with no assets, others list the assets the store links to
    /// the task.
    /// </summary>
    internal GenerationResult ExistingResult(string taskId, GenerationRequest request)
    {
        if (CloudProfiles.Parse(request.ProfileId).Operation == "script.plan")
        {
            var directory = Path.Combine(store.DataDirectory, "cloud-attempts", taskId);
            var path = Path.Combine(directory, "result.json");
            if (!File.Exists(path)) throw new StudioException("OUTPUT_MISSING", "找不到完整的自動準備結果。");
            // A finished chapter's outputs are production plans, not local Assets.
            return new GenerationResult(taskId, [], path);
        }
        return new GenerationResult(taskId, store.AssetsForTask(request.ProjectId, taskId), null);
    }

    /// <summary>
    /// Writes through AtomicWrite so a crash cannot leave a half-written receipt for ResumeAsync.
    /// </summary>
    private static void SaveResponse(string directory, CloudResponse response) => BootstrapService.AtomicWrite(
        Path.Combine(directory, "response.json"), JsonSerializer.Serialize(response));
    /// <summary>
    /// StudioExceptions pass through with their codes; anything else is reported as needing
    /// reconciliation, because the request may already have been submitted.
    /// </summary>
    private static Exception SafeFailure(Exception error) =>
        error is StudioException ? error : new StudioException("CLOUD_RECONCILE_REQUIRED",
            "雲端操作未完成，可能已提交並計費。請在任務中心查詢原工作；不會自動重送。");
}
