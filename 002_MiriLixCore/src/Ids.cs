namespace MiriLix.Core;

/// <summary>New row and file ids: 32 lowercase hex digits, safe in paths and SQL text.</summary>
public static class Ids
{
    public static string New() => Guid.NewGuid().ToString("N");
}
