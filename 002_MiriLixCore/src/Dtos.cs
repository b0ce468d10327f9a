using System.Text.Json.Serialization;

namespace MiriLix.Core;

/// <summary>
/// Inputs for creating or editing a shot; Route defaults to "still_motion" when omitted, and the
/// reference fields stay null unless supplied.
/// </summary>
public record ShotInput(string Visual, string Dialogue, int DurationMs, string Route="still_motion",
    string? SceneRevisionId = null, string[]? CharacterRevisionIds = null, string? VoiceProfileId = null,
    bool ReplaceReferences = false);
public record Shot(string Id, string EpisodeId, string RevisionId, int Number, string Visual, string Dialogue,
    int DurationMs, string Route, string? SceneRevisionId = null, string[]? CharacterRevisionIds = null,
    string? VoiceProfileId = null);
/// <summary>
/// Bytes is a long so media larger than 2 GB still fit; Origin defaults to "imported".
/// </summary>
public record Asset(string Id, string ProjectId, string Kind, string Path, string Sha256, long Bytes, bool Approved,
    string Origin = "imported", string? TaskId = null);
public record Selection(string ShotId, string RevisionId, string Stage, string AssetId);
/// <summary>
/// One dispatch of a generation task to an engine. The fencing token is the GPU lease it was begun
/// under; ReceiptJson and ExternalId stay null until the engine accepts the request.
/// </summary>
public record TaskAttempt(string Id, string TaskId, int Number, long FencingToken, string EngineId, string State,
    string RequestJson, string? ReceiptJson, string? ExternalId);
