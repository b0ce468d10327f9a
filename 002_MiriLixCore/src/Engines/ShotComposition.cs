
namespace MiriLix.Core.Engines;

/// <summary>Decide which capability a shot can be generated with, and build its reference input set.</summary>
/// <remarks>
/// When a shot binds character or scene references, this either uses a capability that can take them
/// (<c>image.compose</c>) or refuses outright rather than generating from text alone.
/// </remarks>
public static class ShotComposition
{
    public const string Operation = "image.compose";

    /// <summary>The references the shot shows with, in the order the prompt names them.</summary>
    public static IReadOnlyList<ReferenceRevision> Bound(StudioStore store, Shot shot)
    {
        var references = new List<ReferenceRevision>();
        if (shot.SceneRevisionId != null) references.Add(store.GetReferenceRevision(shot.SceneRevisionId));
        foreach (var revision in shot.CharacterRevisionIds ?? [])
            references.Add(store.GetReferenceRevision(revision));
        return references;
    }

    /// <summary>Pick the capability that can serve this shot, refusing when it would have to pretend.</summary>
    public static EngineCapability SelectProfile(IReadOnlyList<EngineCapability> capabilities, bool hasReferences)
    {
        if (hasReferences)
        {
            // With references bound, only a compose capability is acceptable; the first available
            // one wins.
            if (capabilities.FirstOrDefault(c => c.Available && c.Operation == Operation) is { } compose) return compose;
            // A text-only generator being available is refused explicitly so the shot is never
            // produced without its references; with nothing available at all, null is returned.
            if (capabilities.Any(c => c.Available && c.Operation == "image.generate"))
                throw new StudioException("CHARACTER_CONSISTENCY_UNAVAILABLE",
                    "這一鏡綁定了角色定妝圖或場景圖，但目前沒有可用的多參考圖方案。" +
                    "不會改用純文字生圖還宣稱人物一致。請改用雲端帶定妝圖生圖，或安裝已驗證的本機 compose 方案。");
            return null;
        }

        // Without references, plain generation is preferred and compose is only the fallback.
        return capabilities.FirstOrDefault(c => c.Available && c.Operation == "image.generate") ??
               capabilities.FirstOrDefault(c => c.Available && c.Operation == "image.compose");
    }

    public static IReadOnlyList<(string Role, EngineInput Input, string Line)> References(StudioStore store, Shot shot, string projectId)
    {
        var bound = Bound(store, shot);
        // A shot never renders a character or set without approved references.
        var unapproved = bound.Where(s => s.AssetIds.Length == 0).Select(s => s.Name).ToArray();
        if (unapproved.Length > 0)
            throw new StudioException("CHARACTER_SHEET_REQUIRED",
                $"「{string.Join("、", unapproved)}」還沒有定妝圖。請先完成角色定妝，才能讓這些角色在每個鏡頭保持一致。");
        // Assets are indexed by id for this project only, so an asset id from another project
        // fails the lookup below.
        var assets = store.ListAssets(projectId).ToDictionary(a => a.Id);
        var result = new List<(string Role, EngineInput Input, string Line)>();
        foreach (var set in bound)
        foreach (var assetId in set.AssetIds)
        {
            if (!assets.TryGetValue(assetId, out var asset) || !asset.Approved)
                throw new StudioException("REFERENCE_NOT_APPROVED", $"「{set.Name}」的參考圖尚未核可，不會用未核可的圖生成。");
            store.VerifyAsset(asset);
            // At most nine reference images are allowed; the tenth throws before it is added.
            if (result.Count == MiriLix.Core.Cloud.CloudProfiles.MaxComposeReferences) throw new StudioException("COMPOSE_REFERENCE_LIMIT",
                $"這一鏡綁定的參考圖超過 {MiriLix.Core.Cloud.CloudProfiles.MaxComposeReferences} 張。請減少角色，或把鏡頭拆成兩鏡。");
            // Roles are numbered from 1 in binding order, scene first and then characters,
            // matching the prompt's naming.
            var role = MiriLix.Core.Cloud.CloudProfiles.ReferenceRole(result.Count + 1);
            var scene = set.Kind == "scene";
            result.Add((role, new EngineInput(role, asset.Id, asset.Sha256),
                $"{(scene ? "場景" : "角色")} {set.Name}（版本 {set.Revision}）的{(scene ? "場景定位圖" : "定妝圖")}。{Summarise(set.Description)}"));
        }
        return result;
    }

    private static string Summarise(string description)
    {
        var text = description.Replace("\n", " ").Trim();
        // Descriptions are flattened to one line and cut at 220 characters, with an ellipsis
        // appended when cut.
        return text.Length <= 220 ? text : text[..220] + "…";
    }
}

/// <summary>One storyboard shot, its generation request, and why it cannot be built.</summary>
public sealed record ShotImageRequest(Shot Shot, GenerationRequest? Request, string? Problem)
{
    /// <summary>True when a request exists; otherwise Problem explains what is missing.</summary>
    public bool Ready => Request != null;

    /// <summary>What the creator is authorising for this shot, as one line.</summary>
    public string ConsentItem => $"鏡 {Shot.Number}：{Request?.Parameters["prompt"]}";
}
