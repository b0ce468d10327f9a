using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MiriLix.Core.Bootstrap;

/// <summary>
/// Saves the database and settings under the studio's data root before the setup replaces the
/// program. Rolling the program back does not restore them, so the snapshot is the way back.
/// </summary>
public static class UpdateSnapshot
{
    private sealed record DataLocation(string Directory);

    /// <summary>
    /// Returns the snapshot folder under update-snapshots, or null when the data root holds neither a
    /// database nor settings. A snapshot that fails or is cancelled part way is removed.
    /// </summary>
    public static string? Create(string dataRoot, string version, CancellationToken ct)
    {
        var root = Path.GetFullPath(dataRoot);
        var settings = Path.Combine(root, "desktop-settings.json");
        var preferences = Path.Combine(root, "Preferences");
        // The studio's data location setting may point the database away from the default Data
        // folder; the snapshot follows it.
        var data = File.Exists(settings) ? JsonSerializer.Deserialize<DataLocation>(File.ReadAllText(settings))?.Directory ?? Path.Combine(root, "Data") : Path.Combine(root, "Data");
        var database = Path.Combine(data, "studio-native.db");
        if (!File.Exists(database) && !File.Exists(settings) && !Directory.Exists(preferences)) return null;
        ct.ThrowIfCancellationRequested();
        var target = Path.Combine(root, "update-snapshots", $"before-{version}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Ids.New()[..8]}");
        var stage = target + ".partial";
        Directory.CreateDirectory(stage);
        try
        {
            // SQLite's backup API gives a consistent copy even if a journal is still pending.
            if (File.Exists(database))
                using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                using (var snapshot = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(stage, "studio-native.db"), Pooling = false }.ToString()))
                { source.Open(); snapshot.Open(); source.BackupDatabase(snapshot); }
            if (File.Exists(settings)) File.Copy(settings, Path.Combine(stage, "desktop-settings.json"));
            if (Directory.Exists(preferences))
                foreach (var file in Directory.EnumerateFiles(preferences, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var copy = Path.Combine(stage, "Preferences", Path.GetRelativePath(preferences, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    File.Copy(file, copy);
                }
            ct.ThrowIfCancellationRequested();
            Directory.Move(stage, target);
            return target;
        }
        catch
        {
            Directory.Delete(stage, true);
            throw;
        }
    }
}
