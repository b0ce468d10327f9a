using System.Security.Cryptography;
using System.Text;

namespace MiriLix.Core;

// Shared seed and project-level style wording for shot requests.
public static class ConsistencyLock
{
    // Zero means "derive it from the project identity, deterministically".
    // This makes every run of a given project render with the same seed.
    public static int Seed(string projectId, ProjectSettings settings)
    {
        // A nonzero seed set in the project settings always wins over the derived one.
        if (settings.Seed != 0)
        {
            return settings.Seed;
        }
        return Derive(projectId);
    }

    static int Derive(string projectId)
    {
        // The prefix is part of the hashed input, so changing it changes every derived seed.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("mirilix.seed/1:" + projectId));
        // & binds tighter than |, so the sign bit is cleared and then the low bit is set. The
        // result is positive and odd, so it is never zero. For example, 0xFFFFFFFF gives
        // 0x7FFFFFFF.
        return (int)BitConverter.ToUInt32(digest, 0) & int.MaxValue | 1;
    }

    public static string StyleClause(ProjectSettings settings)
    {
        var clause = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(settings.VisualStyle))
        {
            clause.Append("\n整體視覺風格（全片一致，不因鏡頭改變）：").Append(settings.VisualStyle.Trim());
        }
        if (!string.IsNullOrWhiteSpace(settings.Tone))
        {
            clause.Append("\n氛圍：").Append(settings.Tone.Trim());
        }
        if (!string.IsNullOrWhiteSpace(settings.Constraints))
        {
            clause.Append("\n限制：").Append(settings.Constraints.Trim());
        }
        // The aspect line is always present, even when every other setting is blank.
        clause.Append("\n畫面比例：").Append(settings.Aspect);
        return clause.ToString();
    }

    // The shot description is kept intact and the style clause is appended
    // after it rather than interleaved.
    public static string ShotPrompt(Shot shot, ProjectSettings settings, int maxLength = int.MaxValue)
    {
        string style = StyleClause(settings);
        string description = shot.Visual.Trim();
        if (description.Length + style.Length <= maxLength)
        {
            return description + style;
        }
        // Too long: the description is shortened to leave room for the whole
        // style clause; if even that does not fit, only the clause is kept,
        // cut to the limit.
        int roomForDescription = maxLength - style.Length - 1;
        if (roomForDescription > 0)
        {
            return description.Substring(0, roomForDescription) + "…" + style;
        }
        // With no description in front, the clause's leading newline is dropped before cutting.
        string trimmed = style.TrimStart('\n');
        return trimmed.Substring(0, Math.Min(trimmed.Length, maxLength));
    }
}
