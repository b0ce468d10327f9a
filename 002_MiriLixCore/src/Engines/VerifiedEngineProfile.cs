/*
 * Holds a profile definition and its resolved file paths after verification, and derives a
 * lowercase hex SHA-256 fingerprint from the serialized definition plus its expected hashes; File
 * looks up a path by role or throws PROFILE_INVALID.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MiriLix.Core.Engines;

/// <summary>
/// 已通過 manifest 與檔案雜湊驗證的本機方案。
/// </summary>
public sealed class VerifiedEngineProfile
{
    internal VerifiedEngineProfile(ProfileDefinition definition, IReadOnlyDictionary<string, string> files,
                                   IReadOnlyDictionary<string, string>? expectedHashes = null)
    {
        Definition = definition; Files = files;
        // Sorting by key keeps the fingerprint independent of dictionary order, so hashes {b:2,
        // a:1} always join as "a:1|b:2"; a null map adds nothing.
        string payload = JsonSerializer.Serialize(definition) + string.Join("|", (expectedHashes ?? new Dictionary<string,string>())
            .OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));
        Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
    internal ProfileDefinition Definition { get; }
    internal IReadOnlyDictionary<string, string> Files { get; }
    public string Id => Definition.Id;
    public string Operation => Definition.Operation;
    public string Name => Definition.Name;
    internal string Fingerprint { get; }
    internal string File(string role) => Files.TryGetValue(role, out string? path) ? path
        : throw new StudioException("PROFILE_INVALID", "已驗證方案缺少必要檔案：" + role);
}

internal sealed record ProfileFile(string PackageId, string RelativePath);
