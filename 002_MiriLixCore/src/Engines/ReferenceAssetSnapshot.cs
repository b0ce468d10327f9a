/*
 * Immutable records capturing what one generation referenced: the shot's visual and dialogue text,
 * scene and character revisions, voice profile, assets with SHA-256 strings, and consents.
 */
namespace MiriLix.Core.Engines;

public sealed record ReferenceAssetSnapshot(string Id, string Sha256);

public sealed record GenerationReferenceSnapshot(
    string ShotVisual,
    string ShotDialogue,
    ReferenceRevision Scene,
    IReadOnlyList<ReferenceRevision> Characters,
    VoiceProfile Voice,
    IReadOnlyList<ReferenceAssetSnapshot> Assets,
    IReadOnlyList<ConsentRecord> Consents);
