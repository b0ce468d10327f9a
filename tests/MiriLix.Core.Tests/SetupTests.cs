/*
 * Tests ApplicationInstaller, UpdateSnapshot and SetupPlatform against an install root inside a
 * temp folder. Pack writes a zip of two small files whose text names the version, one of them in a
 * subfolder. It also builds an ApplicationPayload that lists each file's UTF-8 byte count and
 * uppercase SHA-256 hex, along with the zip's own hash and length. Its flags add a file that is
 * not listed, or hash "tampered" instead of the real content. Install packs a version and installs
 * it, and Studio and Receipt read the results back from disk. The tests cover a fresh install, an
 * update with a data snapshot and a kept previous version, refused payloads, rollback, and the
 * platform rules.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MiriLix.Core.Bootstrap;

namespace MiriLix.Core.Tests;

public sealed class SetupTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("mirilix-setup-").FullName;
    /// <summary>
    /// The install root sits inside the temp folder, so Dispose removes it together with the zips.
    /// </summary>
    string Root => Path.Combine(dir, "install");
    public void Dispose() => Directory.Delete(dir, true);

    (string Zip, ApplicationPayload Payload) Pack(string version, bool extraFile = false, bool wrongHash = false)
    {
        // runtimes/native.dll checks that nested entries are installed under their subfolder.
        var files = new Dictionary<string, string> { ["MiriLixStudio.exe"] = "studio " + version, ["runtimes/native.dll"] = "native " + version };
        var zip = Path.Combine(dir, Guid.NewGuid() + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in extraFile ? files.Append(new("extra.dll", "x")) : files)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        // With wrongHash, sizes stay correct but every hash is taken over "tampered", so only the
        // hash check can fail.
        var listed = files.Select(f => new PackageFile(f.Key, Encoding.UTF8.GetByteCount(f.Value), Hash(Encoding.UTF8.GetBytes(wrongHash ? "tampered" : f.Value)))).ToList();
        var bytes = File.ReadAllBytes(zip);
        // The whole-zip hash and length are taken after the archive is disposed, so they cover the
        // finished file.
        return (zip, new ApplicationPayload(version, Hash(bytes), bytes.Length, 1 << 20, listed));
    }
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Each call uses a new installer, so everything that survives between versions is on disk.
    /// </summary>
    async Task Install(string version) { var (zip, payload) = Pack(version); await new ApplicationInstaller(Root).InstallAsync(zip, payload); }
    string Studio(string folder) => File.ReadAllText(Path.Combine(Root, folder, "MiriLixStudio.exe"));
    ApplicationInstallReceipt Receipt() => JsonSerializer.Deserialize<ApplicationInstallReceipt>(File.ReadAllText(Path.Combine(Root, "receipt.json")))!;

    [Fact]
    public async Task FreshInstallWritesAppAndReceiptWithoutSnapshot()
    {
        // With no data folder yet, there is nothing to snapshot and Create returns null.
        Assert.Null(UpdateSnapshot.Create(Path.Combine(dir, "data"), "1.0.0", default));
        await Install("1.0.0");
        Assert.Equal("studio 1.0.0", File.ReadAllText(new ApplicationInstaller(Root).ApplicationPath));
        Assert.Equal("native 1.0.0", File.ReadAllText(Path.Combine(Root, "app", "runtimes", "native.dll")));
        // A first install records its version and no previous directory.
        Assert.Equal(("1.0.0", (string?)null), (Receipt().Version, Receipt().PreviousDirectory));
    }

    [Fact]
    public async Task UpdateSnapshotsDataAndKeepsOldVersionAsPrevious()
    {
        var data = Path.Combine(dir, "data");
        var elsewhere = Directory.CreateDirectory(Path.Combine(dir, "elsewhere")).FullName;
        // The database lives outside the data folder. desktop-settings.json points Directory at
        // it, and the snapshot must follow that setting to copy it. Pooling=false releases the
        // file on dispose.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(elsewhere, "studio-native.db")};Pooling=false"))
        { db.Open(); using var command = db.CreateCommand(); command.CommandText = "CREATE TABLE t(v TEXT); INSERT INTO t VALUES($v)"; command.Parameters.AddWithValue("$v", "kept"); command.ExecuteNonQuery(); }
        Directory.CreateDirectory(Path.Combine(data, "Preferences"));
        File.WriteAllText(Path.Combine(data, "Preferences", "ai.json"), "{}");
        File.WriteAllText(Path.Combine(data, "desktop-settings.json"), JsonSerializer.Serialize(new { Directory = elsewhere }));
        await Install("1.0.0");

        // The snapshot is taken before 2.0.0 is installed and is named for the version being
        // installed.
        var snapshot = UpdateSnapshot.Create(data, "2.0.0", default)!;
        await Install("2.0.0");

        Assert.StartsWith(Path.Combine(data, "update-snapshots"), snapshot);
        // The snapshot holds the settings file and the Preferences folder from the data folder.
        Assert.True(File.Exists(Path.Combine(snapshot, "desktop-settings.json")) && File.Exists(Path.Combine(snapshot, "Preferences", "ai.json")));
        using (var copy = new SqliteConnection($"Data Source={Path.Combine(snapshot, "studio-native.db")};Pooling=false"))
        { copy.Open(); using var command = copy.CreateCommand(); command.CommandText = "SELECT v FROM t"; Assert.Equal("kept", command.ExecuteScalar()); }
        // After the update, app holds 2.0.0 and the earlier install moves to the "previous"
        // folder.
        Assert.Equal(("studio 2.0.0", "studio 1.0.0"), (Studio("app"), Studio("previous")));
        Assert.Equal(("2.0.0", "previous"), (Receipt().Version, Receipt().PreviousDirectory));
    }

    /// <summary>
    /// The cases are a listed hash that does not match, and an archive entry missing from the
    /// manifest. Each throws InvalidDataException with the code as its message.
    /// </summary>
    [Theory]
    [InlineData(false, true, "APPLICATION_FILE_HASH_INVALID")]
    [InlineData(true, false, "APPLICATION_EXTRA_FILES")]
    public async Task BadPayloadIsRefusedAndInstalledVersionKept(bool extraFile, bool wrongHash, string code)
    {
        await Install("1.0.0");
        var (zip, payload) = Pack("2.0.0", extraFile, wrongHash);
        Assert.Equal(code, (await Assert.ThrowsAsync<InvalidDataException>(() => new ApplicationInstaller(Root).InstallAsync(zip, payload))).Message);
        // A refused update leaves the app folder and the receipt at 1.0.0.
        Assert.Equal(("studio 1.0.0", "1.0.0"), (Studio("app"), Receipt().Version));
    }

    [Fact]
    public async Task RollbackRestoresPreviousVersion()
    {
        await Install("1.0.0");
        await Install("2.0.0");
        // Rollback puts 1.0.0 back in app. A second rollback then finds no previous version.
        new ApplicationInstaller(Root).Rollback();
        Assert.Equal("studio 1.0.0", Studio("app"));
        Assert.Equal("NO_PREVIOUS_VERSION", Assert.Throws<InvalidOperationException>(new ApplicationInstaller(Root).Rollback).Message);
    }

    /// <summary>
    /// Install needs Windows 11 and an X64 process. An Arm64 OS running an X64 process is allowed,
    /// but an Arm64 or X86 process is refused.
    /// </summary>
    [Theory]
    [InlineData(true, Architecture.X64, Architecture.X64, true)]
    [InlineData(true, Architecture.Arm64, Architecture.X64, true)]
    [InlineData(false, Architecture.X64, Architecture.X64, false)]
    [InlineData(true, Architecture.Arm64, Architecture.Arm64, false)]
    [InlineData(true, Architecture.X86, Architecture.X64, false)]
    public void PlatformNeedsWindows11AndX64Process(bool windows11, Architecture os, Architecture process, bool allowed) =>
        Assert.Equal(allowed, SetupPlatform.CanInstall(windows11, os, process));
}
