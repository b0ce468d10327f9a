/*
 * Installs an application payload into a root directory in these steps: verify the archive hash,
 * extract into "staging", check each listed file's hash and that nothing else was extracted, then
 * swap staging into "app" while keeping the replaced version as "previous". A "setup.lock" file
 * opened with no sharing makes a concurrent install or rollback on the same root fail while it is
 * held. A JSON journal records the extracting, switching, installed or rolled_back state. Rollback
 * restores "previous".
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriLix.Core.Bootstrap;

public sealed record ApplicationInstallReceipt(string Version, string PayloadSha256, DateTimeOffset InstalledAt, string? PreviousDirectory);

public sealed class ApplicationInstaller
{
    private readonly string root;

    public ApplicationInstaller(string installRoot) => root = Path.GetFullPath(installRoot);

    public string ApplicationPath => Path.Combine(root, "app", "MiriLixStudio.exe");

    public async Task InstallAsync(string archive, ApplicationPayload payload, CancellationToken ct = default)
    {
        Directory.CreateDirectory(root);
        // A root that is a reparse point, such as a symlink or junction, is rejected before
        // anything is written inside it.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("INSTALL_ROOT_REPARSE");
        await using var guard = new FileStream(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = Path.Combine(root, "app");
        var stage = Path.Combine(root, "staging");
        var previous = Path.Combine(root, "previous");
        var journal = Path.Combine(root, "setup-journal.json");
        // Runs before any new work, so an earlier switch that was interrupted between its two
        // moves gets its old version back first.
        Recover(current, previous);
        if (!await BootstrapService.VerifyFileAsync(archive, payload.Bytes, payload.Sha256, ct)) throw new InvalidDataException("APPLICATION_PAYLOAD_HASH_INVALID");
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < payload.InstalledBytes) throw new IOException("DISK_FULL");
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        BootstrapService.AtomicWrite(journal, "{\"state\":\"extracting\"}");
        BootstrapService.SafeExtract(archive, stage, payload.InstalledBytes);

        foreach (var file in payload.Files) if (!await BootstrapService.VerifyFileAsync(BootstrapService.SafeChild(stage, file.Path), file.Bytes, file.Sha256, ct)) throw new InvalidDataException("APPLICATION_FILE_HASH_INVALID");
        if (!File.Exists(Path.Combine(stage, "MiriLixStudio.exe"))) throw new InvalidDataException("APPLICATION_ENTRYPOINT_MISSING");
        // Relative paths use forward slashes to match the payload list. Both lists are sorted and
        // compared as sequences, so an extra file, a missing file or a duplicate entry in
        // payload.Files fails here.
        if (!Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(stage, f).Replace('\\', '/')).Order().SequenceEqual(payload.Files.Select(f => f.Path).Order())) throw new InvalidDataException("APPLICATION_EXTRA_FILES");
        ct.ThrowIfCancellationRequested();
        // Only one prior version is kept; the older one is discarded before the switch.
        if (Directory.Exists(previous)) Directory.Delete(previous, true);

        BootstrapService.AtomicWrite(journal, "{\"state\":\"switching\"}");
        var hasPrevious = false;
        try
        {
            if (Directory.Exists(current)) { Directory.Move(current, previous); hasPrevious = true; }
            Directory.Move(stage, current);
            BootstrapService.AtomicWrite(Path.Combine(root, "receipt.json"), JsonSerializer.Serialize(new ApplicationInstallReceipt(payload.Version, payload.Sha256, DateTimeOffset.UtcNow, hasPrevious ? "previous" : null)));
            BootstrapService.AtomicWrite(journal, "{\"state\":\"installed\"}");
        }
        catch
        {
            // Restores the old version only when "app" is gone, for example when the staging move
            // fails after "app" was already moved to "previous".
            if (!Directory.Exists(current) && hasPrevious) Directory.Move(previous, current);
            throw;
        }
    }

    public void Rollback()
    {
        using var guard = new FileStream(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = Path.Combine(root, "app");
        var previous = Path.Combine(root, "previous");
        if (!Directory.Exists(previous)) throw new InvalidOperationException("NO_PREVIOUS_VERSION");
        // The suffix is Unix-epoch milliseconds, so each rollback gets a separate folder.
        var failed = Path.Combine(root, "failed-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Directory.Move(current, failed);
        try { Directory.Move(previous, current); BootstrapService.AtomicWrite(Path.Combine(root, "setup-journal.json"), "{\"state\":\"rolled_back\"}"); }
        catch { Directory.Move(failed, current); throw; }
    }

    private static void Recover(string current, string previous)
    {
        // Handles only the case where "app" is missing and "previous" exists; a present "app" is
        // left untouched.
        if (!Directory.Exists(current) && Directory.Exists(previous)) Directory.Move(previous, current);
    }
}

public sealed record EnvironmentCheck(string Name, string Status, string Detail);
public sealed record PackageFile(string Path, long Bytes, string Sha256);
public sealed record BootstrapPackage(string Id, string Version, string Name, string Kind, string Url, long Bytes, long InstalledBytes, string Sha256, string License, string LicenseUrl, string Handler, IReadOnlyList<PackageFile> Files);
