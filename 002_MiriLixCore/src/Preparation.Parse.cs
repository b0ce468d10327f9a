using System.Text.Json;

namespace MiriLix.Core;

public sealed partial record CreativePreparation
{
    /// <summary>
    /// Reads a preparation in the instruction's shape and checks every rule the instruction gives:
    /// the schema id, 0–100 characters and 1–100 scenes with unique names, 1–500 shots of
    /// 500–60000 ms that name only defined scenes and at most 20 defined characters, and a total
    /// within the bounds of the longest film. Anything else is PREPARATION_INVALID and nothing is kept.
    /// </summary>
    static CreativePreparation ParseCore(string json)
    {
        CreativePreparation? prepared;
        try { prepared = JsonSerializer.Deserialize<CreativePreparation>(json, Options); }
        catch (JsonException) { prepared = null; }
        if (prepared is null || prepared.Schema != SchemaId || prepared.Characters is null || prepared.Scenes is null || prepared.Shots is null)
            throw Invalid("格式不是自動準備的 JSON。");
        static bool Unique(PreparationReference[] references, int min) =>
            references.Length >= min && references.Length <= 100 &&
            references.All(r => r is not null && IsValidText(r.Name, 200) && IsValidText(r.Description, 10000)) &&
            references.Select(r => r.Name).Distinct(StringComparer.Ordinal).Count() == references.Length;
        if (!Unique(prepared.Characters, 0) || !Unique(prepared.Scenes, 1))
            throw Invalid("角色需 0–100 位、場景需 1–100 個，名稱不可重複。");
        var characters = prepared.Characters.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        var scenes = prepared.Scenes.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        if (prepared.Shots.Length is < 1 or > 500 || prepared.Shots.Any(s => s is null || !IsValidText(s.Visual, 10000) ||
                !IsValidText(s.Dialogue, 10000, empty: true) || !IsValidText(s.VoiceDirection, 10000, empty: true) ||
                s.DurationMs is < 500 or > 60000 || !scenes.Contains(s.Scene) || s.Characters is null || s.Characters.Length > 20 ||
                s.Characters.Distinct(StringComparer.Ordinal).Count() != s.Characters.Length || !s.Characters.All(characters.Contains)))
            throw Invalid("分鏡需 1–500 鏡、每鏡 0.5–60 秒，且只能使用已定義的場景與最多 20 位已定義角色。");
        if (prepared.TotalDurationMs > Bounds(MaxTargetDurationMs).Hi)
            throw Invalid($"總長超過最長影片 {MaxTargetDurationMs / 60000} 分鐘的容許範圍。");
        return prepared;
    }

    static StudioException Invalid(string detail) =>
        new("PREPARATION_INVALID", "自動準備結果無法使用：" + detail + "未套用任何資料，原始結果保留，可重新準備。");
}
