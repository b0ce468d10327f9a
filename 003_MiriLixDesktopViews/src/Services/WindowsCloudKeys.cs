using System.Runtime.InteropServices;
using MiriLix.Core;
using MiriLix.Core.Cloud;

namespace MiriLix.Desktop.Services;

/// <summary>
/// API keys as generic credentials "MiriLixStudio/AI/{provider}" in the current user's Windows
/// Credential Manager, kept on this machine only (not roamed). Keys never reach a settings file.
/// </summary>
internal sealed class WindowsCloudKeys : ICloudKeys
{
    private const uint GenericType = 1, PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    private static string Target(string provider) => "MiriLixStudio/AI/" + provider;

    public bool Has(string provider) => Read(provider) is { Length: > 0 };

    /// <summary>A missing or unreadable credential gives null, which callers treat as no key.</summary>
    public string? Read(string provider)
    {
        if (!CredRead(Target(provider), GenericType, 0, out var handle)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            return credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0 ? null
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / sizeof(char));
        }
        finally { CredFree(handle); }
    }

    /// <summary>
    /// Surrounding spaces from a paste are dropped; what is left must be 8 to 1200 characters with
    /// no whitespace. The unmanaged copy of the key is zeroed before it is freed.
    /// </summary>
    public void Save(string provider, string key)
    {
        key = (key ?? "").Trim();
        if (key.Length is < 8 or > 1200 || key.Any(char.IsWhiteSpace))
            throw new StudioException("CLOUD_KEY_INVALID", "API key 格式無效：不能含空白，長度須在 8–1200 字元之間。");
        var blob = Marshal.StringToCoTaskMemUni(key);
        try
        {
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = Target(provider),
                CredentialBlob = blob,
                CredentialBlobSize = (uint)(key.Length * sizeof(char)),
                Persist = PersistLocalMachine,
                UserName = provider,
            };
            if (!CredWrite(ref credential, 0))
                throw new StudioException("CLOUD_KEY_SAVE_FAILED", $"Windows 認證管理員無法保存 API key（錯誤 {Marshal.GetLastWin32Error()}）。");
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    /// <summary>A key that is already gone counts as removed.</summary>
    public void Delete(string provider)
    {
        if (CredDelete(Target(provider), GenericType, 0)) return;
        var error = Marshal.GetLastWin32Error();
        if (error != ErrorNotFound)
            throw new StudioException("CLOUD_KEY_DELETE_FAILED", $"Windows 認證管理員無法移除 API key（錯誤 {error}）。");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
