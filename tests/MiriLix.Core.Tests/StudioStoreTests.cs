/*
 * Tests StudioStore against a real SQLite database in a fresh temp folder per test. The tests
 * cover projects and episodes, scripts, shots, storyboard import and export, asset import,
 * approval and selection, the recycle bin, backups, legacy import, references with consents and
 * voices, LoRA import, the task state machine, immutable history and schema versions. Media makes
 * tiny real PNG or WAV files with ffmpeg so probing succeeds. Sql writes straight to a database
 * file to build legacy data or to tamper with a store. Running leaves a task holding the GPU with
 * an attempt and a receipt. Most refusals are checked through Throws as StudioException codes, and
 * Dispose deletes the whole folder.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MiriLix.Core.Tests;

public sealed class StudioStoreTests : IDisposable
{
    /// <summary>
    /// A fresh id in the name keeps parallel test classes and reruns apart.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "mirilix-store-" + Ids.New());
    readonly StudioStore store;

    public StudioStoreTests()
    {
        // The store keeps its data under root/data and probes imports with the test host's
        // ffprobe.
        store = new StudioStore(Path.Combine(root, "data")) { MediaProbePath = CloudTestHost.Ffprobe };
        store.Initialize();
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A small real PNG or WAV made by ffmpeg.</summary>
    string Media(string extension) => CloudTestHost.Media(root, Ids.New() + "." + extension,
        ["-f", "lavfi", "-i", .. extension == "wav" ? ["sine=d=1"] : (string[])["color=c=red:s=16x16", "-frames:v", "1"]]);

    /// <summary>Runs SQL on a database file; the values are bound as $0, $1 and so on.</summary>
    internal static void Sql(string database, string sql, params object[] values)
    {
        // Pooling=false closes the file when the connection is disposed, so tests can reopen, copy
        // or delete the database right after.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        // Values bind by position, so the legacy import passes the media folder, the hash and the
        // size as $0, $1 and $2.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i]);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Asserts that action throws StudioException and that its Code equals code.
    /// </summary>
    static void Throws(string code, Action action) => Assert.Equal(code, Assert.Throws<StudioException>(action).Code);

    /// <summary>
    /// Each call also creates a new project, so the episode is the only one in it.
    /// </summary>
    Episode NewEpisode() => store.CreateEpisode(store.CreateProject("作品").Id, "第一集");

    /// <summary>A task that holds the GPU and has a saved receipt, as a running engine leaves it.</summary>
    (string Task, TaskAttempt Attempt) Running(string projectId, string key)
    {
        // AcquireGpu returns a fence that BeginAttempt must receive. An older fence is refused as
        // STALE_LEASE.
        var task = store.CreateTask(projectId, "image.generate", "{}", key);
        var attempt = store.BeginAttempt(task, store.AcquireGpu(task), "local", "{}");
        store.RecordReceipt(attempt.Id, "ext-" + key, "{}");
        return (task, attempt);
    }

    [Fact]
    public void ProjectsAndEpisodesArchiveAndRestore()
    {
        var episode = NewEpisode();
        // An archived episode leaves the project's list and shows up in the archived list.
        store.ArchiveEpisode(episode.Id);
        Assert.Empty(store.ListEpisodes(episode.ProjectId));
        Assert.Equal(episode.Id, store.ListArchivedEpisodes().Single().Id);
        store.ArchiveProject(episode.ProjectId);
        Assert.Empty(store.ListProjects());
        // Once its project is archived, the episode drops out of the archived-episode list too,
        // and it can't be restored until the project is.
        Assert.Empty(store.ListArchivedEpisodes());
        Throws("PROJECT_ARCHIVED", () => store.RestoreEpisode(episode.Id));
        store.RestoreProject(episode.ProjectId);
        store.RestoreEpisode(episode.Id);
        Assert.Equal(episode.ProjectId, store.ListProjects().Single().Id);
        Assert.Equal(episode.Id, store.ListEpisodes(episode.ProjectId).Single().Id);
    }

    [Fact]
    public void ScriptRevisionsNumberUpAndNormalizeLineEnds()
    {
        var episode = NewEpisode();
        // The first save is revision 1 with CRLF stored as LF. The second is revision 2, and the
        // list returns the newest first.
        store.SaveScript(episode.Id, "一\r\n二");
        store.SaveScript(episode.Id, "三");
        Assert.Equal([(2, "三"), (1, "一\n二")], store.ListScripts(episode.Id).Select(s => (s.Revision, s.Text)));
    }

    [Fact]
    public void ShotsAddReviseReorderDuplicateArchive()
    {
        var episode = NewEpisode();
        var first = store.AddShot(episode.Id, new ShotInput("甲", "", 1000));
        var second = store.AddShot(episode.Id, new ShotInput("乙", "台詞", 2000));
        // A 100 ms shot is refused, while 1000 and 2000 ms are accepted.
        Throws("INPUT_INVALID", () => store.AddShot(episode.Id, new ShotInput("丙", "", 100)));
        var revised = store.ReviseShot(first.Id, new ShotInput("甲二", "", 1500));
        // Revising keeps the shot's Id and number but gives it a new RevisionId.
        Assert.Equal((first.Id, 1), (revised.Id, revised.Number));
        Assert.NotEqual(first.RevisionId, revised.RevisionId);
        // Moving the second shot up by one makes it number 1 and pushes the first to 2. The
        // duplicate then becomes 3. Archiving the first leaves 1 and 3, so the numbers are not
        // closed up.
        store.ReorderShot(second.Id, -1);
        var copy = store.DuplicateShot(second.Id);
        store.ArchiveShot(first.Id);
        Assert.Equal([(second.Id, 1, "乙"), (copy.Id, 3, "乙")], store.ListShots(episode.Id).Select(s => (s.Id, s.Number, s.Visual)));
    }

    [Fact]
    public void StoryboardExportsAndImportsBothFormats()
    {
        var episode = NewEpisode();
        store.AddShot(episode.Id, new ShotInput("畫面", "台詞", 1200, "i2v"));
        var file = Path.Combine(root, "board.json");
        store.ExportStoryboard(episode.Id, file);
        var copy = store.CreateEpisode(episode.ProjectId, "第二集");
        // The native format keeps visual, dialogue, duration and route through export and import.
        var native = store.ImportStoryboard(copy.Id, File.ReadAllText(file)).Single();
        Assert.Equal(("畫面", "台詞", 1200, "i2v"), (native.Visual, native.Dialogue, native.DurationMs, native.Route));
        // Snake-case fields and a dialogue array also import, with the lines joined by "\n". It
        // becomes shot 2 because the episode already has one shot.
        var old = store.ImportStoryboard(copy.Id, """{"shots":[{"visual_description":"舊","dialogue":[{"text":"a"},{"text":"b"}],"duration_ms":900,"route":"still_motion"}]}""").Single();
        Assert.Equal(("a\nb", 2), (old.Dialogue, old.Number));
    }

    [Fact]
    public void AssetImportProbesTheManagedCopy()
    {
        var project = store.CreateProject("作品");
        var png = Media("png");
        var image = store.ImportAsset(project.Id, png);
        var audio = store.ImportAsset(project.Id, Media("wav"));
        // Kind comes from probing, and the asset's hash matches the source file's.
        Assert.Equal(("image", "audio", StudioStore.HashFile(png)), (image.Kind, audio.Kind, image.Sha256));
        // The asset points at a copy under the store's assets folder, not at the source.
        Assert.StartsWith(Path.Combine(store.DataDirectory, "assets"), image.Path);
        var renamed = Path.ChangeExtension(png, ".jpg");
        File.Copy(png, renamed);
        // A PNG renamed to .jpg is refused as OUTPUT_INVALID, and the assets folder still holds
        // only the first two copies, so the refused file is not left behind.
        Throws("OUTPUT_INVALID", () => store.ImportAsset(project.Id, renamed));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(store.DataDirectory, "assets")).Length);
    }

    [Fact]
    public void ApproveThenSelectForTheActiveRevision()
    {
        var episode = NewEpisode();
        var shot = store.AddShot(episode.Id, new ShotInput("畫面", "", 1000));
        var image = store.ImportAsset(episode.ProjectId, Media("png"));
        // An unapproved asset can't be selected for a shot.
        Throws("INPUT_INVALID", () => store.SelectAsset(shot.Id, "image", image.Id));
        store.ApproveAsset(image.Id, true);
        store.SelectAsset(shot.Id, "image", image.Id);
        // The selection records the shot's current revision together with the stage.
        Assert.Equal(new Selection(shot.Id, shot.RevisionId, "image", image.Id), store.ListSelections(shot.Id).Single());
        Assert.Equal(image.Id, store.ListShotAssets(shot.Id, "image").Single().Id);
        var changed = store.ImportAsset(episode.ProjectId, Media("png"));
        File.AppendAllText(changed.Path, "x");
        // Changing the managed copy after import makes approval fail its hash check.
        Throws("ASSET_HASH_MISMATCH", () => store.ApproveAsset(changed.Id, true));
    }

    [Fact]
    public void RecycleBinArchivesRestoresAndDeletesOnlyUnreferencedImports()
    {
        var project = store.CreateProject("作品");
        var kept = store.ImportAsset(project.Id, Media("png"));
        var gone = store.ImportAsset(project.Id, Media("png"));
        // A file can only be deleted once its asset is archived.
        Throws("ASSET_NOT_ARCHIVED", () => store.DeleteUnreferencedAssetFile(gone.Id));
        store.ApproveAsset(kept.Id, true);
        store.ArchiveAsset(kept.Id);
        store.ArchiveAsset(gone.Id);
        Assert.Empty(store.ListAssets(project.Id));
        Assert.Equal(2, store.ListArchivedAssets(project.Id).Count);
        // The approved asset stays ASSET_RETAINED even when archived. Only the unapproved import
        // is deleted.
        Throws("ASSET_RETAINED", () => store.DeleteUnreferencedAssetFile(kept.Id));
        store.DeleteUnreferencedAssetFile(gone.Id);
        Assert.False(File.Exists(gone.Path));
        // A deleted asset can't come back: restoring it is refused as ASSET_MISSING.
        Throws("ASSET_MISSING", () => store.RestoreAsset(gone.Id));
        store.RestoreAsset(kept.Id);
        Assert.Equal(kept.Id, store.ListAssets(project.Id).Single().Id);
        Assert.Empty(store.ListArchivedAssets(project.Id));
    }

    [Fact]
    public void BackupRestoresIntoANewFolderAndInterruptsLiveWork()
    {
        var episode = NewEpisode();
        var image = store.ImportAsset(episode.ProjectId, Media("png"));
        // The task holds the GPU when the backup is made, so the restore has live work to deal
        // with.
        var (task, _) = Running(episode.ProjectId, "k");
        var binned = store.CreateProject("回收區作品");
        var binnedImage = store.ImportAsset(binned.Id, Media("png"));
        store.ArchiveProject(binned.Id);
        var zip = Path.Combine(root, "backup.zip");
        store.CreateBackup(zip);
        var target = Path.Combine(root, "restored");
        // RestoreBackup is static and writes into a new folder. The restored store is opened
        // without calling Initialize.
        StudioStore.RestoreBackup(zip, target);
        var restored = new StudioStore(target);
        // VerifyAsset on the restored copy does not throw.
        restored.VerifyAsset(restored.ListAssets(episode.ProjectId).Single(a => a.Id == image.Id));
        Assert.Equal(episode.Id, restored.ListEpisodes(episode.ProjectId).Single().Id);
        // A task that was running at backup time comes back "interrupted" with
        // PROCESS_RECOVERY_REQUIRED.
        Assert.Equal(("interrupted", "PROCESS_RECOVERY_REQUIRED"), (restored.GetTask(task).State, restored.GetTask(task).Error));
        // A project in the recycle bin keeps its files too, so restoring it later finds them.
        restored.RestoreProject(binned.Id);
        restored.VerifyAsset(restored.ListAssets(binned.Id).Single(a => a.Id == binnedImage.Id));
        // A second restore into the same folder is refused.
        Throws("RESTORE_TARGET_EXISTS", () => StudioStore.RestoreBackup(zip, target));
    }

    [Fact]
    public void LegacyDatabaseImportsIntoANewFolder()
    {
        var media = Directory.CreateDirectory(Path.Combine(root, "old-media")).FullName;
        var png = Media("png");
        File.Copy(png, Path.Combine(media, "a.png"));
        var legacy = Path.Combine(root, "legacy.db");
        // Builds a legacy schema. s1 has order_index 5 and an object visual; s2 is archived and
        // has a bare-string visual. The asset resolves through a storage root to a real PNG with
        // its true hash and size.
        Sql(legacy, """
            CREATE TABLE projects(id,title);CREATE TABLE episodes(id,project_id,title);CREATE TABLE script_revisions(id,episode_id,revision_no,original_text);
            CREATE TABLE shots(id,episode_id,order_index,active_revision_id,archived_at);CREATE TABLE shot_revisions(id,shot_id,revision_no,visual_json,dialogue_json,duration_ms,route);
            CREATE TABLE storage_roots(id,absolute_path);CREATE TABLE assets(id,project_id,root_id,relative_path,sha256,bytes,state);
            CREATE TABLE approvals(id,asset_id,decision,decided_at);CREATE TABLE shot_selection_events(shot_id,shot_revision_id,stage,asset_id,created_at,selection_version);
            INSERT INTO projects VALUES('p','舊作');INSERT INTO episodes VALUES('e','p','一');INSERT INTO script_revisions VALUES('sc','e',1,'劇本');
            INSERT INTO shots VALUES('s1','e',5,'r1',NULL),('s2','e',3,'r2','2024-01-01');
            INSERT INTO shot_revisions VALUES('r1','s1',1,'{"visual_description":"畫面"}','[{"text":"你好"}]',1000,'still_motion'),('r2','s2',1,'"舊"','[]',1000,'still_motion');
            INSERT INTO storage_roots VALUES('root',$0);INSERT INTO assets VALUES('a','p','root','a.png',$1,$2,'ready');
            INSERT INTO approvals VALUES('ap','a','approved','2024');INSERT INTO shot_selection_events VALUES('s1','r1','image','a','2024',1);
            """, media, StudioStore.HashFile(png), new FileInfo(png).Length);
        var target = Path.Combine(root, "imported");
        var report = StudioStore.ImportLegacyDatabase(legacy, target, CloudTestHost.Ffprobe);
        // Shots counts both legacy shots, including the archived s2.
        Assert.Equal((1, 1, 1, 2, 1), (report.Projects, report.Episodes, report.Scripts, report.Shots, report.Assets));
        var imported = new StudioStore(target);
        // Only s1 is listed, and order_index 5 becomes shot number 1.
        var shot = imported.ListShots("e").Single();
        Assert.Equal(("s1", 1, "畫面", "你好"), (shot.Id, shot.Number, shot.Visual, shot.Dialogue));
        // The legacy approval and selection rows carry over.
        Assert.True(imported.ListAssets("p").Single().Approved);
        Assert.Equal("a", imported.ListSelections("s1").Single().AssetId);
        // The legacy database is kept in the target as legacy-preserved.db.
        Assert.True(File.Exists(Path.Combine(target, "legacy-preserved.db")));
        Throws("IMPORT_TARGET_EXISTS", () => StudioStore.ImportLegacyDatabase(legacy, target, CloudTestHost.Ffprobe));
        var inPlace = Directory.CreateDirectory(Path.Combine(root, "in-place")).FullName;
        File.Copy(legacy, Path.Combine(inPlace, "studio-native.db"));
        // A legacy file placed as studio-native.db is refused by Initialize, so legacy data goes
        // in only through ImportLegacyDatabase into a new folder.
        Throws("LEGACY_DATABASE", new StudioStore(inPlace).Initialize);
    }

    [Fact]
    public void ReferencesConsentsAndVoicesBindToShots()
    {
        var episode = NewEpisode();
        var photo = store.ImportAsset(episode.ProjectId, Media("png"));
        var sample = store.ImportAsset(episode.ProjectId, Media("wav"));
        // A consent whose expiry has already passed can't be added.
        Throws("CONSENT_EXPIRED", () => store.AddConsent("甲", "肖像", photo.Id, DateTimeOffset.UtcNow.AddDays(-1)));
        var consent = store.AddConsent("甲", "肖像與聲音", photo.Id, DateTimeOffset.UtcNow.AddDays(1));
        var first = store.SaveReference(episode.ProjectId, "character", "甲", "描述", [photo.Id], consentId: consent.Id);
        // Passing first.EntityId saves revision 2 of the same entity, and the list shows only that
        // latest revision.
        var second = store.SaveReference(episode.ProjectId, "character", "甲", "新描述", [], first.EntityId, consent.Id);
        Assert.Equal((second.Id, 2), store.ListReferences(episode.ProjectId, "character").Select(r => (r.Id, r.Revision)).Single());
        // The version "latest" is refused as VERSION_REQUIRED, while "v1" is accepted next.
        Throws("VERSION_REQUIRED", () => store.AddVoice(episode.ProjectId, "聲音", "tts", "latest", "{}"));
        // The $$ raw string takes {{ }} as interpolation, so the sample's id lands inside the JSON
        // braces.
        var voice = store.AddVoice(episode.ProjectId, "聲音", "tts", "v1", $$"""{"referenceAssetId":"{{sample.Id}}"}""", consent.Id);
        Assert.Equal((consent.Id, voice.Id), (store.ListConsents(episode.ProjectId).Single().Id, store.ListVoices(episode.ProjectId).Single().Id));
        store.AddShot(episode.Id, new ShotInput("畫面", "", 1000, CharacterRevisionIds: [second.Id], VoiceProfileId: voice.Id));
        var sheet = store.AttachReferenceSheet(second.Id, photo.Id);
        var shot = store.ListShots(episode.Id).Single();
        // Attaching the sheet makes a new revision, and the shot now points at it instead of
        // second.
        Assert.Equal((sheet.Id, voice.Id), (shot.CharacterRevisionIds!.Single(), shot.VoiceProfileId));
        // second is no longer current, so attaching to it again is STALE_REFERENCE.
        Throws("STALE_REFERENCE", () => store.AttachReferenceSheet(second.Id, photo.Id));
        // An expiry given in a zone ahead of UTC ends at its instant, not hours later.
        var brief = store.AddConsent("乙", "肖像", photo.Id, DateTimeOffset.UtcNow.AddSeconds(1).ToOffset(TimeSpan.FromHours(8)));
        // Waits 1.5 s, past the 1 s expiry.
        Thread.Sleep(1500);
        Throws("CONSENT_REQUIRED", () => store.SaveReference(episode.ProjectId, "character", "乙", "描述", [photo.Id], consentId: brief.Id));
    }

    [Fact]
    public void LoraImportKeepsAVerifiedCopy()
    {
        var project = store.CreateProject("作品");
        // The file is laid out as an 8-byte header length, the JSON header, then 4 data bytes for
        // the one F32 value at data_offsets [0,4].
        var header = Encoding.UTF8.GetBytes("""{"__metadata__":{"base":"sdxl"},"w":{"dtype":"F32","shape":[1],"data_offsets":[0,4]}}""");
        var file = Path.Combine(root, "style.safetensors");
        File.WriteAllBytes(file, [.. BitConverter.GetBytes((ulong)header.Length), .. header, 0, 0, 0, 0]);
        // Import is refused until the license flag is true.
        Throws("LICENSE_REQUIRED", () => store.ImportLora(project.Id, file, "風格", "CC-BY", false, "sdxl", "image"));
        var lora = store.ImportLora(project.Id, file, "風格", "CC-BY", true, "sdxl", "image");
        Assert.Equal((lora.Id, StudioStore.HashFile(file)), store.ListLoras(project.Id).Select(l => (l.Id, l.Sha256)).Single());
        var truncated = Path.Combine(root, "cut.safetensors");
        // The truncated file has the same header but lacks the 4 data bytes the header declares.
        File.WriteAllBytes(truncated, [.. BitConverter.GetBytes((ulong)header.Length), .. header]);
        Throws("LORA_FORMAT_INVALID", () => store.ImportLora(project.Id, truncated, "風格", "CC-BY", true, "sdxl", "image"));
        // Only the verified copy is left in the loras folder. The truncated import leaves nothing.
        Assert.Single(Directory.GetFiles(Path.Combine(store.DataDirectory, "loras")));
    }

    [Fact]
    public void TasksFollowIdempotencyCancelAndRetryRules()
    {
        var project = store.CreateProject("作品");
        var queued = store.CreateTask(project.Id, "image.generate", """{"a":1}""", "key");
        // The same key with the same payload returns the existing task. A different payload under
        // that key is IDEMPOTENCY_CONFLICT.
        Assert.Equal(queued, store.CreateTask(project.Id, "image.generate", """{"a":1}""", "key"));
        Throws("IDEMPOTENCY_CONFLICT", () => store.CreateTask(project.Id, "image.generate", """{"a":2}""", "key"));
        // A queued task keeps its project from being archived.
        Throws("PROJECT_BUSY", () => store.ArchiveProject(project.Id));
        store.RequestCancel(queued);
        Assert.Equal("cancelled", store.GetTask(queued).State);
        // A queued task cancels at once, and a cancelled task can't be retried.
        Throws("TASK_STATE_CONFLICT", () => store.RetryTask(queued));

        var (running, attempt) = Running(project.Id, "run");
        // The running task holds the GPU, so another task's acquire is GPU_BUSY.
        Throws("GPU_BUSY", () => store.AcquireGpu(store.CreateTask(project.Id, "image.generate", "{}", "waiting")));
        store.RequestCancel(running);
        // A running task only moves to cancel_requested. It becomes cancelled once the attempt
        // completes with a confirmed stop.
        Assert.Equal("cancel_requested", store.GetTask(running).State);
        store.CompleteAttemptAfterConfirmedStop(attempt.Id, true, [], "{}");
        Assert.Equal("cancelled", store.GetTask(running).State);

        var failing = store.CreateTask(project.Id, "image.generate", "{}", "fail");
        var fence = store.AcquireGpu(failing);
        // A task that holds the lease but has no finished attempt can't be retried.
        Throws("RECONCILE_REQUIRED", () => store.RetryTask(failing));
        Throws("STALE_LEASE", () => store.BeginAttempt(failing, fence - 1, "local", "{}"));
        // The attempt fails with ENGINE_FAILED, which the task keeps as its Error. Retry then puts
        // it back to queued.
        store.CompleteAttemptAfterConfirmedStop(store.BeginAttempt(failing, fence, "local", "{}").Id, false, [], "{}", "ENGINE_FAILED");
        Assert.Equal(("failed", "ENGINE_FAILED"), (store.GetTask(failing).State, store.GetTask(failing).Error));
        store.RetryTask(failing);
        Assert.Equal("queued", store.GetTask(failing).State);
    }

    [Fact]
    public void HistoryTablesRefuseUpdateAndDelete()
    {
        store.SaveScript(NewEpisode().Id, "劇本");
        foreach (var sql in new[] { "UPDATE script_revisions SET text='x'", "DELETE FROM script_revisions" })
            Assert.Contains("immutable history", Assert.Throws<SqliteException>(() => Sql(store.DatabasePath, sql)).Message);
        // Initialize runs again without error on an existing store.
        store.Initialize();
        Sql(store.DatabasePath, "UPDATE native_schema SET version=4");
        // A schema version of 4 is refused as SCHEMA_VERSION.
        Throws("SCHEMA_VERSION", store.Initialize);
    }

    [Fact]
    public void RestoreMigratesVersionOneAndRefusesNewerBackups()
    {
        var project = store.CreateProject("作品");
        var (task, attempt) = Running(project.Id, "k");
        var output = store.ImportGeneratedAsset(project.Id, Media("png"), task);
        // The output is recorded as generated by the task before the backup is taken.
        store.CompleteAttemptAfterConfirmedStop(attempt.Id, true, [output.Id], "{}");
        var zip = Path.Combine(root, "backup.zip");
        store.CreateBackup(zip);
        // Extracts the backup, runs sql on its database and zips the folder again under a new
        // name.
        string Rewrite(string name, string sql)
        {
            var dir = Path.Combine(root, name);
            ZipFile.ExtractToDirectory(zip, dir);
            Sql(Path.Combine(dir, "studio-native.db"), sql);
            ZipFile.CreateFromDirectory(dir, dir + ".zip");
            return dir + ".zip";
        }
        // A version 1 database had no origin or task columns, so its outputs read as imported.
        StudioStore.RestoreBackup(Rewrite("v1", "UPDATE native_schema SET version=1;UPDATE assets SET origin='imported',task_id=NULL"), Path.Combine(root, "r1"));
        var restored = new StudioStore(Path.Combine(root, "r1")).ListAllAssets(project.Id).Single();
        // After restore, the asset reads as generated by the task again.
        Assert.Equal(("generated", task), (restored.Origin, restored.TaskId));
        Throws("BACKUP_INVALID", () => StudioStore.RestoreBackup(Rewrite("v4", "UPDATE native_schema SET version=4"), Path.Combine(root, "r4")));
        // A backup with version 4 is refused, and no target folder is left behind.
        Assert.False(Directory.Exists(Path.Combine(root, "r4")));
    }
}
