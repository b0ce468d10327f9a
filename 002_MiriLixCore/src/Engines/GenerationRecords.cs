/*
 * Immutable records describe a generation job and its outcome: a request goes in, and progress
 * updates and a result come back, each keyed by task id.
 */
using MiriLix.Core.Cloud;

namespace MiriLix.Core.Engines;

/// <summary>
/// Fingerprint, reference snapshot and cloud consent default to null, so callers can leave them
/// out.
/// </summary>
public sealed record GenerationRequest(string ProjectId, string EpisodeId, string ShotId, string ShotRevisionId, string ProfileId,
                                       System.Text.Json.Nodes.JsonObject Parameters, IReadOnlyList<EngineInput> Inputs, string IdempotencyKey,
                                       string? ProfileFingerprint = null, GenerationReferenceSnapshot? References = null,
                                       CloudConsent? Cloud = null);
public sealed record EngineOutput(string Role, string Path);
public sealed record EngineProgress(string TaskId, string Phase, double? Percent, string? Message);
public sealed record GenerationResult(string TaskId, IReadOnlyList<string> AssetIds, string StoryboardPath);
