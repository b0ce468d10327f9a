namespace MiriLix.Core;

/// Image-provider reference roles, one per attached file.
public static class ReferenceRole
{
    /// <summary>
    /// Roles are this prefix plus a slot number, such as "reference_3".
    /// </summary>
    public const string Prefix = "reference_";
}

/// A reference sheet revision. Images and voice samples are attached by asset id.
public record ReferenceRevision(string Id, string EntityId, string ProjectId, string Kind, string Name, int Revision,
    string Description, string[] AssetIds, string ConsentId);

public record ConsentRecord(string Id, string Subject, string Scope, string EvidenceAssetId, string GrantedAt, string ExpiresAt);

/// A named TTS voice profile.
public record VoiceProfile(string Id, string ProjectId, string Name, string EngineId, string ModelRevision,
    string SettingsJson, string ConsentId);
