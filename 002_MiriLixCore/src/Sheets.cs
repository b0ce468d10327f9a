/*
 * Builds image-generation prompts for character and scene reference sheets. Both public overloads,
 * one taking a ReferenceRevision and one taking a SheetSubject, pass kind, name and description to
 * a single private builder, which adds the project's style settings.
 */
using System.Security.Cryptography;
using System.Text;

namespace MiriLix.Core;

// A subject of a reference sheet, tied to the revision and entity it came from.
public sealed record SheetSubject(
    string RevisionId,
    string EntityId,
    string Kind,
    string Name,
    string Description,
    string SheetAssetId)
{
    /// <summary>
    /// A subject counts as ready once a sheet asset id has been recorded, whatever that id's value.
    /// </summary>
    public bool Ready => SheetAssetId != null;
}

public static class CharacterSheets
{
    public static string Prompt(ReferenceRevision reference, ProjectSettings settings) =>
        Prompt(reference.Kind, reference.Name, reference.Description, settings);

    public static string Prompt(SheetSubject subject, ProjectSettings settings) =>
        Prompt(subject.Kind, subject.Name, subject.Description, settings);

    static string Prompt(string kind, string name, string description, ProjectSettings settings)
    {
        var prompt = new StringBuilder();
        // Only the exact kind "scene" selects scene wording; every other kind, including null,
        // gets the character portrait wording.
        bool scene = kind == "scene";
        prompt.Append(scene
            ? "請畫一張場景定位圖，用於後續所有鏡頭的場景參考。"
            : "請畫一張角色定妝圖，用於後續所有鏡頭的角色參考。");
        prompt.Append(scene
            ? "\n構圖：場景全景，視線高度，沒有人物出現，光線平均清楚，能看見主要環境結構與道具。"
            : "\n構圖：單人正面半身，直視鏡頭，表情中性，雙手自然下垂，純淺灰色背景，柔和平均光，全身特徵清楚可辨識。");
        prompt.Append(scene
            ? $"\n場景名稱：{name}"
            : $"\n角色名稱：{name}");
        prompt.Append(scene
            ? $"\n場景設定：{description}"
            : $"\n角色設定：{description}");
        // Unlike StyleClause, these settings are appended untrimmed and the aspect ratio is left
        // out.
        if (!string.IsNullOrWhiteSpace(settings.VisualStyle))
        {
            prompt.Append($"\n整體視覺風格（全片一致）：{settings.VisualStyle}");
        }
        if (!string.IsNullOrWhiteSpace(settings.Tone))
        {
            prompt.Append($"\n氛圍：{settings.Tone}");
        }
        if (!string.IsNullOrWhiteSpace(settings.Constraints))
        {
            prompt.Append($"\n限制：{settings.Constraints}");
        }
        prompt.Append("\n只輸出一張圖，不要文字、不要多格拼貼、不要邊框或水印。");
        return prompt.ToString();
    }
}
