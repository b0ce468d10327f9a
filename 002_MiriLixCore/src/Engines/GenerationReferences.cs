/*
 * Gathers the exact versions of everything a generation request depends on, then writes them into
 * engine parameters. Capture loads the shot at its bound revision, plus its scene, characters,
 * optional voice profile and consents. It checks that each belongs to the request's project, then
 * records every approved asset with its hash in a snapshot. VerifySnapshot rejects a snapshot
 * whose serialized form differs from the expected one. Apply fills a copy of the parameters from
 * project settings, the voice profile and the snapshot, guided by the engine name and the
 * profile's descriptor file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiriLix.Core.Engines;

internal static class GenerationReferences
{
    internal static GenerationReferenceSnapshot? Capture(StudioStore store, GenerationRequest request)
    {
        // With no shot there is nothing to bind; a null snapshot limits Apply to the comfyui
        // project-level fields.
        if (request.ShotId == null) return null;
        // The shot must match both id and revision, so an edited shot is reported as stale rather
        // than silently used.
        var shot = store.ListShots(request.EpisodeId).SingleOrDefault(s => s.Id == request.ShotId && s.RevisionId == request.ShotRevisionId) ?? throw new StudioException("STALE_INPUT", "鏡頭綁定版本已改變。");
        // The episode must belong to the request's project, which keeps the later project-scoped
        // lookups consistent.
        if (!store.ListEpisodes(request.ProjectId).Any(e => e.Id == request.EpisodeId)) throw new StudioException("REFERENCE_INVALID", "參考資料不可跨作品。");
        var references = new List<ReferenceRevision>();
        ReferenceRevision? scene = null;
        if (shot.SceneRevisionId != null)
        {
            scene = store.GetReferenceRevision(shot.SceneRevisionId);
            ValidateReference(scene, request.ProjectId, "scene");
            references.Add(scene);
        }
        var characters = new List<ReferenceRevision>();
        // A null list counts as no characters; stored order is kept, and it later orders the
        // context text.
        foreach (var id in shot.CharacterRevisionIds ?? Array.Empty<string>())
        {
            var character = store.GetReferenceRevision(id);
            ValidateReference(character, request.ProjectId, "character");
            characters.Add(character);
            references.Add(character);
        }
        // Voices are listed only for this project, so a voice id from another project throws
        // rather than returning null.
        var voice = shot.VoiceProfileId == null ? null : store.ListVoices(request.ProjectId).SingleOrDefault(v => v.Id == shot.VoiceProfileId) ?? throw new StudioException("REFERENCE_INVALID", "聲音設定不屬於此作品。");
        // The hash set collapses an asset shared by several references into one entry.
        var assetIds = references.SelectMany(r => r.AssetIds).ToHashSet();
        if (voice != null)
        {
            // Only the reference asset id is taken from the settings; a non-string value makes
            // GetValue throw.
            var voiceAsset = JsonNode.Parse(voice.SettingsJson)?["referenceAssetId"];
            if (voiceAsset != null) assetIds.Add(voiceAsset.GetValue<string>());
        }
        // Null ids are dropped and shared ids merged; for example, two characters and a voice on
        // one consent give one record to check.
        var consentIds = references.Select(r => r.ConsentId).Append(voice?.ConsentId).Where(id => id != null).Distinct().ToList();
        var consents = new List<ConsentRecord>();
        foreach (var consentId in consentIds)
        {
            var consent = store.ListConsents(request.ProjectId).SingleOrDefault(c => c.Id == consentId!);
            // A consent fails if it is missing, has a blank scope, or expires at or before the
            // current UTC time; a malformed ExpiresAt makes Parse throw.
            if (consent == null || string.IsNullOrWhiteSpace(consent.Scope) ||
                (consent.ExpiresAt != null && DateTimeOffset.Parse(consent.ExpiresAt) <= DateTimeOffset.UtcNow))
                throw new StudioException("CONSENT_EXPIRED", "人物或聲音授權已失效。");
            consents.Add(consent);
            // Evidence assets go through the same approval and verification as reference assets.
            assetIds.Add(consent.EvidenceAssetId);
        }
        var assets = store.ListAssets(request.ProjectId).ToDictionary(a => a.Id);
        var assetSnapshots = new List<ReferenceAssetSnapshot>();
        // Sorted ids give the snapshot a fixed asset order, so the serialized comparison does not
        // depend on hash-set iteration.
        foreach (var assetId in assetIds.Order())
        {
            if (!assets.TryGetValue(assetId, out var asset) || !asset.Approved)
                throw new StudioException("REFERENCE_NOT_APPROVED", "綁定的參考素材或授權證據尚未核可。");
            store.VerifyAsset(asset);
            assetSnapshots.Add(new ReferenceAssetSnapshot(asset.Id, asset.Sha256));
        }
        return new GenerationReferenceSnapshot(shot.Visual, shot.Dialogue, scene, characters, voice, assetSnapshots, consents);
    }

    internal static void VerifySnapshot(GenerationReferenceSnapshot expected, GenerationReferenceSnapshot actual)
    {
        // Comparison is by serialized JSON, so any field change, including a different asset hash,
        // counts as a mismatch.
        if (JsonSerializer.Serialize(expected) != JsonSerializer.Serialize(actual))
            throw new StudioException("STALE_REFERENCE", "排隊期間角色、場景、聲音或參考素材已改變；原工作不會改用其他版本。");
    }

    private static void ValidateReference(ReferenceRevision reference, string project, string kind)
    {
        // Kind must equal "scene" or "character" exactly, as passed by Capture.
        if (reference.ProjectId != project || reference.Kind != kind)
            throw new StudioException("REFERENCE_INVALID", "參考版本與作品或種類不符。");
    }

    internal static JsonObject Apply(VerifiedEngineProfile profile, GenerationReferenceSnapshot? snapshot,
        JsonObject parameters, IReadOnlyList<EngineInput> inputs, string? projectId = null, ProjectSettings? project = null)
    {
        // The clone leaves the caller's parameters untouched.
        var result = (JsonObject)parameters.DeepClone();
        if (profile.Definition.Engine == "comfyui" && projectId != null && project != null)
        {
            var descriptor = JsonNode.Parse(File.ReadAllText(profile.File("descriptor")))?["parameters"] as JsonObject ?? new JsonObject();
            foreach (var kv in descriptor)
            {
                var source = kv.Value?["source"]?.ToString();
                // These three sources overwrite caller values; shot.prompt is the trimmed visual
                // plus the style clause, and a standalone style clause loses its leading newlines.
                if (source == "project.seed") result[kv.Key] = ConsistencyLock.Seed(projectId, project);
                else if (source == "project.style") result[kv.Key] = ConsistencyLock.StyleClause(project).TrimStart('\n');
                else if (source == "shot.prompt" && snapshot != null)
                    result[kv.Key] = snapshot.ShotVisual.Trim() + ConsistencyLock.StyleClause(project);
            }
        }
        if (snapshot == null) return result;
        if (profile.Definition.Engine == "cosyvoice" && snapshot.Voice is { } voice)
        {
            // The voice must target this engine, and the profile must declare a model digest equal
            // to the voice's model revision.
            if (voice.EngineId != profile.Definition.Engine || string.IsNullOrEmpty(profile.Definition.ModelDigest) ||
                voice.ModelRevision != profile.Definition.ModelDigest)
                throw new StudioException("VOICE_PROFILE_UNAVAILABLE", "選定聲音與此模型不相容。此配音方案不支援匯入音訊複製聲音。");
            var settings = JsonNode.Parse(voice.SettingsJson) as JsonObject ?? throw new StudioException("VOICE_PROFILE_INVALID", "聲音設定無效。");
            // Settings may hold only speaker and an optional speed, and speaker must be non-blank.
            if (settings.ContainsKey("referenceAssetId") || settings.Any(p => p.Key is not ("speaker" or "speed")) || string.IsNullOrWhiteSpace(settings["speaker"]?.ToString()))
                throw new StudioException("VOICE_PROFILE_UNAVAILABLE", "此配音引擎僅支援已保存的 SFT 說話者與語速。");
            // With a segments array each segment gets the voice; otherwise it goes at top level.
            // DeepClone is needed because a JsonNode can have only one parent.
            if (result["segments"] is JsonArray segments)
                foreach (var segment in segments)
                {
                    segment!["speaker"] = settings["speaker"]!.DeepClone();
                    if (settings["speed"] != null) segment["speed"] = settings["speed"]!.DeepClone();
                }
            else
            {
                result["speaker"] = settings["speaker"]!.DeepClone();
                if (settings["speed"] != null) result["speed"] = settings["speed"]!.DeepClone();
            }
        }
        if (profile.Definition.Engine != "comfyui") return result;
        var descriptors = JsonNode.Parse(File.ReadAllText(profile.File("descriptor")))!.AsObject()["parameters"] as JsonObject ?? new JsonObject();
        // Characters come first and the scene last, which sets the line order of the context text.
        var references = snapshot.Characters.Concat(snapshot.Scene == null ? Array.Empty<ReferenceRevision>() : new[] { snapshot.Scene }).ToArray();
        // For example, two characters and a scene give four lines: the visual, then one line per
        // reference.
        var context = string.Join("\n", new[] { snapshot.ShotVisual }.Concat(references.Select(static r =>
            $"{r.Kind} {r.Name}（版本 {r.Revision}）：{r.Description}")));
        var contextParameters = descriptors.Where(p => p.Value?["source"]?.ToString() == "shot.context").ToArray();
        // References are refused when the workflow has nowhere to put their descriptions.
        if (references.Length > 0 && contextParameters.Length == 0)
            throw new StudioException("REFERENCE_UNSUPPORTED", "此工作流沒有角色／場景描述綁定，無法使用鏡頭上的參考版本。");
        foreach (var p in descriptors)
        {
            var source = p.Value?["source"]?.ToString();
            if (source == "shot.context") result[p.Key] = context;
            else if (source is not ("project.seed" or "project.style" or "shot.prompt"))
            {
                // Visual and dialogue only fill keys the caller left empty, unlike shot.context,
                // which always overwrites.
                if (source == "shot.visual" && !result.ContainsKey(p.Key)) result[p.Key] = snapshot.ShotVisual;
                else if (source == "shot.dialogue" && !result.ContainsKey(p.Key)) result[p.Key] = snapshot.ShotDialogue;
            }
        }
        // Every image bound to a character or scene must be among the engine inputs; voice and
        // consent evidence assets are not checked here.
        foreach (var assetId in references.SelectMany(r => r.AssetIds).Distinct())
            if (!inputs.Any(i => i.AssetId == assetId))
                throw new StudioException("REFERENCE_UNSUPPORTED", "此工作流的輸入尚未包含所有已綁定參考圖片；請選擇支援這些參考的方案。");
        return result;
    }

}
