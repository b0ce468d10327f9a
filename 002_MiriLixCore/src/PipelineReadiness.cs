/*
 * Decides whether a film request can run by checking the generation service's available
 * capabilities, plus the FFmpeg and ffprobe flags, against what the request's route needs.
 * InspectAsync fetches the capabilities once and builds a fixed list of seven per-operation items
 * and a list of blocker messages. It wraps both in a report whose Ready flag means no blockers.
 * EnsureReadyAsync runs the same inspection and turns any blockers into a StudioException.
 * Separately, PipelineActions maps an error code to one remedy token, and it consults the
 * diagnostics error catalog only for codes outside its two fixed lists.
 */
using System.Text.Json;
using MiriLix.Core.Cloud;
using MiriLix.Core.Engines;

namespace MiriLix.Core;

public record StudioTask(
    string Id,
    string ProjectId,
    string Operation,
    string State,
    string? Error);

/// <summary>Stable domain failure. Message is shown to users; Code tells the UI/API
/// which repair to offer.</summary>
public sealed class StudioException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Carried alongside the user-facing message so callers can branch on a fixed token instead of
    /// parsing text.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Per-operation readiness derived from the generation service's capabilities.</summary>
public sealed record PipelineCapabilityItem(
    string Operation,
    string Label,
    bool Available,
    string Detail,
    string? ProfileId = null);

public sealed record PipelineCapabilityReport(
    string Route,
    IReadOnlyList<PipelineCapabilityItem> Items,
    IReadOnlyList<string> Blockers)
{
    /// <summary>
    /// An empty blocker list is the sole condition for readiness; an item marked unavailable does
    /// not by itself block.
    /// </summary>
    public bool Ready => Blockers.Count == 0;
    public bool StillStoryboard => Route == "still_storyboard";

    /// <summary>
    /// Returns the first item with that operation, or null when no item matches.
    /// </summary>
    public PipelineCapabilityItem? Of(string operation) =>
        Items.FirstOrDefault(i => i.Operation == operation);
}

/// <summary>Stable remedy tokens shared by GUI and HTTP. Never invent copy at each
/// call site: 繼續 must name one of the buttons the page can actually show.</summary>
public static class PipelineActions
{
    public const string Retry = "retry";
    public const string Query = "query";
    public const string Edit = "edit";
    public const string Setup = "setup";
    public const string Settings = "settings";

    /// <summary>
    /// The two fixed lists are checked before the catalog, so their codes win over whatever the
    /// catalog says. For example, CLOUD_DOWNLOAD_FAILED yields Query even if the catalog marks it
    /// retryable.
    /// </summary>
    public static string For(string code)
    {
        if (code is "CLOUD_SUBMISSION_UNKNOWN" or "CLOUD_RECONCILE_REQUIRED" or "RECONCILE_REQUIRED"
            or "TASK_ALREADY_SUBMITTED" or "CLOUD_CANCEL_PENDING" or "CLOUD_RECEIPT_INVALID"
            or "CLOUD_DOWNLOAD_FAILED" or "OUTPUT_MISSING")
            return Query;
        // Reference uploads are editable inputs, not remote APIs.
        if (code is "INPUT_INVALID" or "PREPARATION_INVALID" or "AUDIO_TOO_LONG" or "VIDEO_TOO_SHORT"
            or "CHARACTER_SHEET_REQUIRED" or "RENDER_DURATION_MISMATCH"
            or "COMPOSE_REFERENCE_REQUIRED" or "COMPOSE_REFERENCE_LIMIT")
            return Edit;

        // Order matters below: a setup or AI-settings destination beats the retryable flag, and
        // Edit is the fallback.
        var error = Diagnostics.ErrorCatalog.For(code);
        if (error.Destination == Diagnostics.ErrorDestination.Setup) return Setup;
        if (error.Destination == Diagnostics.ErrorDestination.AiSettings) return Settings;
        if (error.Retryable) return Retry;
        if (error.Destination == Diagnostics.ErrorDestination.Tasks) return Query;
        return Edit;
    }

    /// <summary>The read-only task query is the only remedy that never continues.</summary>
    public static bool AllowsContinue(string? action) =>
        action is null or Retry or Edit or Setup or Settings;
}

public static class PipelineReadiness
{
    public static async Task<PipelineCapabilityReport> InspectAsync(
        GenerationService generation,
        FilmRequest request,
        bool ffmpegReady,
        bool probeReady,
        CancellationToken token = default)
    {
        // Fetched once; every lookup below filters this same list.
        var capabilities = await generation.CapabilitiesAsync(token);

        // Unavailable capabilities are skipped, and the first matching available one wins.
        EngineCapability? Capability(string operation) =>
            capabilities.FirstOrDefault(c => c.Available && c.Operation == operation);

        var planner = Capability("script.plan");
        var compose = Capability("image.compose");
        // Plain text-to-image stands in only when no compose capability exists, so either one
        // clears the image blocker.
        var image = compose ?? Capability("image.generate");
        var i2v = Capability("video.i2v");
        var tts = Capability("audio.tts");

        static PipelineCapabilityItem Item(string operation, string label, EngineCapability? capability, string detail) =>
            new(operation, label, capability is not null, detail, capability?.ProfileId);

        // The order and count of items are fixed regardless of route. The two tool items carry no
        // profile id.
        var items = new[]
        {
            Item("script.plan", "劇本拆鏡", planner,
                planner is null ? "沒有可用的拆鏡方案。" : planner.Name),
            Item("image.compose", "帶定妝圖生圖", compose,
                compose is null
                    ? (image is null
                        ? "沒有可用的生圖方案。"
                        : "沒有多參考圖方案；有角色定妝時不能改走純文字生圖並宣稱人物一致。")
                    : compose.Name),
            Item("image.generate", "純文字生圖", Capability("image.generate"),
                Capability("image.generate") is null ? "沒有純文字生圖方案。" : Capability("image.generate")!.Name),
            Item("video.i2v", "圖片轉影片", i2v,
                i2v is null ? "沒有可用的圖片轉影片方案。" : i2v.Name),
            Item("audio.tts", "中文配音", tts,
                tts is null ? "沒有可用的配音方案。" : tts.Name),
            new("render.ffmpeg", "成片輸出", ffmpegReady,
                ffmpegReady ? "FFmpeg 已就緒。" : "尚未準備 FFmpeg。"),
            new("media.probe", "素材檢查", probeReady,
                probeReady ? "ffprobe 已就緒。" : "尚未準備 ffprobe。"),
        };

        // The planner, image, FFmpeg and ffprobe checks apply to every route. The I2V and TTS
        // checks apply only to ai_full. For example, a still_storyboard request lacking I2V and
        // TTS but having everything else is Ready.
        var blockers = new List<string>();
        if (planner is null) blockers.Add("缺少劇本拆鏡方案。請到 AI 設定選擇雲端服務並保存 API key，或安裝本機文字模型。");
        if (image is null) blockers.Add("缺少生圖方案。請到 AI 設定選擇雲端服務並保存 API key，或安裝本機生圖引擎。");
        if (!ffmpegReady) blockers.Add("缺少 FFmpeg，無法輸出成片。請先到環境與安裝完成影音工具。");
        if (!probeReady) blockers.Add("缺少 ffprobe，無法檢查素材。請先到環境與安裝完成影音工具。");
        if (request.Route == "ai_full" && i2v is null)
            blockers.Add("完整 AI 影片需要圖片轉影片。請補齊 I2V 方案，或明確選擇「靜圖故事板」替代輸出（那不是 AI 影片驗收）。");
        if (request.Route == "ai_full" && tts is null)
            blockers.Add("完整 AI 影片需要中文配音。請補齊 TTS 方案，或明確選擇「靜圖故事板」並接受沒有配音。");
        // Runs only when a planner exists, because a missing planner has already added its own
        // blocker.
        if (request.Materials.Count > 0 && planner is not null && !CloudProfiles.IsCloud(planner.ProfileId))
            blockers.Add("本機文字模型無法讀取參考圖。請改用雲端拆鏡，或先移除參考圖，之後在角色定妝步驟指定這些圖片。");

        // An unknown route still gets the capability blockers above, plus this one.
        if (request.Route is not ("ai_full" or "still_storyboard"))
            blockers.Add("不支援的輸出路線。");

        return new PipelineCapabilityReport(request.Route, items, blockers);
    }

    public static async Task EnsureReadyAsync(
        GenerationService generation,
        FilmRequest request,
        bool ffmpegReady,
        bool probeReady,
        CancellationToken token = default)
    {
        // Blockers are joined with newlines into one message under a single fixed code.
        var report = await InspectAsync(generation, request, ffmpegReady, probeReady, token);
        if (report.Ready) return;
        throw new StudioException("PIPELINE_CAPABILITY_MISSING",
            string.Join("\n", report.Blockers));
    }
}

public sealed record PlanMaterial(
    string AssetId,
    string Purpose,
    string Name);
