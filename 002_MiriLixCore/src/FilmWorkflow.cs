namespace MiriLix.Core;

/// <summary>Request for a local film workflow run; the route picks how media are produced.</summary>
public sealed record FilmRequest(
    string ProjectId,
    string EpisodeId,
    string Script,
    int TargetDurationMs,
    IReadOnlyList<PlanMaterial> Materials,
    string OutputPath,
    RenderOptions Render,
    string Route = "ai_full",
    bool FreshEpisode = true,
    bool ReviewStoryboard = false);

/// <summary>Summary of one pipeline run.</summary>
public sealed record PipelineRun(string Id, string ProjectId, string EpisodeId, string State, string Stage, string Detail);

/// <summary>State and result of one pipeline stage for one target.</summary>
public sealed record PipelineStep(string RunId, string Stage, string TargetId, string State, string? TaskId = null, string? AssetId = null, string Detail = "", string? RequestJson = null,
    string? ErrorCode = null, string? ErrorAction = null);

/// <summary>
/// Names a batch of cloud generation items sharing one provider, operation, model and stage; Items
/// holds those items in the given order, and an empty list is not rejected by the record itself.
/// </summary>
public sealed record CloudBatch(string Provider, string Operation, string Model, string Stage, IReadOnlyList<string> Items);

/// <summary>
/// Render choices for one film: opening title and end title (blank means no card), subtitles burned
/// into the picture, and the font file those texts use (null for the system's default font).
/// </summary>
public sealed record RenderOptions(string Title, string EndTitle, bool BurnSubtitles, string? FontPath);
