/*
 * Keeps a studio's projects, episodes, scripts, shots, character and scene references, media
 * files, generation tasks and pipeline runs in one SQLite database, with media and LoRA files
 * copied into the data directory. Most access goes through Read or Write, which take the shared
 * gate lock and open a fresh connection. Write wraps the callback in a transaction, so a thrown
 * exception undoes all of it. Much state is kept as append-only history: approvals, selections,
 * retirements and revisions add rows, and the newest row by seq or revision_no is the current
 * value. Backup, restore and legacy import each build in a staging or fresh directory before the
 * result is exposed.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiriLix.Core.Cloud;
using MiriLix.Core.Engines;
using System.Security.Cryptography;
namespace MiriLix.Core;
public sealed partial class StudioStore{
 /// <summary>
 /// MapRun reads these columns by position, so the column order here and the mapper must change
 /// together.
 /// </summary>
 const string RunQuery="SELECT id,project_id,episode_id,state,stage,detail FROM pipeline_runs";
 /// <summary>
 /// Joins each shot to its active revision and left-joins the reference bindings, so shots without
 /// bindings still appear with null scene, characters and voice. MapShot reads these eleven columns
 /// by position. Callers append their own WHERE or JOIN clause.
 /// </summary>
 const string ShotQuery="SELECT s.id,s.episode_id,r.id,s.number,r.visual,r.dialogue,r.duration_ms,r.route,b.scene_revision_id,b.character_revision_ids,b.voice_profile_id FROM shots s JOIN shot_revisions r ON s.active_revision_id=r.id LEFT JOIN shot_reference_bindings b ON b.shot_revision_id=r.id";
 /// <summary>
 /// gate serialises Read, Write and CreateBackup on this instance only. It is an instance field, so
 /// two StudioStore objects on the same directory do not share it. C# lock is re-entrant, so nested
 /// Read calls inside a Write on the same thread do not deadlock.
 /// </summary>
 readonly object gate=new();public string DataDirectory{get;}public string DatabasePath=>Path.Combine(DataDirectory,"studio-native.db");
 /// <summary>
 /// The directory is made absolute once, so ManagedAssetPath's prefix check compares full paths.
 /// Nothing is created here; Initialize creates the directory and the schema.
 /// </summary>
 public StudioStore(string dataDirectory){DataDirectory=Path.GetFullPath(dataDirectory);}
 /// <summary>
 /// Archiving and restoring never change the asset row. Each adds a retirement row, and the newest
 /// row by seq is the asset's state. Archiving twice simply adds a second archived entry.
 /// </summary>
 public void ArchiveAsset(string assetId)=>ChangeAssetRetirement(assetId,"archived");
 public void RestoreAsset(string assetId)=>ChangeAssetRetirement(assetId,"active");
 /// <summary>
 /// Refuses when the asset row is missing or its managed file is gone, so a retirement can only be
 /// toggled while the file exists. ManagedAssetPath also throws if the stored path leaves the data
 /// directory.
 /// </summary>
 void ChangeAssetRetirement(string assetId,string state)=>Write(db=>{var path=Scalar<string>(db,"SELECT relative_path FROM assets WHERE id=$0",assetId);if(path==null||!File.Exists(ManagedAssetPath(path)))throw new StudioException("ASSET_MISSING","素材檔案不存在，無法封存或恢復。");return Exec(db,"INSERT INTO asset_retirements(asset_id,state,created_at) VALUES($0,$1,$2)",assetId,state,DateTimeOffset.UtcNow.ToString("O"));});
 /// <summary>
 /// Filters in memory, opening one read per asset to fetch its newest retirement state. An asset is
 /// returned only while that state is archived, so a later active or deleted row hides it.
 /// </summary>
 public IReadOnlyList<Asset> ListArchivedAssets(string projectId)=>ListAllAssets(projectId).Where(a=>Read(db=>Scalar<string>(db,"SELECT state FROM asset_retirements WHERE asset_id=$0 ORDER BY seq DESC LIMIT 1",a.Id))== "archived").ToList();
 /// <summary>
 /// The file may be removed only for an archived, imported asset that nothing refers to. References
 /// counted are: approvals that approved it, any selection, any task output, consent evidence, an
 /// entry in a reference revision's asset list, a voice profile's referenceAssetId, and any task or
 /// render plan whose input JSON contains the id as a substring. Generated outputs are always kept.
 /// Once the file is deleted, a deleted retirement row is appended.
 /// </summary>
 public void DeleteUnreferencedAssetFile(string assetId)=>Write(db=>{if(Scalar<string>(db,"SELECT state FROM asset_retirements WHERE asset_id=$0 ORDER BY seq DESC LIMIT 1",assetId)!="archived")throw new StudioException("ASSET_NOT_ARCHIVED","請先將素材移入回收區。");if(Scalar<int>(db,"SELECT (SELECT count(*) FROM approvals WHERE asset_id=$0 AND approved=1)+(SELECT count(*) FROM selection_events WHERE asset_id=$0)+(SELECT count(*) FROM task_outputs WHERE asset_id=$0)+(SELECT count(*) FROM consent_records WHERE evidence_asset_id=$0)+(SELECT count(*) FROM reference_revisions r,json_each(r.asset_ids) j WHERE j.value=$0)+(SELECT count(*) FROM voice_profiles WHERE json_extract(settings_json,'$.referenceAssetId')=$0)+(SELECT count(*) FROM generation_tasks WHERE instr(input_json,$0)>0)+(SELECT count(*) FROM render_plans WHERE instr(input_json,$0)>0)",assetId)!=0)throw new StudioException("ASSET_RETAINED","曾核可、選用或被版本／任務引用的素材必須保留，不能清除。");if(Scalar<string>(db,"SELECT origin FROM assets WHERE id=$0",assetId)!="imported")throw new StudioException("ASSET_RETAINED","生成輸出必須保留供任務恢復使用。");File.Delete(ManagedAssetPath(Scalar<string>(db,"SELECT relative_path FROM assets WHERE id=$0",assetId)!));return Exec(db,"INSERT INTO asset_retirements(asset_id,state,created_at) VALUES($0,'deleted',$1)",assetId,DateTimeOffset.UtcNow.ToString("O"));});
 /// <summary>
 /// Imported files get origin imported and no task. That is the only origin
 /// DeleteUnreferencedAssetFile will clear.
 /// </summary>
 public Asset ImportAsset(string projectId,string path)=>ImportAssetCore(projectId,path,"imported",null);
 /// <summary>
 /// A generated file must belong to a task of the same project that is running or interrupted. This
 /// check runs in its own read, before ImportAssetCore's write.
 /// </summary>
 public Asset ImportGeneratedAsset(string projectId,string path,string taskId)
 {if(Read(db=>Scalar<int>(db,"SELECT count(*) FROM generation_tasks WHERE id=$0 AND project_id=$1 AND state IN ('running','interrupted')",taskId,projectId))!=1)throw new StudioException("TASK_STATE_CONFLICT","生成素材必須屬於進行中的同作品任務。");return ImportAssetCore(projectId,path,"generated",taskId);}

 /// <summary>
 /// Copies a file to assets/&lt;id&gt;&lt;ext&gt; under the data directory and records it. The
 /// source must exist and be 1 byte to 512 MiB (536,870,912 bytes). ProbeMedia runs on the source
 /// to get the kind, then again on the copy, so the stored hash and size describe a file that
 /// itself decodes. preservedId lets legacy import keep the old id. File.Copy with overwrite false
 /// throws if the target already exists.
 /// </summary>
 Asset ImportAssetCore(string projectId,string path,string origin,string? taskId,string? preservedId=null)
 {var full=Path.GetFullPath(path);var source=new FileInfo(full);if(!source.Exists||source.Length is< 1 or > 512L*1024*1024)throw new StudioException("INPUT_INVALID","素材必須存在，且不超過 512 MiB。");var kind=ProbeMedia(full).Kind;var id=preservedId??Ids.New();var extension=Path.GetExtension(full).ToLowerInvariant();var relative="assets/"+id+extension;var managed=Path.Combine(DataDirectory,relative);Directory.CreateDirectory(Path.GetDirectoryName(managed)!);File.Copy(full,managed,false);try
 {
  // The second probe and the hash both use the managed copy, not the source, so a source that
  // changes during the copy cannot leave a record that disagrees with the stored file.
  ProbeMedia(managed);var created=new Asset(id,projectId,kind,managed,HashFile(managed),new FileInfo(managed).Length,false,origin,taskId);
  // Any failure after the copy, including the insert, deletes the managed copy and rethrows. This
  // leaves no file behind without a row.
  Write(db=>Exec(db,"INSERT INTO assets VALUES($0,$1,$2,$3,$4,$5,$6,$7)",created.Id,created.ProjectId,created.Kind,relative,created.Sha256,created.Bytes,origin,taskId));return created;
 }catch{File.Delete(managed);throw;}}
 /// <summary>
 /// Reads up to 16 header bytes and requires both the extension and the leading bytes to match:
 /// PNG, JPEG or WebP give image; WAV, or MP3 with an ID3 tag or a frame-sync bit pattern, give
 /// audio; MP4, MOV or M4V with ftyp at offset 4 give video. A .png whose bytes lack the PNG
 /// signature throws OUTPUT_INVALID. Checks such as read&gt;=12 keep short files from being sliced
 /// past what was read.
 /// </summary>
 static string DetectMedia(string path){using var stream=File.OpenRead(path);Span<byte> h=stackalloc byte[16];var read=stream.Read(h);var b=h[..read];var e=Path.GetExtension(path).ToLowerInvariant();if((e==".png"&&b.StartsWith(new byte[]{137,80,78,71,13,10,26,10}))||((e==".jpg"||e==".jpeg")&&b.StartsWith(new byte[]{255,216,255}))||(e==".webp"&&read>=12&&b[..4].SequenceEqual("RIFF"u8)&&b[8..12].SequenceEqual("WEBP"u8)))return "image";if(e==".wav"&&read>=12&&b[..4].SequenceEqual("RIFF"u8)&&b[8..12].SequenceEqual("WAVE"u8))return "audio";if(e==".mp3"&&(b.StartsWith("ID3"u8)||(read>=2&&b[0]==255&&(b[1]&224)==224)))return "audio";if((e==".mp4"||e==".mov"||e==".m4v")&&read>=8&&b[4..8].SequenceEqual("ftyp"u8))return "video";throw new StudioException("OUTPUT_INVALID","檔案標頭與支援格式不符。請使用 PNG、JPEG、WebP、WAV、MP3 或 MP4/MOV。");}
 /// <summary>
 /// Lists every asset of the project whatever its retirement state, newest first. Approved is the
 /// newest approvals row by seq, and 0 (not approved) when there is none. Paths go through
 /// ManagedAssetPath, so one stored path outside the data directory makes the whole list throw.
 /// </summary>
 internal IReadOnlyList<Asset> ListAllAssets(string projectId)=>Read(db=>Rows(db,"SELECT a.id,a.project_id,a.kind,a.relative_path,a.sha256,a.bytes,coalesce((SELECT approved FROM approvals WHERE asset_id=a.id ORDER BY seq DESC LIMIT 1),0),a.origin,a.task_id FROM assets a WHERE project_id=$0 ORDER BY rowid DESC",r=>new Asset(r.GetString(0),r.GetString(1),r.GetString(2),ManagedAssetPath(r.GetString(3)),r.GetString(4),r.GetInt64(5),r.GetInt32(6)==1,r.GetString(7),r.IsDBNull(8)?null:r.GetString(8)),projectId).ToList());
 /// <summary>
 /// Same rows as ListAllAssets, minus assets whose newest retirement state is archived or deleted.
 /// This costs one extra read per asset.
 /// </summary>
 public IReadOnlyList<Asset> ListAssets(string projectId)=>ListAllAssets(projectId).Where(a=>Read(db=>Scalar<string>(db,"SELECT state FROM asset_retirements WHERE asset_id=$0 ORDER BY seq DESC LIMIT 1",a.Id))is not("archived" or "deleted")).ToList();
 /// <summary>
 /// An asset belongs to a shot if it came from a task whose input JSON has ShotId equal to the
 /// shot, or if it was ever selected for that shot. With kind given, the asset kind must match, and
 /// for selections the stage must match too; SelectAsset always stores stage equal to kind. Retired
 /// assets are then dropped one read at a time.
 /// </summary>
 public IReadOnlyList<Asset> ListShotAssets(string shotId,string? kind=null)=>Read(db=>Rows(db,"SELECT a.id,a.project_id,a.kind,a.relative_path,a.sha256,a.bytes,coalesce((SELECT approved FROM approvals WHERE asset_id=a.id ORDER BY seq DESC LIMIT 1),0),a.origin,a.task_id FROM assets a WHERE ($1 IS NULL OR a.kind=$1) AND (a.task_id IN (SELECT id FROM generation_tasks WHERE json_extract(input_json,'$.ShotId')=$0) OR a.id IN (SELECT asset_id FROM selection_events WHERE shot_id=$0 AND ($1 IS NULL OR stage=$1))) ORDER BY a.rowid DESC",r=>new Asset(r.GetString(0),r.GetString(1),r.GetString(2),ManagedAssetPath(r.GetString(3)),r.GetString(4),r.GetInt64(5),r.GetInt32(6)==1,r.GetString(7),r.IsDBNull(8)?null:r.GetString(8)),shotId,kind).ToList()).Where(a=>Read(db=>Scalar<string>(db,"SELECT state FROM asset_retirements WHERE asset_id=$0 ORDER BY seq DESC LIMIT 1",a.Id))is not("archived"or"deleted")).ToList();
 /// <summary>
 /// Approves first because SelectAsset only accepts assets whose latest approval is 1. The asset's
 /// own kind is passed as the stage, so kinds other than image, audio or video are refused there.
 /// The approval and the selection are separate transactions, so a refused selection leaves the
 /// approval recorded.
 /// </summary>
 public void AssignAssetToShot(string shotId,string assetId){ApproveAsset(assetId,true);var kind=Read(db=>Scalar<string>(db,"SELECT kind FROM assets WHERE id=$0",assetId))??throw new StudioException("ASSET_MISSING","找不到素材。");SelectAsset(shotId,kind,assetId);}
 /// <summary>
 /// Resolves a stored relative path and refuses any result not strictly inside the data directory,
 /// e.g. assets/../../x. The separator must follow the directory name, so a sibling folder whose
 /// name merely starts with it fails. The comparison ignores case.
 /// </summary>
 string ManagedAssetPath(string relative){var fullPath=Path.GetFullPath(Path.Combine(DataDirectory,relative));if(!fullPath.StartsWith(DataDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new StudioException("PATH_INVALID","素材路徑超出資料目錄。");return fullPath;}
 /// <summary>
 /// Checks existence, then size, then the SHA-256 of the whole file. The cheap size check runs
 /// first, so a size change fails without hashing.
 /// </summary>
 public void VerifyAsset(Asset asset){if(!File.Exists(asset.Path)||new FileInfo(asset.Path).Length!=asset.Bytes||HashFile(asset.Path)!=asset.Sha256)throw new StudioException("ASSET_HASH_MISMATCH","素材已遺失或變更，請從備份恢復。");}
 /// <summary>
 /// The file is verified inside the write, so an approval or rejection is recorded only for a file
 /// that still matches its stored size and hash. ListAllAssets re-enters gate on the same thread
 /// and opens its own connection. An asset with no row throws ASSET_MISSING before anything is
 /// written.
 /// </summary>
 public void ApproveAsset(string assetId,bool approved)
 {Write(db=>{var project=Rows(db,"SELECT project_id FROM assets WHERE id=$0",r=>r.GetString(0),assetId).SingleOrDefault()??throw new StudioException("ASSET_MISSING","找不到素材。");VerifyAsset(ListAllAssets(project).Single(a=>a.Id==assetId));return Exec(db,"INSERT INTO approvals(asset_id,approved) VALUES($0,$1)",assetId,approved?1:0);});}
 /// <summary>
 /// For each stage, only the selection with the highest seq for this shot is returned. A newer
 /// selection supersedes older ones without deleting them.
 /// </summary>
 public IReadOnlyList<Selection> ListSelections(string shotId)=>Read(db=>Rows(db,"SELECT shot_id,revision_id,stage,asset_id FROM selection_events e WHERE shot_id=$0 AND seq=(SELECT max(seq) FROM selection_events x WHERE x.shot_id=e.shot_id AND x.stage=e.stage)",r=>new Selection(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3)),shotId));
 /// <summary>
 /// Stage must be image, audio or video, and the asset kind must equal it. The join also requires
 /// the asset to be in the shot's project and its newest approval to be 1. Exactly one row means
 /// every condition held, and that row supplies the shot's active revision id, which is stored with
 /// the selection.
 /// </summary>
 public void SelectAsset(string shotId,string stage,string assetId)=>Write(db=>{var kind=stage switch{"image"=>"image","audio"=>"audio","video"=>"video",_=>throw new StudioException("INPUT_INVALID","此階段尚未支援選用。")};var rev=Rows(db,"SELECT s.active_revision_id FROM shots s JOIN episodes e ON e.id=s.episode_id JOIN assets a ON a.project_id=e.project_id WHERE s.id=$0 AND a.id=$1 AND a.kind=$2 AND (SELECT approved FROM approvals WHERE asset_id=a.id ORDER BY seq DESC LIMIT 1)=1",r=>r.GetString(0),shotId,assetId,kind);if(rev.Count!=1)throw new StudioException("INPUT_INVALID","請選用同專案、已核可且格式相符的素材。");return Exec(db,"INSERT INTO selection_events(shot_id,revision_id,stage,asset_id) VALUES($0,$1,$2,$3)",shotId,rev[0],stage,assetId);});
 /// <summary>
 /// Writes a zip holding a database snapshot and copies of the asset, LoRA and cloud recovery files
 /// it refers to. gate is held throughout, so Read and Write on this instance wait until the zip is
 /// finished.
 /// </summary>
 public void CreateBackup(string zipPath)
 {lock(gate){
  // Everything is assembled in a unique temp folder and zipped from there. The finally deletes
  // that folder whether or not the backup succeeds.
  var stage=Path.Combine(Path.GetTempPath(),"mirilix-backup-"+Ids.New());Directory.CreateDirectory(stage);try
  {using(var source=Open())using(var snapshot=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.Combine(stage,"studio-native.db"),Pooling=false}.ToString())){snapshot.Open();source.BackupDatabase(snapshot);}var copy=new StudioStore(stage);var projects=copy.ListProjects().Concat(copy.ListArchivedProjects()).ToArray();
   // Assets come from the snapshot, not the live database, so the files copied match the rows
   // captured. Asset.Path points into stage, and mapping it relative back to DataDirectory gives
   // the live source file. Deleted assets are skipped because their files no longer exist. The
   // others must still pass the hash check, or the whole backup fails. Archived projects count
   // too, since their rows are kept.
   foreach(var project in projects)foreach(var asset in copy.ListAllAssets(project.Id)){if(copy.Read(db=>Scalar<string>(db,"SELECT state FROM asset_retirements WHERE asset_id=$0 ORDER BY seq DESC LIMIT 1",asset.Id))!="deleted"){var livePath=Path.Combine(DataDirectory,Path.GetRelativePath(stage,asset.Path));var liveAsset=asset with{Path=livePath};VerifyAsset(liveAsset);Directory.CreateDirectory(Path.GetDirectoryName(asset.Path)!);File.Copy(liveAsset.Path,asset.Path);}}
   // LoRA rows also come from the snapshot, and each live file is located by mapping the snapshot
   // path back to DataDirectory. The file must exist and hash to the stored value, or the whole
   // backup fails with LORA_HASH_MISMATCH. No size check runs before hashing.
   foreach(var project in projects)foreach(var lora in copy.ListLoras(project.Id)){var livePath=Path.Combine(DataDirectory,Path.GetRelativePath(stage,lora.Path));if(!File.Exists(livePath)||HashFile(livePath)!=lora.Sha256)throw new StudioException("LORA_HASH_MISMATCH","LoRA 已遺失或變更。");Directory.CreateDirectory(Path.GetDirectoryName(lora.Path)!);File.Copy(livePath,lora.Path);}
   // For each task, only the fixed list of file names is copied from cloud-attempts/<taskId>;
   // other files there are left out. A reparse point such as a symbolic link aborts the backup
   // instead of copying what it points to.
   foreach(var project in projects)foreach(var task in copy.ListTasks(project.Id)){var dir=Path.Combine(DataDirectory,"cloud-attempts",task.Id);if(!Directory.Exists(dir))continue;foreach(var name in new[]{"response.json","result.json","result.png","result.jpg","result.webp","result.wav","result.mp3","result.mp4"}){var source=Path.Combine(dir,name);if(File.Exists(source)){if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0)throw new StudioException("BACKUP_INVALID","雲端恢復檔案不可為連結。");var target=Path.Combine(stage,"cloud-attempts",task.Id,name);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(source,target);}}}
   // The preserved legacy database and import report are included when present. backup-format.txt
   // holds the marker that RestoreBackup compares exactly, so both strings must change together.
   // With includeBaseDirectory false, the staged files sit at the zip root, matching what
   // RestoreBackup expects.
   foreach(var name in new[]{"legacy-preserved.db","legacy-import-report.json"})if(File.Exists(Path.Combine(DataDirectory,name)))File.Copy(Path.Combine(DataDirectory,name),Path.Combine(stage,name));File.WriteAllText(Path.Combine(stage,"backup-format.txt"),"mirilix.native.backup/1");ZipFile.CreateFromDirectory(stage,zipPath,CompressionLevel.Fastest,false);
  }finally{Directory.Delete(stage,true);}
 }}
 /// <summary>
 /// Extracts into a sibling staging folder, checks it, then renames it to the target, which must
 /// not exist yet. Each zip entry is refused if its path repeats ignoring case, is rooted, has a .
 /// or .. segment or a colon, or carries the checked file-type bits in its external attributes.
 /// Uncompressed sizes are summed with checked arithmetic and capped at 1 TiB. Each destination
 /// must resolve inside the staging folder. Entries ending in / become directories.
 /// </summary>
 public static void RestoreBackup(string zipPath,string newDataDirectory)
 {var target=Path.GetFullPath(newDataDirectory);if(Directory.Exists(target))throw new StudioException("RESTORE_TARGET_EXISTS","請選擇尚不存在的資料夾；還原不覆蓋既有資料。");var stage=target+".restoring-"+Ids.New();Directory.CreateDirectory(stage);try
 {using(var zip=ZipFile.OpenRead(zipPath)){long total=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){var key=entry.FullName.Replace('\\','/');if(!names.Add(key)||Path.IsPathRooted(key)||key.Split('/').Any(p=>p is ".."or".")||key.Contains(':')||(entry.ExternalAttributes>>16&0xF000)==0xA000)throw new StudioException("BACKUP_INVALID","備份包含不安全路徑。");total=checked(total+entry.Length);if(total>1024L*1024*1024*1024)throw new StudioException("BACKUP_TOO_LARGE","備份超過 1 TiB。");var destination=Path.GetFullPath(Path.Combine(stage,key));if(!destination.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new StudioException("BACKUP_INVALID","備份路徑無效。");if(key.EndsWith('/'))Directory.CreateDirectory(destination);else{Directory.CreateDirectory(Path.GetDirectoryName(destination)!);entry.ExtractToFile(destination,false);}}}
  // The format marker must match exactly. The database must pass integrity_check and report schema
  // version 1 to 3, so a newer database is refused before Initialize could migrate it. Initialize
  // then brings it to version 3. Every non-deleted asset and every LoRA must match its hash.
  // Running, dispatching and cancel_requested tasks are marked interrupted before the folder is
  // moved into place. On any failure, the finally removes the staging folder and the target is
  // never created.
  if(File.ReadAllText(Path.Combine(stage,"backup-format.txt"))!="mirilix.native.backup/1")throw new StudioException("BACKUP_INVALID","備份格式不符。");var restored=new StudioStore(stage);using(var db=restored.Open()){var version=Scalar<int>(db,"SELECT version FROM native_schema");if(Scalar<string>(db,"PRAGMA integrity_check")!="ok"||version is<1 or>3)throw new StudioException("BACKUP_INVALID","備份資料庫驗證失敗，或來自更新版本的軟體。");}restored.Initialize();var projects=restored.ListProjects().Concat(restored.ListArchivedProjects()).ToArray();foreach(var project in projects){foreach(var asset in restored.ListAllAssets(project.Id)){if(restored.Read(db=>Scalar<string>(db,"SELECT state FROM asset_retirements WHERE asset_id=$0 ORDER BY seq DESC LIMIT 1",asset.Id))!="deleted")restored.VerifyAsset(asset);}}foreach(var project in projects){foreach(var lora in restored.ListLoras(project.Id))if(!File.Exists(lora.Path)||HashFile(lora.Path)!=lora.Sha256)throw new StudioException("BACKUP_INVALID","LoRA 備份雜湊不符。");}restored.MarkInterruptedWork();Directory.Move(stage,target);}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
 }
 /// <summary>
 /// Yields one subject per newest character revision, then per newest scene revision. The first
 /// asset id is the sheet image, or null when the revision has no assets.
 /// </summary>
 public IReadOnlyList<SheetSubject> ListSheetSubjects(string projectId)=>ListReferences(projectId,"character").Concat(ListReferences(projectId,"scene")).Select(r=>new SheetSubject(r.Id,r.EntityId,r.Kind,r.Name,r.Description,r.AssetIds.FirstOrDefault())).ToArray();
 /// <summary>
 /// Makes an image the only sheet of a reference by writing a new revision. It then gives every
 /// active shot that bound the old revision a new shot revision bound to the new one, all in one
 /// transaction.
 /// </summary>
 public ReferenceRevision AttachReferenceSheet(string referenceRevisionId,string assetId)=>Write(db=>{
  // Loads exactly the revision asked for. An unknown id throws REFERENCE_INVALID.
  var current=Rows(db,"SELECT id,entity_id,project_id,kind,name,revision_no,description,asset_ids,consent_id FROM reference_revisions WHERE id=$0",r=>new ReferenceRevision(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetInt32(5),r.GetString(6),JsonSerializer.Deserialize<string[]>(r.GetString(7))!,r.IsDBNull(8)?null:r.GetString(8)),referenceRevisionId).SingleOrDefault()??throw new StudioException("REFERENCE_INVALID","找不到這個角色或場景版本。");
  // Only the newest revision of an entity may be changed. Attaching to revision 2 while revision 3
  // exists throws STALE_REFERENCE, so the caller must reload first.
  if(Scalar<int>(db,"SELECT count(*) FROM reference_revisions WHERE entity_id=$0 AND revision_no>$1",current.EntityId,current.Revision)!=0)throw new StudioException("STALE_REFERENCE","這個角色或場景已有更新版本，請重新整理後再套用定妝圖。");
  // The sheet must be an image asset of the same project. Its retirement state is not checked
  // here.
  if(Scalar<int>(db,"SELECT count(*) FROM assets WHERE id=$0 AND project_id=$1 AND kind='image'",assetId,current.ProjectId)!=1)throw new StudioException("INPUT_INVALID","定妝圖必須是屬於同一作品的圖片素材。");
  // If this image is already the only asset, nothing is written and the current revision is
  // returned, so repeating the call changes nothing.
  if(current.AssetIds.Length==1&&current.AssetIds[0]==assetId)return current;
  // The new revision keeps name, description and consent, replaces the asset list with just this
  // image, and takes revision_no + 1, e.g. 2 becomes 3.
  var created=current with{Id=Ids.New(),Revision=current.Revision+1,AssetIds=new[]{assetId}};
  // The sheet is recorded as approved, so approval-gated steps such as SelectAsset accept it.
  Exec(db,"INSERT INTO approvals(asset_id,approved) VALUES($0,1)",assetId);
  Exec(db,"INSERT INTO reference_revisions VALUES($0,$1,$2,$3,$4,$5,$6,$7,$8)",created.Id,created.EntityId,created.ProjectId,created.Kind,created.Name,created.Revision,created.Description,JsonSerializer.Serialize(created.AssetIds),created.ConsentId);
  // Scans the project's non-archived shots and rebinds only those whose active revision names the
  // old revision as scene or as one of the characters; the rest are skipped by the unchanged
  // check. InsertRevision validates the shot and all its bindings again. An expired consent on any
  // other bound reference therefore aborts the whole attachment.
  foreach(var shot in Rows(db,ShotQuery+" JOIN episodes e ON e.id=s.episode_id WHERE e.project_id=$0 AND s.archived=0 ORDER BY s.number",MapShot,current.ProjectId)){var scene=shot.SceneRevisionId==referenceRevisionId?created.Id:shot.SceneRevisionId;var characters=(shot.CharacterRevisionIds??Array.Empty<string>()).Select(id=>id==referenceRevisionId?created.Id:id).ToArray();if(scene==shot.SceneRevisionId&&characters.SequenceEqual(shot.CharacterRevisionIds??Array.Empty<string>()))continue;InsertRevision(db,shot.Id,shot.EpisodeId,shot.Number,new ShotInput(shot.Visual,shot.Dialogue,shot.DurationMs,shot.Route,scene,characters,shot.VoiceProfileId,true));}
  return created;});
 /// <summary>
 /// The conditional update is what prevents a paid cloud request from being sent twice. It succeeds
 /// only for a queued task with no cancel request, moving it to dispatching. The attempt is always
 /// number 1 with fencing token 0 and engine id cloud:&lt;provider&gt;, the prefix CloudAttempt
 /// searches for. Unlike BeginAttempt, no GPU lease is checked.
 /// </summary>
 internal TaskAttempt BeginCloudAttempt(string taskId,string provider,string requestJson)=>Write(db=>{if(Exec(db,"UPDATE generation_tasks SET state='dispatching' WHERE id=$0 AND state='queued' AND cancel_requested=0",taskId)!=1)throw new StudioException("TASK_ALREADY_SUBMITTED","雲端任務已提交或待查詢，不會重送扣費。");var attempt=new TaskAttempt(Ids.New(),taskId,1,0,"cloud:"+provider,"dispatching",requestJson,null,null);Exec(db,"INSERT INTO task_attempts(id,task_id,attempt_no,fencing_token,engine_id,state,request_json) VALUES($0,$1,1,0,$2,'dispatching',$3)",attempt.Id,taskId,attempt.EngineId,requestJson);Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,'cloud_dispatching',$1)",taskId,DateTimeOffset.UtcNow.ToString("O"));return attempt;});
 /// <summary>
 /// Expects exactly one cloud attempt for the task; Single throws when there are none or several.
 /// </summary>
 internal TaskAttempt CloudAttempt(string taskId)=>Read(db=>Rows(db,"SELECT id FROM task_attempts WHERE task_id=$0 AND engine_id LIKE 'cloud:%'",r=>r.GetString(0),taskId)).Select(GetAttempt).Single();
 /// <summary>
 /// The receipt must parse as JSON, or the call throws before any update. Finished attempts are
 /// refused. The attempt becomes running with the provider's external id. The task becomes running,
 /// or cancel_requested when a cancel arrived meanwhile, so that request is kept.
 /// </summary>
 internal void CloudReceipt(string attemptId,string externalId,string receiptJson)=>Write(db=>{using var receipt=JsonDocument.Parse(receiptJson);var attempt=GetAttempt(attemptId);if(!attempt.EngineId.StartsWith("cloud:")||attempt.State is "succeeded"or"failed"or"cancelled")throw new StudioException("TASK_STATE_CONFLICT","雲端工作已結束。");Exec(db,"UPDATE task_attempts SET external_id=$0,receipt_json=$1,state='running' WHERE id=$2",externalId,receiptJson,attemptId);return Exec(db,"UPDATE generation_tasks SET external_id=$0,state=CASE WHEN cancel_requested=1 THEN 'cancel_requested' ELSE 'running' END WHERE id=$1",externalId,attempt.TaskId);});
 /// <summary>
 /// Used when a cloud submission's outcome is unknown. Attempt and task become interrupted, with
 /// the code stored as the task error. The state filters leave finished rows untouched, so a late
 /// call cannot reopen a finished task. No task event is written.
 /// </summary>
 internal void CloudUnknown(string attemptId,string code)=>Write(db=>{var attempt=GetAttempt(attemptId);Exec(db,"UPDATE task_attempts SET state='interrupted' WHERE id=$0 AND engine_id LIKE 'cloud:%' AND state NOT IN ('succeeded','failed','cancelled')",attemptId);return Exec(db,"UPDATE generation_tasks SET state='interrupted',error=$0 WHERE id=$1 AND state NOT IN ('succeeded','failed','cancelled')",code,attempt.TaskId);});
 /// <summary>
 /// Re-applies the plan of a succeeded script.plan task from the file it wrote. The file must exist
 /// and be at most 4 MiB (4,194,304 bytes). ApplyPreparation returns the episode already recorded
 /// for the task, so calling this twice does not duplicate shots.
 /// </summary>
 public Episode RestorePreparationResult(string taskId)
 {var task=GetTask(taskId);if(task.State!="succeeded"||task.Operation!="script.plan")throw new StudioException("TASK_STATE_CONFLICT","請先接續並完成自動準備任務。");var request=JsonSerializer.Deserialize<GenerationRequest>(GetTaskInput(taskId));var path=PlanResultPath(task.Id,request!.ProfileId);if(path==null||new FileInfo(path).Length>4L*1024*1024)throw new StudioException("OUTPUT_MISSING","找不到完整的自動準備結果。");return ApplyPreparation(taskId,File.ReadAllText(path));}
 /// <summary>The plan file a task wrote, or null when it wrote none (see RestorePreparationResult).</summary>
 internal string? PlanResultPath(string taskId,string profileId){var attemptId=Read(db=>Scalar<string>(db,"SELECT id FROM task_attempts WHERE task_id=$0 ORDER BY attempt_no DESC LIMIT 1",taskId));var path=CloudProfiles.IsCloud(profileId)?Path.Combine(DataDirectory,"cloud-attempts",taskId,"result.json"):Path.Combine(DataDirectory,"attempts",attemptId??"missing","storyboard.json");return File.Exists(path)?path:null;}
 /// <summary>
 /// A shot with no note yields the empty string, not null.
 /// </summary>
 public string GetVoiceDirection(string shotId)=>Read(db=>Scalar<string>(db,"SELECT voice_direction FROM shot_preparation_notes WHERE shot_id=$0",shotId))??"";
 /// <summary>
 /// Upsert keyed by shot: there is at most one note per shot, and a second save replaces the text.
 /// Text over 2000 characters is refused.
 /// </summary>
 public void SaveVoiceDirection(string shotId,string text)=>Write(db=>{if(text.Length>2000)throw new StudioException("INPUT_INVALID","配音建議最多 2000 字。");return Exec(db,"INSERT INTO shot_preparation_notes VALUES($0,$1) ON CONFLICT(shot_id) DO UPDATE SET voice_direction=excluded.voice_direction",shotId,text);});
 /// <summary>
 /// Reads target_duration_ms from the task's input parameters. A missing task, a missing parameter,
 /// or a JSON, format or conversion error all give 0 instead of an exception.
 /// </summary>
 public int GetPreparationTarget(string taskId)
 {var input=Read(db=>Scalar<string>(db,"SELECT input_json FROM generation_tasks WHERE id=$0",taskId));if(input==null)return 0;try{return JsonSerializer.Deserialize<GenerationRequest>(input)?.Parameters["target_duration_ms"]?.GetValue<int>()??0;}catch(Exception e)when(e is JsonException or FormatException or InvalidOperationException){return 0;}}
 /// <summary>
 /// Turns a plan into references, shots and notes. The plan is parsed before the transaction, using
 /// the target duration. Inside the write, a task already imported returns its earlier episode.
 /// Otherwise everything is created and the task is recorded in preparation_imports, so each task
 /// is applied at most once.
 /// </summary>
 public Episode ApplyPreparation(string taskId,string json)
 {var plan=CreativePreparation.Parse(json,GetPreparationTarget(taskId));return Write(db=>{
  // Single throws if the episode row is gone.
  Episode LoadEpisode(string id)=>Rows(db,"SELECT id,project_id,title FROM episodes WHERE id=$0",r=>new Episode(r.GetString(0),r.GetString(1),r.GetString(2)),id).Single();
  var imported=Scalar<string>(db,"SELECT episode_id FROM preparation_imports WHERE task_id=$0",taskId);
  // A task already applied returns its episode, unless that episode or its project is archived. In
  // that case it refuses instead of creating a second copy.
  if(imported!=null){var existing=LoadEpisode(imported);if(Scalar<int>(db,"SELECT (SELECT count(*) FROM archived_projects WHERE project_id=$0)+(SELECT count(*) FROM archived_episodes WHERE episode_id=$1)",existing.ProjectId,existing.Id)!=0)throw new StudioException("PROJECT_ARCHIVED","資料已在回收區，請先還原專案／集數，不會重新建立副本。");return existing;}
  // Only a succeeded script.plan task can be applied. A task with another operation yields null
  // here and is refused.
  if(Scalar<string>(db,"SELECT state FROM generation_tasks WHERE id=$0 AND operation='script.plan'",taskId)!="succeeded")throw new StudioException("TASK_STATE_CONFLICT","自動準備任務尚未成功完成。");
  var request=JsonSerializer.Deserialize<GenerationRequest>(Scalar<string>(db,"SELECT input_json FROM generation_tasks WHERE id=$0",taskId)!)??throw new StudioException("INPUT_INVALID","缺少自動準備來源。");
  // The request must have prepare set to true. A missing key gives null, which is refused as well.
  if(request.Parameters["prepare"]?.GetValue<bool>()!=true)throw new StudioException("INPUT_INVALID","此任務不是自動準備。");
  var source=LoadEpisode(request.EpisodeId);
  // The source episode must belong to the request's project, and neither may be archived.
  if(source.ProjectId!=request.ProjectId||Scalar<int>(db,"SELECT count(*) FROM archived_projects WHERE project_id=$0",source.ProjectId)!=0||Scalar<int>(db,"SELECT count(*) FROM archived_episodes WHERE episode_id=$0",source.Id)!=0)throw new StudioException("PROJECT_ARCHIVED","請先還原原任務的專案與集數。");
  // The script is trimmed, limited to 1 to 200,000 characters and converted to LF line endings, as
  // SaveScript does. This makes the comparison with the stored latest text exact.
  var script=Required(request.Parameters["script"]!.GetValue<string>(),200000).Replace("\r\n","\n");
  var latest=Scalar<string>(db,"SELECT text FROM script_revisions WHERE episode_id=$0 ORDER BY revision_no DESC LIMIT 1",source.Id);
  var episode=source;
  // The source episode is reused only when it has no shots and either no script or this same
  // script. Otherwise a new episode is created, titled with the source title cut to 150 characters
  // plus an AI draft suffix and local timestamp. An episode that already has 3 shots always gets a
  // new draft episode.
  if(Scalar<int>(db,"SELECT count(*) FROM shots WHERE episode_id=$0",source.Id)>0||latest!=null&&latest!=script){episode=new Episode(Ids.New(),source.ProjectId,source.Title[..Math.Min(source.Title.Length,150)]+" · AI 草稿 "+DateTime.Now.ToString("MMdd-HHmmss"));Exec(db,"INSERT INTO episodes VALUES($0,$1,$2)",episode.Id,episode.ProjectId,episode.Title);}
  // Revision 1 of the script is written for a new episode, or for the source when it had none. If
  // the source already holds the same text, nothing is added.
  if(episode.Id!=source.Id||latest==null)Exec(db,"INSERT INTO script_revisions VALUES($0,$1,1,$2)",Ids.New(),episode.Id,script);
  var materials=PlanMaterials.FromRequest(request);
  // Style materials carry no name binding. They are left out of the name check and never become
  // sheets.
  var named=materials.Where(m=>m.Purpose!="style").ToArray();
  var planned=plan.Characters.Select(c=>"character|"+c.Name).Concat(plan.Scenes.Select(s=>"scene|"+s.Name)).ToHashSet(StringComparer.Ordinal);
  // Each named material must match a planned character or scene by purpose|name with ordinal
  // comparison. A character material named Ann with no planned character Ann is listed in the
  // error. In that case nothing is applied and the stored plan result is kept for another try.
  var unused=named.Where(m=>!planned.Contains(m.Purpose+"|"+m.Name)).Select(m=>PlanMaterials.PurposeLabel(m.Purpose)+"「"+m.Name+"」").ToArray();
  if(unused.Length!=0)throw new StudioException("PREPARATION_INVALID","自動準備沒有沿用你指定的 "+string.Join("、",unused)+"，這些參考圖就無法成為定妝圖，因此未套用任何資料。原始結果保留，可重新準備或改用其他名稱。");
  // Creates revision 1 of a new entity for each planned reference and maps its name to the
  // revision id. A matching material must still be an image of the project; it is approved,
  // becomes the only sheet, and the description is prefixed to say so. Without a match, the
  // description is marked as an AI draft with the episode title, and the asset list is empty. A
  // repeated name in the plan makes Dictionary.Add throw, rolling back the whole import.
  Dictionary<string,string> CreateReferences(string kind,PreparationReference[] references){var ids=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var reference in references){var referenceId=Ids.New();var material=named.FirstOrDefault(m=>m.Purpose==kind&&m.Name==reference.Name);if(material!=null&&Scalar<int>(db,"SELECT count(*) FROM assets WHERE id=$0 AND project_id=$1 AND kind='image'",material.AssetId,episode.ProjectId)!=1)throw new StudioException("INPUT_INVALID","自動準備帶入的參考圖已不屬於此作品。");if(material!=null)Exec(db,"INSERT INTO approvals(asset_id,approved) VALUES($0,1)",material.AssetId);Exec(db,"INSERT INTO reference_revisions VALUES($0,$1,$2,$3,$4,1,$5,$6,NULL)",referenceId,Ids.New(),episode.ProjectId,kind,reference.Name,(material!=null?"使用者提供參考圖（已作為定妝圖）：\n":"AI 草稿（"+episode.Title+"）：\n")+reference.Description,material!=null?JsonSerializer.Serialize(new[]{material.AssetId}):"[]");ids.Add(reference.Name,referenceId);}return ids;}
  // Both maps must be complete before shots are added, because shots look up revision ids by name.
  var characters=CreateReferences("character",plan.Characters);var scenes=CreateReferences("scene",plan.Scenes);
  // Each planned shot is appended as an i2v shot bound to its scene and characters by name. A name
  // missing from the maps throws KeyNotFoundException and rolls everything back. The voice
  // direction is stored as the shot's preparation note.
  foreach(var item in plan.Shots){var shot=AddShotIn(db,episode.Id,new ShotInput(item.Visual,item.Dialogue,item.DurationMs,"i2v",scenes[item.Scene],item.Characters.Select(c=>characters[c]).ToArray(),null,false));Exec(db,"INSERT INTO shot_preparation_notes VALUES($0,$1)",shot.Id,item.VoiceDirection);}
  // Recording the link last, in the same transaction, is what makes a repeated call return this
  // episode instead of building another.
  Exec(db,"INSERT INTO preparation_imports VALUES($0,$1)",taskId,episode.Id);return episode;});}
 /// <summary>
 /// Round-trip UTC text, the same format as the other timestamps written in this store.
 /// </summary>
 static string Now()=>DateTimeOffset.UtcNow.ToString("O");
 /// <summary>
 /// Allows one running, paused or blocked run per project, to avoid duplicate generation. A new run
 /// starts paused at stage prepare. The full request is stored as JSON so GetPipelineRequest can
 /// resume with the same input. created_at and updated_at come from separate Now calls.
 /// </summary>
 public PipelineRun CreatePipelineRun(FilmRequest request)=>Write(db=>{if(Scalar<int>(db,"SELECT count(*) FROM episodes WHERE id=$0 AND project_id=$1",request.EpisodeId,request.ProjectId)!=1)throw new StudioException("INPUT_INVALID","作品與集數不符。");if(Scalar<int>(db,"SELECT count(*) FROM pipeline_runs WHERE project_id=$0 AND state IN ('running','paused','blocked')",request.ProjectId)!=0)throw new StudioException("PIPELINE_ALREADY_RUNNING","這個作品已有進行中的出片流程。請先繼續或取消該流程，避免重複生成與重複計費。");var run=new PipelineRun(Ids.New(),request.ProjectId,request.EpisodeId,"paused","prepare","尚未開始。");Exec(db,"INSERT INTO pipeline_runs VALUES($0,$1,$2,$3,$4,$5,$6,$7,$8)",run.Id,run.ProjectId,run.EpisodeId,run.State,run.Stage,JsonSerializer.Serialize(request),run.Detail,Now(),Now());return run;});
 /// <summary>
 /// Column positions follow RunQuery.
 /// </summary>
 static PipelineRun MapRun(SqliteDataReader r)=>new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5));
 public PipelineRun GetPipelineRun(string runId)=>Read(db=>Rows(db,RunQuery+" WHERE id=$0",MapRun,runId).SingleOrDefault())??throw new StudioException("PIPELINE_NOT_FOUND","找不到這次出片流程。");
 public IReadOnlyList<PipelineRun> ListPipelineRuns(string projectId)=>Read(db=>Rows(db,RunQuery+" WHERE project_id=$0 ORDER BY rowid DESC",MapRun,projectId));
 /// <summary>
 /// The newest active run, or null. CreatePipelineRun keeps at most one active run per project.
 /// </summary>
 public PipelineRun? ActivePipelineRun(string projectId)=>Read(db=>Rows(db,RunQuery+" WHERE project_id=$0 AND state IN ('running','paused','blocked') ORDER BY rowid DESC",MapRun,projectId).FirstOrDefault());
 /// <summary>
 /// A missing run and a stored request that deserialises to null raise different errors.
 /// </summary>
 public FilmRequest GetPipelineRequest(string runId)=>Read(db=>JsonSerializer.Deserialize<FilmRequest>(Scalar<string>(db,"SELECT request_json FROM pipeline_runs WHERE id=$0",runId)??throw new StudioException("PIPELINE_NOT_FOUND","找不到這次出片流程。"))??throw new StudioException("RECOVERY_INVALID","出片流程的輸入快照無效。"));
 /// <summary>
 /// Overwrites state, stage and detail in place and returns the stored row. A state outside the
 /// pipeline_runs check constraint makes the update throw. An unknown run throws
 /// PIPELINE_NOT_FOUND.
 /// </summary>
 public PipelineRun SetPipelineState(string runId,string state,string stage,string detail="")=>Write(db=>{if(Exec(db,"UPDATE pipeline_runs SET state=$0,stage=$1,detail=$2,updated_at=$3 WHERE id=$4",state,stage,detail,Now(),runId)!=1)throw new StudioException("PIPELINE_NOT_FOUND","找不到這次出片流程。");return Rows(db,RunQuery+" WHERE id=$0",MapRun,runId).Single();});
 /// <summary>
 /// Changes the run's episode and stored request together, so a later GetPipelineRequest returns
 /// the updated request. State and stage are not touched.
 /// </summary>
 internal void SetPipelineEpisode(string runId,string episodeId,FilmRequest request)=>Write(db=>Exec(db,"UPDATE pipeline_runs SET episode_id=$0,request_json=$1,updated_at=$2 WHERE id=$3",episodeId,JsonSerializer.Serialize(request),Now(),runId));
 /// <summary>
 /// Linear search over all steps of the run.
 /// </summary>
 public PipelineStep? GetPipelineStep(string runId,string stage,string targetId)=>ListPipelineSteps(runId).FirstOrDefault(s=>s.Stage==stage&&s.TargetId==targetId);
 /// <summary>
 /// Upserts by run, stage and target. State, detail, timestamp and both error fields are replaced
 /// every time, so omitting an error clears an earlier one. Task, asset and request JSON keep their
 /// old values when null is passed. Detail is cut to 4000 characters.
 /// </summary>
 public void SavePipelineStep(string runId,string stage,string targetId,string state,string? taskId,string? assetId,string detail,string? requestJson=null,string? errorCode=null,string? errorAction=null)=>Write(db=>Exec(db,"INSERT INTO pipeline_steps(run_id,stage,target_id,state,task_id,asset_id,detail,updated_at,request_json,error_code,error_action) VALUES($0,$1,$2,$3,$4,$5,$6,$7,$8,$9,$10)\nON CONFLICT(run_id,stage,target_id) DO UPDATE SET state=excluded.state,task_id=coalesce(excluded.task_id,task_id),asset_id=coalesce(excluded.asset_id,asset_id),detail=excluded.detail,updated_at=excluded.updated_at,request_json=coalesce(excluded.request_json,request_json),error_code=excluded.error_code,error_action=excluded.error_action",runId,stage,targetId,state,taskId,assetId,detail.Length>4000?detail[..4000]:detail,Now(),requestJson,errorCode,errorAction));
 /// <summary>
 /// Steps come back in insertion order. The FieldCount guards let the mapper accept a result with
 /// fewer than ten columns.
 /// </summary>
 public IReadOnlyList<PipelineStep> ListPipelineSteps(string runId)=>Read(db=>Rows(db,"SELECT run_id,stage,target_id,state,task_id,asset_id,detail,request_json,error_code,error_action FROM pipeline_steps WHERE run_id=$0 ORDER BY rowid",r=>new PipelineStep(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.IsDBNull(4)?null:r.GetString(4),r.IsDBNull(5)?null:r.GetString(5),r.GetString(6),r.FieldCount>7&&!r.IsDBNull(7)?r.GetString(7):null,r.FieldCount>8&&!r.IsDBNull(8)?r.GetString(8):null,r.FieldCount>9&&!r.IsDBNull(9)?r.GetString(9):null),runId));
 /// <summary>
 /// Converts an older database into a new data directory. The target must not exist. The source
 /// must pass integrity_check and have no native_schema table, which marks a native database. The
 /// whole source is preserved, then projects, episodes, scripts, shots, revisions, assets,
 /// approvals and selections are copied in order. An uncaught failure deletes the target directory.
 /// A single asset failing only adds a note.
 /// </summary>
 public static LegacyImportReport ImportLegacyDatabase(string sourceDatabasePath,string newDataDirectory,string verifiedFfprobePath)
 {var target=Path.GetFullPath(newDataDirectory);if(Directory.Exists(target))throw new StudioException("IMPORT_TARGET_EXISTS","匯入目錄必須尚不存在，避免覆蓋作品。");
  // Opened read-only, so the source file is never modified.
  using var source=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(sourceDatabasePath),Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());source.Open();
  if(Scalar<string>(source,"PRAGMA integrity_check")!="ok"||Scalar<int>(source,"SELECT count(*) FROM sqlite_master WHERE name='native_schema'")!=0)throw new StudioException("LEGACY_DATABASE_INVALID","請選擇完整的舊版 SQLite 資料庫。");
  // The new store gets the given ffprobe path, because ImportAssetCore probes every legacy file
  // before accepting it.
  Directory.CreateDirectory(target);var store=new StudioStore(target){MediaProbePath=verifiedFfprobePath};var notes=new List<string>();
  try{
   store.Initialize();
   // BackupDatabase copies the entire source into legacy-preserved.db, including tables this
   // import does not convert.
   using(var preserved=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.Combine(target,"legacy-preserved.db"),Pooling=false}.ToString())){preserved.Open();source.BackupDatabase(preserved);}
   var projects=Rows(source,"SELECT id,title FROM projects",r=>new Project(r.GetString(0),r.GetString(1)));
   var episodes=Rows(source,"SELECT id,project_id,title FROM episodes",r=>new Episode(r.GetString(0),r.GetString(1),r.GetString(2)));
   var scripts=Rows(source,"SELECT id,episode_id,revision_no,original_text FROM script_revisions ORDER BY revision_no",r=>new ScriptRevision(r.GetString(0),r.GetString(1),r.GetInt32(2),r.GetString(3)));
   // Ids are kept unchanged, so later rows can point at them directly.
   store.Write(db=>{foreach(var p in projects)Exec(db,"INSERT INTO projects VALUES($0,$1)",p.Id,p.Title);foreach(var e in episodes)Exec(db,"INSERT INTO episodes VALUES($0,$1,$2)",e.Id,e.ProjectId,e.Title);foreach(var s in scripts)Exec(db,"INSERT INTO script_revisions VALUES($0,$1,$2,$3)",s.Id,s.EpisodeId,s.Revision,s.Text);return 0;});
   // A non-null archived_at marks an archived shot.
   var oldShots=Rows(source,"SELECT id,episode_id,order_index,active_revision_id,archived_at FROM shots ORDER BY episode_id,order_index",r=>new{Id=r.GetString(0),EpisodeId=r.GetString(1),Number=r.GetInt32(2),Active=r.IsDBNull(3)?null:r.GetString(3),Archived=!r.IsDBNull(4)});
   var revisions=Rows(source,"SELECT id,shot_id,revision_no,visual_json,dialogue_json,duration_ms,route FROM shot_revisions ORDER BY revision_no",r=>new{Id=r.GetString(0),ShotId=r.GetString(1),Number=r.GetInt32(2),Visual=r.GetString(3),Dialogue=r.GetString(4),Duration=r.GetInt32(5),Route=r.GetString(6)});
   // Shots are renumbered from 1 within each episode: visible shots first in old order, then
   // archived ones. Old orders 0, 5 (archived) and 9 become 1, 3 and 2. Revisions keep their ids
   // and numbers. Visual and dialogue JSON are flattened to text by LegacyVisual and
   // LegacyDialogue.
   store.Write(db=>{foreach(var group in oldShots.GroupBy(s=>s.EpisodeId)){var number=1;foreach(var shot in group.OrderBy(s=>s.Archived).ThenBy(s=>s.Number))Exec(db,"INSERT INTO shots(id,episode_id,number,active_revision_id,archived) VALUES($0,$1,$2,$3,$4)",shot.Id,shot.EpisodeId,number++,shot.Active,shot.Archived?1:0);}foreach(var revision in revisions)Exec(db,"INSERT INTO shot_revisions VALUES($0,$1,$2,$3,$4,$5,$6)",revision.Id,revision.ShotId,revision.Number,LegacyVisual(revision.Visual),LegacyDialogue(revision.Dialogue),revision.Duration,revision.Route);return 0;});
   // Only ready assets are taken. Each is resolved against the absolute path of its storage root.
   var legacyAssets=Rows(source,"SELECT a.id,a.project_id,a.relative_path,a.sha256,a.bytes,r.absolute_path FROM assets a JOIN storage_roots r ON r.id=a.root_id WHERE a.state='ready'",r=>new{Id=r.GetString(0),ProjectId=r.GetString(1),Relative=r.GetString(2),Hash=r.GetString(3),Bytes=r.GetInt64(4),Root=r.GetString(5)});
   var importedAssets=0;
   // The file must stay inside its root, match the recorded size and hash, and pass
   // ImportAssetCore's probes. The old id is kept. IO, access and StudioException failures skip
   // the asset with a note; any other exception aborts the whole import.
   foreach(var asset in legacyAssets){try{var root=Path.GetFullPath(asset.Root);var file=Path.GetFullPath(Path.Combine(root,asset.Relative));if(!file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Unsafe path");if(new FileInfo(file).Length!=asset.Bytes||HashFile(file)!=asset.Hash)throw new IOException("Hash mismatch");store.ImportAssetCore(asset.ProjectId,file,"imported_legacy",null,asset.Id);importedAssets++;}catch(Exception e)when(e is IOException or StudioException or UnauthorizedAccessException){notes.Add("素材 "+asset.Id+" 未匯入：原檔遺失、無法驗證或格式尚未支援。原檔未變更。");}}
   // Only assets that actually arrived are collected here. Approvals and selections are copied
   // only for these ids.
   var importedIds=new HashSet<string>();foreach(var project in projects)foreach(var asset in store.ListAllAssets(project.Id))importedIds.Add(asset.Id);
   // Only the decision 'approved' maps to true; every other value maps to false.
   var approvalRows=Rows(source,"SELECT asset_id,decision FROM approvals ORDER BY decided_at,id",r=>(r.GetString(0),r.GetString(1)=="approved"));
   var selectionRows=Rows(source,"SELECT shot_id,shot_revision_id,stage,asset_id FROM shot_selection_events ORDER BY created_at,selection_version",r=>new Selection(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3)));
   var mappedRevisions=revisions.Select(r=>r.Id).ToHashSet();var mappedShots=oldShots.Select(r=>r.Id).ToHashSet();
   int missingApprovals=0,missingSelections=0;
   // Approvals and selections are replayed in their old order, so the newest-row rules yield the
   // same current state. A selection also needs its shot and revision to have been copied. Skipped
   // rows are counted for the report.
   store.Write(db=>{foreach(var (assetId,approved) in approvalRows){if(!importedIds.Contains(assetId))missingApprovals++;else Exec(db,"INSERT INTO approvals(asset_id,approved) VALUES($0,$1)",assetId,approved?1:0);}foreach(var selection in selectionRows){if(!importedIds.Contains(selection.AssetId)||!mappedRevisions.Contains(selection.RevisionId)||!mappedShots.Contains(selection.ShotId))missingSelections++;else Exec(db,"INSERT INTO selection_events(shot_id,revision_id,stage,asset_id) VALUES($0,$1,$2,$3)",selection.ShotId,selection.RevisionId,selection.Stage,selection.AssetId);}return 0;});
   if(missingApprovals>0||missingSelections>0)notes.Add($"因素材未能匯入，{missingApprovals} 筆核可與 {missingSelections} 筆選用仍僅保留於原始資料库副本。");
   notes.Add("已轉換全部劇本／分鏡版本及可解析素材的核可／選用順序；核可註解、原始時間戳、角色／場景結構與分鏡綁定、任務／模型／成本仍僅保留於 legacy-preserved.db。請核對匯入報告及成片。原始資料未變更。");
   // The counts are source rows read, except assets, which counts the ones imported.
   var report=new LegacyImportReport(projects.Count,episodes.Count,scripts.Count,oldShots.Count,importedAssets,notes);
   // The report is also saved in the target, where CreateBackup includes it.
   File.WriteAllText(Path.Combine(target,"legacy-import-report.json"),JsonSerializer.Serialize(report,new JsonSerializerOptions{WriteIndented=true}));
   return report;
  }catch{Directory.Delete(target,true);throw;}
 }
 /// <summary>
 /// In an object, returns the first string among visual_description, description and prompt.
 /// Anything else keeps the raw JSON text.
 /// </summary>
 static string LegacyVisual(string json){using var doc=JsonDocument.Parse(json);if(doc.RootElement.ValueKind==JsonValueKind.Object)foreach(var key in new[]{"visual_description","description","prompt"})if(doc.RootElement.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String)return value.GetString()!;return json;}
 /// <summary>
 /// A JSON array becomes one line per element, using the text property when present and the
 /// element's JSON otherwise. A non-array value stays as raw JSON.
 /// </summary>
 static string LegacyDialogue(string json){using var doc=JsonDocument.Parse(json);return doc.RootElement.ValueKind==JsonValueKind.Array?string.Join("\n",doc.RootElement.EnumerateArray().Select(d=>d.TryGetProperty("text",out var text)?text.GetString():d.ToString())):json;}
 /// <summary>
 /// Stores a LoRA file and its license details for a project. The returned status is always
 /// unavailable; nothing here applies the model.
 /// </summary>
 public LoraAdapter ImportLora(string projectId,string path,string name,string licenseLabel,bool rightsConfirmed,string baseFamily,string operation)
 {Required(name,200);Required(licenseLabel,200);Required(baseFamily,200);if(!rightsConfirmed)throw new StudioException("LICENSE_REQUIRED","請確認有權使用此 LoRA，並保存授權標示。");if(operation is not("image" or "video"))throw new StudioException("INPUT_INVALID","LoRA 用途必須為 image 或 video。");
  // Only .safetensors files up to 4 GiB are accepted. Reading the length of a missing file throws
  // FileNotFoundException.
  var full=Path.GetFullPath(path);if(Path.GetExtension(full).ToLowerInvariant()!=".safetensors"||new FileInfo(full).Length>4L*1024*1024*1024)throw new StudioException("LORA_FORMAT_INVALID","僅可匯入不超過 4 GiB 的 safetensors。");
  // The header is inspected on the source first, then the file is copied to loras/<id>.safetensors
  // with no overwrite.
  var metadata=InspectSafetensors(full);var id=Ids.New();var relative="loras/"+id+".safetensors";var managed=Path.Combine(DataDirectory,relative);Directory.CreateDirectory(Path.GetDirectoryName(managed)!);File.Copy(full,managed,false);
  // The copy is inspected again and hashed, so the stored metadata, hash and size describe the
  // managed file. Any failure deletes the copy and rethrows.
  try{metadata=InspectSafetensors(managed);var hash=HashFile(managed);var bytes=new FileInfo(managed).Length;Write(db=>Exec(db,"INSERT INTO lora_adapters VALUES($0,$1,$2,$3,$4,$5,$6,$7,$8,$9)",id,projectId,name,relative,hash,bytes,licenseLabel,baseFamily,operation,metadata));return new LoraAdapter(id,projectId,name,managed,hash,bytes,licenseLabel,baseFamily,operation,"unavailable","已保存檔案與授權資訊；尚無驗證相容的引擎 profile，未套用模型。");}catch{File.Delete(managed);throw;}}
 /// <summary>
 /// A safetensors file is an 8-byte little-endian header length, a JSON header naming each tensor's
 /// dtype, shape and data offsets, then the data. The header must be an object whose offsets stay
 /// inside the data; the optional "__metadata__" object is returned as JSON ("{}" when absent).
 /// </summary>
 internal static string InspectSafetensors(string path)
 {static StudioException Invalid()=>new("LORA_FORMAT_INVALID","檔案不是結構完整的 safetensors。");using var stream=File.OpenRead(path);var prefix=new byte[8];if(stream.Read(prefix,0,8)!=8)throw Invalid();var length=BitConverter.ToUInt64(prefix);if(length<2||length>100L*1024*1024||(long)length>stream.Length-8)throw Invalid();var header=new byte[length];stream.ReadExactly(header);var data=stream.Length-8-(long)length;
  // Before this point, the header length must be 2 bytes to 100 MiB and fit in the file. The
  // header must parse as a JSON object; a parse error and a non-object root both report
  // LORA_FORMAT_INVALID.
  JsonObject root;try{root=JsonNode.Parse(header)as JsonObject??throw Invalid();}catch(JsonException){throw Invalid();}
  // __metadata__ must be an object whose values are all strings. Its JSON text is what ImportLora
  // stores as metadata_json.
  string metadata="{}";foreach(var (name,value) in root){if(name=="__metadata__"){if(value is not JsonObject meta||meta.Any(m=>m.Value is not JsonValue v||v.GetValueKind()!=JsonValueKind.String))throw Invalid();metadata=meta.ToJsonString();continue;}
   // Every other entry must be a tensor with dtype, a shape array and exactly two data offsets.
   // The offsets must be integers with 0 <= begin <= end <= data length. For a 100-byte file with
   // a 50-byte header, data is 42 bytes, so [0,42] passes and [0,43] fails.
   if(value is not JsonObject tensor||tensor["dtype"]is not JsonValue||tensor["shape"]is not JsonArray||tensor["data_offsets"]is not JsonArray{Count:2}offsets)throw Invalid();long begin,end;try{begin=offsets[0]!.GetValue<long>();end=offsets[1]!.GetValue<long>();}catch(Exception e)when(e is InvalidOperationException or FormatException or NullReferenceException){throw Invalid();}if(begin<0||end<begin||end>data)throw Invalid();}
  return metadata;}
 /// <summary>
 /// Paths are resolved through ManagedAssetPath. The status is fixed to unavailable for every
 /// adapter listed.
 /// </summary>
 public IReadOnlyList<LoraAdapter> ListLoras(string projectId)=>Read(db=>Rows(db,"SELECT id,project_id,name,relative_path,sha256,bytes,license_label,base_family,operation FROM lora_adapters WHERE project_id=$0 ORDER BY rowid DESC",r=>new LoraAdapter(r.GetString(0),r.GetString(1),r.GetString(2),ManagedAssetPath(r.GetString(3)),r.GetString(4),r.GetInt64(5),r.GetString(6),r.GetString(7),r.GetString(8),"unavailable","尚無驗證相容的引擎 profile；不可套用。"),projectId));
 /// <summary>
 /// Must be a fully qualified path to an existing ffprobe executable. ProbeMedia checks it on every
 /// call, so imports fail until it is set.
 /// </summary>
 public string? MediaProbePath{get;set;}
 /// <summary>
 /// Runs ffprobe to confirm the file decodes and to read the first video stream's size and the
 /// container duration. DetectMedia then classifies the file, and the kind decides which checks
 /// apply.
 /// </summary>
 public MediaInfo ProbeMedia(string path)
 {if(MediaProbePath==null||!Path.IsPathFullyQualified(MediaProbePath)||!File.Exists(MediaProbePath))throw new StudioException("MEDIA_PROBE_UNAVAILABLE","請先準備 FFmpeg／FFprobe，才能驗證素材內容。");
  // Output and error are both redirected so they can be read and checked below.
  var start=new ProcessStartInfo(MediaProbePath){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
  // Arguments go through ArgumentList, so a path with spaces is passed as a single argument. Only
  // the file and pipe protocols are allowed. -count_frames makes ffprobe decode the streams, so
  // damaged content shows up as an error.
  foreach(var arg in new[]{"-v","error","-protocol_whitelist","file,pipe","-count_frames","-show_entries","stream=codec_type,width,height,nb_read_frames:format=duration","-of","json",Path.GetFullPath(path)})start.ArgumentList.Add(arg);
  using var process=new Process{StartInfo=start};
  if(!process.Start())throw new StudioException("MEDIA_PROBE_UNAVAILABLE","無法啟動 FFprobe，請到環境與安裝重新檢查影音元件。");
  // Both pipes are drained asynchronously before the wait, so a full error buffer cannot stall
  // ffprobe.
  var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
  // Waits up to 20 seconds, then kills the process tree and reports a timeout.
  try{if(!process.WaitForExit(20000)){process.Kill(true);process.WaitForExit();throw new StudioException("MEDIA_PROBE_TIMEOUT","素材驗證逾時。");}}catch(InvalidOperationException){throw new StudioException("MEDIA_PROBE_UNAVAILABLE","FFprobe 未能回報執行狀態，請到環境與安裝重新檢查影音元件。");}
  Task.WaitAll(output,error);
  // A non-zero exit or any error output counts as a failed decode; -v error limits that output to
  // errors.
  if(process.ExitCode!=0||!string.IsNullOrWhiteSpace(error.Result))throw new StudioException("OUTPUT_INVALID","素材無法解碼，請選擇完整有效的檔案。");
  using var doc=JsonDocument.Parse(output.Result);
  var streams=doc.RootElement.GetProperty("streams").EnumerateArray().ToList();
  var video=streams.Where(s=>s.GetProperty("codec_type").GetString()=="video").ToList();
  var hasAudio=streams.Any(s=>s.GetProperty("codec_type").GetString()=="audio");
  var kind=DetectMedia(path);
  // Audio files need an audio stream. Images and videos need a video stream, which is how ffprobe
  // reports still images too.
  if(kind=="audio"&&!hasAudio||kind!="audio"&&video.Count==0)throw new StudioException("OUTPUT_INVALID","素材缺少必要的媒體軌道。");
  var width=video.Count!=0?video[0].GetProperty("width").GetInt32():0;var height=video.Count!=0?video[0].GetProperty("height").GetInt32():0;
  // Images and videos must be 1 to 16384 pixels in each dimension.
  if(kind!="audio"&&(width<=0||height<=0||width>16384||height>16384))throw new StudioException("OUTPUT_INVALID","影像尺寸無效或超過 16384 像素。");
  // A missing or unparsable duration stays 0.
  var duration=0d;if(doc.RootElement.TryGetProperty("format",out var format)&&format.TryGetProperty("duration",out var value))double.TryParse(value.GetString(),CultureInfo.InvariantCulture,out duration);
  // Audio and video need a finite duration above 0 and at most 86400 seconds (24 hours). Images
  // skip this check.
  if(kind!="image"&&(!double.IsFinite(duration)||duration<=0||duration>86400))throw new StudioException("OUTPUT_INVALID","媒體時長無效。");
  return new MediaInfo(kind,width,height,duration,hasAudio);}
 /// <summary>
 /// Adds user-chosen reference images to a generation request. An empty list returns the request
 /// unchanged.
 /// </summary>
 public GenerationRequest AttachPlanMaterials(GenerationRequest request,IReadOnlyList<PlanMaterial> materials)
 {if(materials.Count==0)return request;if(materials.Count>PlanMaterials.Max)throw new StudioException("INPUT_INVALID","自動準備最多帶入 6 張參考圖。其餘圖片可在角色定妝步驟逐一指定。");
  // Each purpose|name pair may appear only once, compared ordinally.
  if(materials.Select(m=>m.Purpose+"|"+m.Name).Distinct(StringComparer.Ordinal).Count()!=materials.Count)throw new StudioException("INPUT_INVALID","同一個角色或場景只能帶一張參考圖。");
  // The legend is built and parsed back, and the result is discarded; only the checks made along
  // the way matter.
  PlanMaterials.ParseLegend(PlanMaterials.Legend(materials));
  // ListAssets excludes archived and deleted assets, so those are refused below as not belonging
  // to the project.
  var assets=ListAssets(request.ProjectId).ToDictionary(a=>a.Id);var inputs=new List<EngineInput>();
  // Each material must be an image of the project whose file still matches its hash. An unapproved
  // one is approved in its own transaction. Inputs take roles from CloudProfiles.ReferenceRole,
  // numbered from 1 in list order.
  foreach(var material in materials){if(!assets.TryGetValue(material.AssetId,out var asset)||asset.Kind!="image")throw new StudioException("INPUT_INVALID","參考圖必須是屬於同一作品的圖片素材。");VerifyAsset(asset);if(!asset.Approved)ApproveAsset(asset.Id,true);inputs.Add(new EngineInput(CloudProfiles.ReferenceRole(inputs.Count+1),asset.Id,asset.Sha256));}
  // Parameters are deep-cloned so the caller's request keeps its original JsonObject. The returned
  // copy replaces Inputs with the reference images.
  var parameters=(JsonObject)request.Parameters.DeepClone();parameters["reference_legend"]=PlanMaterials.Legend(materials);return request with{Parameters=parameters,Inputs=inputs};}
 public IReadOnlyList<Project> ListArchivedProjects()=>Read(db=>Rows(db,"SELECT p.id,p.title FROM projects p JOIN archived_projects a ON a.project_id=p.id ORDER BY p.rowid DESC",r=>new Project(r.GetString(0),r.GetString(1))));
 /// <summary>
 /// Episodes whose project is archived are left out; they come back when their project is restored.
 /// </summary>
 public IReadOnlyList<Episode> ListArchivedEpisodes()=>Read(db=>Rows(db,"SELECT e.id,e.project_id,e.title FROM episodes e JOIN archived_episodes a ON a.episode_id=e.id WHERE e.project_id NOT IN (SELECT project_id FROM archived_projects) ORDER BY e.rowid DESC",r=>new Episode(r.GetString(0),r.GetString(1),r.GetString(2))));
 /// <summary>
 /// The project must be idle first. INSERT OR IGNORE makes archiving twice harmless.
 /// </summary>
 public void ArchiveProject(string projectId)=>Write(db=>{EnsureProjectIdle(db,projectId);return Exec(db,"INSERT OR IGNORE INTO archived_projects VALUES($0)",projectId);});
 public void ArchiveEpisode(string episodeId)=>Write(db=>{var projectId=Scalar<string>(db,"SELECT project_id FROM episodes WHERE id=$0",episodeId)??throw new StudioException("EPISODE_NOT_FOUND","找不到集數。");EnsureProjectIdle(db,projectId);return Exec(db,"INSERT OR IGNORE INTO archived_episodes VALUES($0)",episodeId);});
 /// <summary>
 /// Restoring a project leaves archived_episodes untouched, so episodes archived separately stay
 /// archived.
 /// </summary>
 public void RestoreProject(string projectId)=>Write(db=>Exec(db,"DELETE FROM archived_projects WHERE project_id=$0",projectId));
 /// <summary>
 /// An episode cannot be restored while its project is archived.
 /// </summary>
 public void RestoreEpisode(string episodeId)=>Write(db=>{if(Scalar<int>(db,"SELECT count(*) FROM episodes e JOIN archived_projects a ON a.project_id=e.project_id WHERE e.id=$0",episodeId)!=0)throw new StudioException("PROJECT_ARCHIVED","請先從回收區還原所屬專案，再還原集數。");return Exec(db,"DELETE FROM archived_episodes WHERE episode_id=$0",episodeId);});
 /// <summary>
 /// Busy means any task not succeeded, failed or cancelled, or any resource lease still owned by
 /// one of the project's tasks. An interrupted task still holding gpu:0 counts twice over.
 /// </summary>
 static void EnsureProjectIdle(SqliteConnection db,string projectId)
 {if(Scalar<int>(db,"SELECT count(*) FROM projects WHERE id=$0",projectId)==0)throw new StudioException("PROJECT_NOT_FOUND","找不到專案。");if(Scalar<int>(db,"SELECT count(*) FROM generation_tasks WHERE project_id=$0 AND state NOT IN ('succeeded','failed','cancelled')",projectId)!=0||Scalar<int>(db,"SELECT count(*) FROM resource_leases l JOIN generation_tasks t ON t.id=l.owner_task_id WHERE t.project_id=$0",projectId)!=0)throw new StudioException("PROJECT_BUSY","此專案仍有排隊、執行中或等待確認停止的任務。請先在任務中心完成或取消任務，再刪除專案或集數。");}
 /// <summary>
 /// With nothing saved, the defaults are 9:16, empty texts and seed 0.
 /// </summary>
 public ProjectSettings GetProjectSettings(string projectId)=>Read(db=>{var json=Scalar<string>(db,"SELECT value_json FROM project_settings WHERE project_id=$0",projectId);return json!=null?JsonSerializer.Deserialize<ProjectSettings>(json)!:new ProjectSettings("9:16","","","",0);});
 /// <summary>
 /// Aspect must be 9:16, 16:9 or 1:1. Visual style and constraints are limited to 5000 characters,
 /// tone to 2000, and the seed must not be negative. The upsert replaces the whole JSON value.
 /// </summary>
 public void SaveProjectSettings(string projectId,ProjectSettings settings)
 {if(!new[]{"9:16","16:9","1:1"}.Contains(settings.Aspect)||settings.VisualStyle.Length>5000||settings.Tone.Length>2000||settings.Constraints.Length>5000||settings.Seed<0)throw new StudioException("INPUT_INVALID","作品設定超出範圍。");Write(db=>Exec(db,"INSERT INTO project_settings VALUES($0,$1) ON CONFLICT(project_id) DO UPDATE SET value_json=excluded.value_json",projectId,JsonSerializer.Serialize(settings)));}
 /// <summary>
 /// A consent whose expiry is not in the future is refused. A null expiry means no expiry. The
 /// expiry is stored in UTC, so it compares as text with the UTC time the checks pass.
 /// </summary>
 public ConsentRecord AddConsent(string subject,string scope,string evidenceAssetId,DateTimeOffset? expiresAt=null)=>Write(db=>{var consent=new ConsentRecord(Ids.New(),Required(subject,200),Required(scope,5000),evidenceAssetId,DateTimeOffset.UtcNow.ToString("O"),expiresAt?.ToUniversalTime().ToString("O"));if(expiresAt<=DateTimeOffset.UtcNow)throw new StudioException("CONSENT_EXPIRED","同意期限必須晚於現在。");Exec(db,"INSERT INTO consent_records VALUES($0,$1,$2,$3,$4,$5)",consent.Id,consent.Subject,consent.Scope,consent.EvidenceAssetId,consent.GrantedAt,consent.ExpiresAt);return consent;});
 /// <summary>
 /// Returns only the newest revision of each entity of this kind, in the insertion order of those
 /// rows.
 /// </summary>
 public IReadOnlyList<ReferenceRevision> ListReferences(string projectId,string kind)=>Read(db=>Rows(db,"SELECT r.id,r.entity_id,r.project_id,r.kind,r.name,r.revision_no,r.description,r.asset_ids,r.consent_id FROM reference_revisions r WHERE project_id=$0 AND kind=$1 AND revision_no=(SELECT max(revision_no) FROM reference_revisions x WHERE x.entity_id=r.entity_id) ORDER BY r.rowid",r=>new ReferenceRevision(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetInt32(5),r.GetString(6),JsonSerializer.Deserialize<string[]>(r.GetString(7))!,r.IsDBNull(8)?null:r.GetString(8)),projectId,kind));
 /// <summary>
 /// Single throws for an unknown id.
 /// </summary>
 public ReferenceRevision GetReferenceRevision(string id)=>Read(db=>Rows(db,"SELECT id,entity_id,project_id,kind,name,revision_no,description,asset_ids,consent_id FROM reference_revisions WHERE id=$0",r=>new ReferenceRevision(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetInt32(5),r.GetString(6),JsonSerializer.Deserialize<string[]>(r.GetString(7))!,r.IsDBNull(8)?null:r.GetString(8)),id).Single());
 /// <summary>
 /// Saves a new revision of a character or scene. Without an entityId, a new entity starts at
 /// revision 1.
 /// </summary>
 public ReferenceRevision SaveReference(string projectId,string kind,string name,string description,string[] assetIds,string? entityId=null,string? consentId=null)=>Write(db=>{
  if(kind is not("character" or "scene"))throw new StudioException("INPUT_INVALID","參考類型無效。");
  Required(name,200);Required(description,10000);
  // Up to 20 distinct asset ids; an empty list is allowed.
  if(assetIds.Distinct().Count()!=assetIds.Length||assetIds.Length>20)throw new StudioException("INPUT_INVALID","參考素材最多 20 份且不可重複。");
  // Each asset must be an image of the same project.
  foreach(var assetId in assetIds)if(Scalar<int>(db,"SELECT count(*) FROM assets WHERE id=$0 AND project_id=$1 AND kind='image'",assetId,projectId)!=1)throw new StudioException("INPUT_INVALID","參考圖片必須屬於同作品。");
  // The consent must exist, have its evidence asset in this project, and not have expired. The
  // stored UTC round-trip text is compared as text with the current UTC time.
  if(consentId!=null&&Scalar<int>(db,"SELECT count(*) FROM consent_records c JOIN assets a ON a.id=c.evidence_asset_id WHERE c.id=$0 AND a.project_id=$1 AND (c.expires_at IS NULL OR c.expires_at>$2)",consentId,projectId,DateTimeOffset.UtcNow.ToString("O"))!=1)throw new StudioException("CONSENT_REQUIRED","真人參考需要有效的同意紀錄。");
  entityId??=Ids.New();
  // An existing entity must keep its project and kind.
  if(Scalar<int>(db,"SELECT count(*) FROM reference_revisions WHERE entity_id=$0 AND (project_id!=$1 OR kind!=$2)",entityId,projectId,kind)!=0)throw new StudioException("INPUT_INVALID","參考版本不能跨作品或改變種類。");
  // The next number is max + 1 inside the transaction, so revisions 1 and 2 give 3.
  // UNIQUE(entity_id,revision_no) rejects a duplicate.
  var revision=Scalar<int>(db,"SELECT coalesce(max(revision_no),0)+1 FROM reference_revisions WHERE entity_id=$0",entityId);
  var saved=new ReferenceRevision(Ids.New(),entityId,projectId,kind,name,revision,description,assetIds,consentId);
  Exec(db,"INSERT INTO reference_revisions VALUES($0,$1,$2,$3,$4,$5,$6,$7,$8)",saved.Id,entityId,projectId,kind,name,revision,description,JsonSerializer.Serialize(assetIds),consentId);return saved;});
 /// <summary>
 /// Consents belong to a project only through their evidence asset.
 /// </summary>
 public IReadOnlyList<ConsentRecord> ListConsents(string projectId)=>Read(db=>Rows(db,"SELECT c.id,c.subject,c.scope,c.evidence_asset_id,c.granted_at,c.expires_at FROM consent_records c JOIN assets a ON a.id=c.evidence_asset_id WHERE a.project_id=$0 ORDER BY c.rowid DESC",r=>new ConsentRecord(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.IsDBNull(5)?null:r.GetString(5)),projectId));
 public IReadOnlyList<VoiceProfile> ListVoices(string projectId)=>Read(db=>Rows(db,"SELECT id,project_id,name,engine_id,model_revision,settings_json,consent_id FROM voice_profiles WHERE project_id=$0 ORDER BY rowid DESC",r=>new VoiceProfile(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.IsDBNull(6)?null:r.GetString(6)),projectId));
 /// <summary>
 /// Adds a voice profile. Name, engine and model revision are each limited to 1 to 200 characters.
 /// </summary>
 public VoiceProfile AddVoice(string projectId,string name,string engineId,string modelRevision,string settingsJson,string? consentId=null)=>Write(db=>{
  Required(name,200);Required(engineId,200);Required(modelRevision,200);
  // The model revision must be pinned; latest in any letter case is refused.
  if(modelRevision.Equals("latest",StringComparison.OrdinalIgnoreCase))throw new StudioException("VERSION_REQUIRED","模型版本必須固定。");
  using var settings=JsonDocument.Parse(settingsJson);
  // The settings must parse as JSON, and a parse error propagates. They must also be an object of
  // at most 10000 characters.
  if(settingsJson.Length>10000||settings.RootElement.ValueKind!=JsonValueKind.Object)throw new StudioException("INPUT_INVALID","聲音設定格式無效。");
  // Same consent rules as references: it must exist, be tied to this project and be unexpired.
  if(consentId!=null&&Scalar<int>(db,"SELECT count(*) FROM consent_records c JOIN assets a ON a.id=c.evidence_asset_id WHERE c.id=$0 AND a.project_id=$1 AND (c.expires_at IS NULL OR c.expires_at>$2)",consentId,projectId,DateTimeOffset.UtcNow.ToString("O"))!=1)throw new StudioException("CONSENT_REQUIRED","聲音同意紀錄必須有效且屬於同作品。");
  // If the settings name referenceAssetId, it must be an audio asset of this project.
  if(settings.RootElement.TryGetProperty("referenceAssetId",out var reference)&&Scalar<int>(db,"SELECT count(*) FROM assets WHERE id=$0 AND project_id=$1 AND kind='audio'",reference.GetString(),projectId)!=1)throw new StudioException("INPUT_INVALID","參考音訊必須屬於同作品。");
  var voice=new VoiceProfile(Ids.New(),projectId,name,engineId,modelRevision,settingsJson,consentId);
  Exec(db,"INSERT INTO voice_profiles VALUES($0,$1,$2,$3,$4,$5,$6)",voice.Id,projectId,name,engineId,modelRevision,settingsJson,consentId);return voice;});
 /// <summary>
 /// Checks and stores the scene, characters and voice for one shot revision. Each reference must be
 /// a saved revision of the right kind in the episode's project, and any consent it carries must be
 /// unexpired now; the voice is checked the same way. The binding row is written only after every
 /// check passes.
 /// </summary>
 static void BindShotReferences(SqliteConnection db,string episodeId,string revisionId,ShotInput input)
 {var projectId=Scalar<string>(db,"SELECT project_id FROM episodes WHERE id=$0",episodeId);var characters=input.CharacterRevisionIds??Array.Empty<string>();
  // Up to 20 character revisions, with no repeats.
  if(characters.Length>20||characters.Distinct().Count()!=characters.Length)throw new StudioException("INPUT_INVALID","角色參考最多 20 位且不可重複。");
  var references=characters.Select(id=>(id,"character")).ToList();if(input.SceneRevisionId!=null)references.Add((input.SceneRevisionId,"scene"));
  foreach(var (referenceId,kind) in references){if(Scalar<int>(db,"SELECT count(*) FROM reference_revisions WHERE id=$0 AND project_id=$1 AND kind=$2",referenceId,projectId,kind)!=1)throw new StudioException("REFERENCE_INVALID","角色／場景必須綁定同作品的已保存版本。");var consent=Scalar<string>(db,"SELECT consent_id FROM reference_revisions WHERE id=$0",referenceId);if(consent!=null&&Scalar<int>(db,"SELECT count(*) FROM consent_records WHERE id=$0 AND (expires_at IS NULL OR expires_at>$1)",consent,DateTimeOffset.UtcNow.ToString("O"))!=1)throw new StudioException("CONSENT_EXPIRED","參考的真人同意紀錄已過期。");}
  if(input.VoiceProfileId!=null){if(Scalar<int>(db,"SELECT count(*) FROM voice_profiles WHERE id=$0 AND project_id=$1",input.VoiceProfileId,projectId)!=1)throw new StudioException("REFERENCE_INVALID","聲音必須屬於同作品。");var consent=Scalar<string>(db,"SELECT consent_id FROM voice_profiles WHERE id=$0",input.VoiceProfileId);if(consent!=null&&Scalar<int>(db,"SELECT count(*) FROM consent_records WHERE id=$0 AND (expires_at IS NULL OR expires_at>$1)",consent,DateTimeOffset.UtcNow.ToString("O"))!=1)throw new StudioException("CONSENT_EXPIRED","聲音同意紀錄已過期。");}
  // Character ids are stored as a JSON array, [] when there are none.
  Exec(db,"INSERT INTO shot_reference_bindings VALUES($0,$1,$2,$3)",revisionId,input.SceneRevisionId,JsonSerializer.Serialize(characters),input.VoiceProfileId);}
 /// <summary>
 /// Creates the directory and schema, adds missing columns, runs migrations and installs
 /// immutability triggers. It can run on every start because each CREATE uses IF NOT EXISTS.
 /// </summary>
 public void Initialize()
 {Directory.CreateDirectory(DataDirectory);using var db=Open();
  // A database with a projects table but no native_schema is an older one. It is refused, so
  // ImportLegacyDatabase is the only way to bring it in.
  if(Scalar<long>(db,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='native_schema'")==0&&Scalar<long>(db,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='projects'")!=0)throw new StudioException("LEGACY_DATABASE","此為舊版資料庫，請保留原檔並使用新版資料目錄；不支援原地升級。");
  // A fresh database is stamped version 3. gpu:0 is seeded as the single lease row, with no owner
  // and fencing token 0.
  Exec(db,"CREATE TABLE IF NOT EXISTS native_schema(version INTEGER NOT NULL);\nINSERT INTO native_schema SELECT 3 WHERE NOT EXISTS(SELECT 1 FROM native_schema);\nCREATE TABLE IF NOT EXISTS projects(id TEXT PRIMARY KEY,title TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS episodes(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),title TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS archived_projects(project_id TEXT PRIMARY KEY REFERENCES projects(id));\nCREATE TABLE IF NOT EXISTS archived_episodes(episode_id TEXT PRIMARY KEY REFERENCES episodes(id));\nCREATE TABLE IF NOT EXISTS script_revisions(id TEXT PRIMARY KEY,episode_id TEXT NOT NULL REFERENCES episodes(id),revision_no INTEGER NOT NULL,text TEXT NOT NULL,UNIQUE(episode_id,revision_no));\nCREATE TABLE IF NOT EXISTS shots(id TEXT PRIMARY KEY,episode_id TEXT NOT NULL REFERENCES episodes(id),number INTEGER NOT NULL,active_revision_id TEXT,archived INTEGER NOT NULL DEFAULT 0,UNIQUE(episode_id,number));\nCREATE TABLE IF NOT EXISTS shot_revisions(id TEXT PRIMARY KEY,shot_id TEXT NOT NULL REFERENCES shots(id),revision_no INTEGER NOT NULL,visual TEXT NOT NULL,dialogue TEXT NOT NULL,duration_ms INTEGER NOT NULL CHECK(duration_ms BETWEEN 500 AND 60000),route TEXT NOT NULL,UNIQUE(shot_id,revision_no));\nCREATE TABLE IF NOT EXISTS assets(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),kind TEXT NOT NULL,relative_path TEXT NOT NULL UNIQUE,sha256 TEXT NOT NULL,bytes INTEGER NOT NULL,origin TEXT NOT NULL DEFAULT 'imported',task_id TEXT REFERENCES generation_tasks(id));\nCREATE TABLE IF NOT EXISTS approvals(seq INTEGER PRIMARY KEY AUTOINCREMENT,asset_id TEXT NOT NULL REFERENCES assets(id),approved INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS selection_events(seq INTEGER PRIMARY KEY AUTOINCREMENT,shot_id TEXT NOT NULL REFERENCES shots(id),revision_id TEXT NOT NULL REFERENCES shot_revisions(id),stage TEXT NOT NULL,asset_id TEXT NOT NULL REFERENCES assets(id));\nCREATE TABLE IF NOT EXISTS generation_tasks(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),operation TEXT NOT NULL,state TEXT NOT NULL,idempotency_key TEXT NOT NULL UNIQUE,fingerprint TEXT NOT NULL,input_json TEXT NOT NULL,error TEXT,external_id TEXT,process_id INTEGER,process_start TEXT,cancel_requested INTEGER NOT NULL DEFAULT 0);\nCREATE TABLE IF NOT EXISTS resource_leases(resource TEXT PRIMARY KEY,owner_task_id TEXT REFERENCES generation_tasks(id),fencing_token INTEGER NOT NULL DEFAULT 0);\nINSERT OR IGNORE INTO resource_leases(resource) VALUES('gpu:0');\nCREATE TABLE IF NOT EXISTS task_events(seq INTEGER PRIMARY KEY AUTOINCREMENT,task_id TEXT NOT NULL REFERENCES generation_tasks(id),state TEXT NOT NULL,created_at TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS task_attempts(id TEXT PRIMARY KEY,task_id TEXT NOT NULL REFERENCES generation_tasks(id),attempt_no INTEGER NOT NULL,fencing_token INTEGER NOT NULL,engine_id TEXT NOT NULL,state TEXT NOT NULL,request_json TEXT NOT NULL,receipt_json TEXT,external_id TEXT,stop_evidence_json TEXT,UNIQUE(task_id,attempt_no));\nCREATE TABLE IF NOT EXISTS task_outputs(attempt_id TEXT NOT NULL REFERENCES task_attempts(id),asset_id TEXT NOT NULL REFERENCES assets(id),PRIMARY KEY(attempt_id,asset_id));\nCREATE TABLE IF NOT EXISTS shot_reference_bindings(shot_revision_id TEXT PRIMARY KEY REFERENCES shot_revisions(id),scene_revision_id TEXT REFERENCES reference_revisions(id),character_revision_ids TEXT NOT NULL,voice_profile_id TEXT REFERENCES voice_profiles(id));\nCREATE TABLE IF NOT EXISTS asset_retirements(seq INTEGER PRIMARY KEY AUTOINCREMENT,asset_id TEXT NOT NULL REFERENCES assets(id),state TEXT NOT NULL CHECK(state IN ('archived','active','deleted')),created_at TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS lora_adapters(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),name TEXT NOT NULL,relative_path TEXT NOT NULL UNIQUE,sha256 TEXT NOT NULL,bytes INTEGER NOT NULL,license_label TEXT NOT NULL,base_family TEXT NOT NULL,operation TEXT NOT NULL,metadata_json TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS project_settings(project_id TEXT PRIMARY KEY REFERENCES projects(id),value_json TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS consent_records(id TEXT PRIMARY KEY,subject TEXT NOT NULL,scope TEXT NOT NULL,evidence_asset_id TEXT NOT NULL REFERENCES assets(id),granted_at TEXT NOT NULL,expires_at TEXT);\nCREATE TABLE IF NOT EXISTS reference_revisions(id TEXT PRIMARY KEY,entity_id TEXT NOT NULL,project_id TEXT NOT NULL REFERENCES projects(id),kind TEXT NOT NULL,name TEXT NOT NULL,revision_no INTEGER NOT NULL,description TEXT NOT NULL,asset_ids TEXT NOT NULL,consent_id TEXT REFERENCES consent_records(id),UNIQUE(entity_id,revision_no));\nCREATE TABLE IF NOT EXISTS voice_profiles(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),name TEXT NOT NULL,engine_id TEXT NOT NULL,model_revision TEXT NOT NULL,settings_json TEXT NOT NULL,consent_id TEXT REFERENCES consent_records(id));\nCREATE TABLE IF NOT EXISTS preparation_imports(task_id TEXT PRIMARY KEY REFERENCES generation_tasks(id),episode_id TEXT NOT NULL REFERENCES episodes(id));\nCREATE TABLE IF NOT EXISTS shot_preparation_notes(shot_id TEXT PRIMARY KEY REFERENCES shots(id),voice_direction TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS render_plans(id TEXT PRIMARY KEY,episode_id TEXT NOT NULL REFERENCES episodes(id),input_json TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS pipeline_runs(id TEXT PRIMARY KEY,project_id TEXT NOT NULL REFERENCES projects(id),episode_id TEXT NOT NULL REFERENCES episodes(id),state TEXT NOT NULL CHECK(state IN ('running','paused','blocked','failed','succeeded','cancelled')),stage TEXT NOT NULL,request_json TEXT NOT NULL,detail TEXT NOT NULL DEFAULT '',created_at TEXT NOT NULL,updated_at TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS pipeline_steps(run_id TEXT NOT NULL REFERENCES pipeline_runs(id),stage TEXT NOT NULL,target_id TEXT NOT NULL DEFAULT '',state TEXT NOT NULL CHECK(state IN ('pending','running','succeeded','failed','skipped')),task_id TEXT REFERENCES generation_tasks(id),asset_id TEXT REFERENCES assets(id),detail TEXT NOT NULL DEFAULT '',updated_at TEXT NOT NULL,request_json TEXT,error_code TEXT,error_action TEXT,PRIMARY KEY(run_id,stage,target_id));");
  // Adds columns that databases from earlier versions lack.
  foreach(var (table,column,definition) in Schema.AdditiveColumns)EnsureColumn(db,table,column,definition);
  // Migrations run in list order, and each applies only when the stored version equals its key. If
  // each step sets the next version, a version 1 database runs its steps in turn in one pass.
  foreach(var (version,sql) in Schema.Migrations)if(Scalar<long>(db,"SELECT version FROM native_schema")==version)Exec(db,sql);
  // After migration only version 3 is accepted; a newer database is refused rather than rewritten.
  if(Scalar<long>(db,"SELECT version FROM native_schema")!=3)throw new StudioException("SCHEMA_VERSION","資料庫版本不相容。此版本不會改寫更新版資料庫，請改用對應版本的軟體開啟。");
  // Tables in Schema.Immutable get triggers that abort any UPDATE or DELETE, so their rows can
  // only be added.
  foreach(var table in Schema.Immutable)foreach(var operation in new[]{"UPDATE","DELETE"})Exec(db,$"CREATE TRIGGER IF NOT EXISTS {table}_no_{operation} BEFORE {operation} ON {table} BEGIN SELECT RAISE(ABORT,'immutable history'); END;");}
 /// <summary>
 /// A new connection per call, with foreign keys enforced and a 15-second default timeout. Pooling
 /// is off, so disposing the connection closes the file, which the later moves and deletes of store
 /// folders need.
 /// </summary>
 internal SqliteConnection Open(){var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,ForeignKeys=true,DefaultTimeout=15,Pooling=false}.ToString());db.Open();return db;}
 /// <summary>
 /// Arguments bind by position as $0, $1 and so on. Null becomes DBNull, so SQL sees NULL.
 /// </summary>
 internal static SqliteCommand Command(SqliteConnection db,string sql,params object?[] args){var command=db.CreateCommand();command.CommandText=sql;for(var i=0;i<args.Length;i++)command.Parameters.AddWithValue("$"+i,args[i]??DBNull.Value);return command;}
 /// <summary>
 /// Table and column names are spliced into the SQL text, so only names from Schema.AdditiveColumns
 /// are passed here. The existing-column match ignores case.
 /// </summary>
 static void EnsureColumn(SqliteConnection db,string table,string column,string definition){if(Rows(db,"PRAGMA table_info("+table+")",r=>r.GetString(1)).Contains(column,StringComparer.OrdinalIgnoreCase))return;Exec(db,$"ALTER TABLE {table} ADD COLUMN {column} {definition}");}
 internal static int Exec(SqliteConnection db,string sql,params object?[] args){using var command=Command(db,sql,args);return command.ExecuteNonQuery();}
 /// <summary>
 /// NULL or no row gives default(T): null for string and 0 for int. Callers compare counts and
 /// newest states directly against these values. Convert.ChangeType narrows SQLite's long to int
 /// when T is int.
 /// </summary>
 internal static T? Scalar<T>(SqliteConnection db,string sql,params object?[] args){using var command=Command(db,sql,args);var value=command.ExecuteScalar();return value==null||value is DBNull?default:(T)Convert.ChangeType(value,typeof(T));}
 /// <summary>
 /// Reads also take gate, so reads and writes on one instance never overlap.
 /// </summary>
 T Read<T>(Func<SqliteConnection,T> action){lock(gate){using var db=Open();return action(db);}}
 /// <summary>
 /// The transaction commits only if the action returns. An exception disposes it uncommitted,
 /// rolling back every statement. The callback must return a value, which is why many callers
 /// return the last Exec result or 0.
 /// </summary>
 internal T Write<T>(Func<SqliteConnection,T> action){lock(gate){using var db=Open();using var transaction=db.BeginTransaction();var result=action(db);transaction.Commit();return result;}}
 /// <summary>
 /// Results are materialised before the reader and command are disposed.
 /// </summary>
 static List<T> Rows<T>(SqliteConnection db,string sql,Func<SqliteDataReader,T> map,params object?[] args){using var command=Command(db,sql,args);using var reader=command.ExecuteReader();var list=new List<T>();while(reader.Read())list.Add(map(reader));return list;}
 /// <summary>
 /// Trims first, then requires 1 to max characters. The trimmed text is returned, and callers that
 /// store it store the trimmed form.
 /// </summary>
 static string Required(string value,int max=200){value=value.Trim();if(value.Length==0||value.Length>max)throw new StudioException("INPUT_INVALID",$"請輸入 1–{max} 字元。");return value;}
 public IReadOnlyList<Project> ListProjects()=>Read(db=>Rows(db,"SELECT id,title FROM projects WHERE id NOT IN (SELECT project_id FROM archived_projects) ORDER BY rowid DESC",r=>new Project(r.GetString(0),r.GetString(1))));
 public Project CreateProject(string title)=>Write(db=>{var project=new Project(Ids.New(),Required(title,200));Exec(db,"INSERT INTO projects VALUES($0,$1)",project.Id,project.Title);return project;});
 /// <summary>
 /// Excludes episodes archived on their own or through their project, oldest first.
 /// </summary>
 public IReadOnlyList<Episode> ListEpisodes(string projectId)=>Read(db=>Rows(db,"SELECT id,project_id,title FROM episodes WHERE project_id=$0 AND id NOT IN (SELECT episode_id FROM archived_episodes) AND project_id NOT IN (SELECT project_id FROM archived_projects) ORDER BY rowid",r=>new Episode(r.GetString(0),r.GetString(1),r.GetString(2)),projectId));
 public Episode CreateEpisode(string projectId,string title)=>Write(db=>{var episode=new Episode(Ids.New(),projectId,Required(title,200));Exec(db,"INSERT INTO episodes VALUES($0,$1,$2)",episode.Id,episode.ProjectId,episode.Title);return episode;});
 public IReadOnlyList<ScriptRevision> ListScripts(string episodeId)=>Read(db=>Rows(db,"SELECT id,episode_id,revision_no,text FROM script_revisions WHERE episode_id=$0 ORDER BY revision_no DESC",r=>new ScriptRevision(r.GetString(0),r.GetString(1),r.GetInt32(2),r.GetString(3)),episodeId));
 /// <summary>
 /// Script text is never overwritten: each save adds revision max + 1, starting at 1, with LF line
 /// endings.
 /// </summary>
 public ScriptRevision SaveScript(string episodeId,string text)=>Write(db=>{var script=new ScriptRevision(Ids.New(),episodeId,Scalar<int>(db,"SELECT coalesce(max(revision_no),0)+1 FROM script_revisions WHERE episode_id=$0",episodeId),Required(text,200000).Replace("\r\n","\n"));Exec(db,"INSERT INTO script_revisions VALUES($0,$1,$2,$3)",script.Id,script.EpisodeId,script.Revision,script.Text);return script;});
 /// <summary>
 /// Shots without bindings map to a null scene and voice and an empty character array.
 /// </summary>
 static Shot MapShot(SqliteDataReader r)=>new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt32(3),r.GetString(4),r.GetString(5),r.GetInt32(6),r.GetString(7),r.IsDBNull(8)?null:r.GetString(8),r.IsDBNull(9)?Array.Empty<string>():JsonSerializer.Deserialize<string[]>(r.GetString(9))!,r.IsDBNull(10)?null:r.GetString(10));
 /// <summary>
 /// Archived shots are hidden; the rest come in number order.
 /// </summary>
 public IReadOnlyList<Shot> ListShots(string episodeId)=>Read(db=>Rows(db,ShotQuery+" WHERE s.episode_id=$0 AND s.archived=0 ORDER BY s.number",MapShot,episodeId));
 /// <summary>
 /// Visual must be 1 to 10000 characters after trimming, but the untrimmed text is what gets
 /// stored. Dialogue is limited to 10000 characters and duration to 500–60000 ms, matching the
 /// table check. The route must be one of the fixed values.
 /// </summary>
 static void ValidateShot(ShotInput input){Required(input.Visual,10000);if(input.Dialogue.Length>10000||input.DurationMs is<500 or>60000||!new[]{"still_motion","imported_video","i2v","dialogue_lipsync","s2v","motion_reference"}.Contains(input.Route))throw new StudioException("INPUT_INVALID","分鏡長度須為 0.5–60 秒，並使用支援的路線。");}
 /// <summary>
 /// Appends revision max + 1, binds its references, then makes it the shot's active revision. Old
 /// revisions remain, so earlier selections keep valid revision ids.
 /// </summary>
 static Shot InsertRevision(SqliteConnection db,string id,string episodeId,int number,ShotInput input)
 {ValidateShot(input);var revisionId=Ids.New();var revision=Scalar<int>(db,"SELECT coalesce(max(revision_no),0)+1 FROM shot_revisions WHERE shot_id=$0",id);Exec(db,"INSERT INTO shot_revisions VALUES($0,$1,$2,$3,$4,$5,$6)",revisionId,id,revision,input.Visual,input.Dialogue,input.DurationMs,input.Route);BindShotReferences(db,episodeId,revisionId,input);Exec(db,"UPDATE shots SET active_revision_id=$0 WHERE id=$1",revisionId,id);return new Shot(id,episodeId,revisionId,number,input.Visual,input.Dialogue,input.DurationMs,input.Route,input.SceneRevisionId,input.CharacterRevisionIds??Array.Empty<string>(),input.VoiceProfileId);}
 /// <summary>
 /// New shots go after the highest number in the episode, archived shots included. Numbers 1, 2 and
 /// an archived 3 give 4.
 /// </summary>
 static Shot AddShotIn(SqliteConnection db,string episodeId,ShotInput input){var id=Ids.New();var number=Scalar<int>(db,"SELECT coalesce(max(number),0)+1 FROM shots WHERE episode_id=$0",episodeId);Exec(db,"INSERT INTO shots(id,episode_id,number) VALUES($0,$1,$2)",id,episodeId,number);return InsertRevision(db,id,episodeId,number,input);}
 public Shot AddShot(string episodeId,ShotInput input)=>Write(db=>AddShotIn(db,episodeId,input));
 /// <summary>
 /// When the input names no references and does not ask to replace them, the current scene,
 /// characters and voice carry over. With ReplaceReferences true, nulls clear them. Single throws
 /// for an unknown shot.
 /// </summary>
 public Shot ReviseShot(string shotId,ShotInput input)=>Write(db=>{var shot=Rows(db,ShotQuery+" WHERE s.id=$0",MapShot,shotId).Single();if(!input.ReplaceReferences&&input.SceneRevisionId==null&&input.CharacterRevisionIds==null&&input.VoiceProfileId==null)input=input with{SceneRevisionId=shot.SceneRevisionId,CharacterRevisionIds=shot.CharacterRevisionIds,VoiceProfileId=shot.VoiceProfileId};return InsertRevision(db,shot.Id,shot.EpisodeId,shot.Number,input);});
 /// <summary>
 /// Accepts the native format that ExportStoryboard writes, or a format with visual_description and
 /// a dialogue array of objects with text. The input is limited to 4 MiB of characters.
 /// </summary>
 public IReadOnlyList<Shot> ImportStoryboard(string episodeId,string json)
 {if(json.Length>4*1024*1024)throw new StudioException("INPUT_INVALID","分鏡檔最多 4 MiB。");using var doc=JsonDocument.Parse(json);var root=doc.RootElement;
  // A file counts as native only when its schema string matches exactly.
  var native=root.TryGetProperty("schema",out var schema)&&schema.GetString()=="mirilix.native.storyboard/1";var shots=root.GetProperty("shots");
  // The file must hold 1 to 2000 shots.
  if(shots.GetArrayLength() is<1 or>2000)throw new StudioException("INPUT_INVALID","分鏡數量須為 1–2000。");
  var inputs=shots.EnumerateArray().Select(s=>native?new ShotInput(s.GetProperty("visual").GetString()!,s.GetProperty("dialogue").GetString()!,s.GetProperty("duration_ms").GetInt32(),s.GetProperty("route").GetString()!,null,null,null,false):new ShotInput(s.GetProperty("visual_description").GetString()!,string.Join("\n",s.GetProperty("dialogue").EnumerateArray().Select(d=>d.GetProperty("text").GetString())),s.GetProperty("duration_ms").GetInt32(),s.GetProperty("route").GetString()!,null,null,null,false)).ToList();
  // All shots are validated before the write, so one bad shot adds nothing. The write then appends
  // all of them in one transaction, in file order.
  foreach(var input in inputs)ValidateShot(input);
  return Write<IReadOnlyList<Shot>>(db=>inputs.Select(input=>AddShotIn(db,episodeId,input)).ToList());}
 /// <summary>
 /// FileMode.CreateNew refuses to overwrite an existing file. Only visual, dialogue, duration and
 /// route are written; references and notes are not exported.
 /// </summary>
 public void ExportStoryboard(string episodeId,string path){var json=JsonSerializer.Serialize(new{schema="mirilix.native.storyboard/1",shots=ListShots(episodeId).Select(s=>new{visual=s.Visual,dialogue=s.Dialogue,duration_ms=s.DurationMs,route=s.Route})},new JsonSerializerOptions{WriteIndented=true});using var stream=new FileStream(path,FileMode.CreateNew);using var writer=new StreamWriter(stream);writer.Write(json);}
 /// <summary>
 /// An unknown project id updates no rows and raises no error.
 /// </summary>
 public void RenameProject(string projectId,string title)=>Write(db=>Exec(db,"UPDATE projects SET title=$0 WHERE id=$1",Required(title,200),projectId));
 /// <summary>
 /// The shot keeps its number and revisions and simply drops out of listings.
 /// </summary>
 public void ArchiveShot(string shotId)=>Write(db=>Exec(db,"UPDATE shots SET archived=1 WHERE id=$0",shotId));
 /// <summary>
 /// The copy goes at the end with the same content and bindings, which are validated again. The
 /// voice direction note is copied if there is one.
 /// </summary>
 public Shot DuplicateShot(string shotId)=>Write(db=>{var shot=Rows(db,ShotQuery+" WHERE s.id=$0",MapShot,shotId).Single();var copy=AddShotIn(db,shot.EpisodeId,new ShotInput(shot.Visual,shot.Dialogue,shot.DurationMs,shot.Route,shot.SceneRevisionId,shot.CharacterRevisionIds,shot.VoiceProfileId,false));Exec(db,"INSERT INTO shot_preparation_notes SELECT $0,voice_direction FROM shot_preparation_notes WHERE shot_id=$1",copy.Id,shot.Id);return copy;});
 /// <summary>
 /// Swaps numbers with the neighbouring visible shot; at either end nothing changes. The shot is
 /// first parked at -1 because UNIQUE(episode_id,number) would reject two shots sharing a number
 /// mid-swap. Moving shot 3 up past shot 2: 3 becomes -1, 2 becomes 3, then -1 becomes 2. Archived
 /// shots in between are skipped.
 /// </summary>
 public void ReorderShot(string shotId,int direction)=>Write(db=>{if(direction!=-1&&direction!=1)throw new StudioException("INPUT_INVALID","移動方向無效。");var shot=Rows(db,ShotQuery+" WHERE s.id=$0 AND s.archived=0",MapShot,shotId).Single();var shots=Rows(db,ShotQuery+" WHERE s.episode_id=$0 AND s.archived=0 ORDER BY s.number",MapShot,shot.EpisodeId);var index=shots.FindIndex(s=>s.Id==shotId);if(index+direction<0||index+direction>=shots.Count)return 0;var other=shots[index+direction];Exec(db,"UPDATE shots SET number=-1 WHERE id=$0",shot.Id);Exec(db,"UPDATE shots SET number=$0 WHERE id=$1",shot.Number,other.Id);return Exec(db,"UPDATE shots SET number=$0 WHERE id=$1",other.Number,shot.Id);});
 /// <summary>
 /// Lowercase hex SHA-256 of the whole file. This is the form stored in assets and lora_adapters
 /// and compared by VerifyAsset.
 /// </summary>
 internal static string HashFile(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}
 /// <summary>
 /// Starts a local engine attempt. The request must be valid JSON, the caller must still hold gpu:0
 /// with this fence, and the task must be queued. The attempt number is max + 1, e.g. 3 after two
 /// earlier attempts. The task moves to dispatching and an event is logged.
 /// </summary>
 public TaskAttempt BeginAttempt(string taskId,long fencingToken,string engineId,string requestJson)=>Write(db=>{using var request=JsonDocument.Parse(requestJson);AssertLease(db,taskId,fencingToken);if(Scalar<string>(db,"SELECT state FROM generation_tasks WHERE id=$0",taskId)!="queued")throw new StudioException("TASK_STATE_CONFLICT","任務並未排隊。");var attempt=new TaskAttempt(Ids.New(),taskId,Scalar<int>(db,"SELECT coalesce(max(attempt_no),0)+1 FROM task_attempts WHERE task_id=$0",taskId),fencingToken,engineId,"dispatching",requestJson,null,null);Exec(db,"INSERT INTO task_attempts(id,task_id,attempt_no,fencing_token,engine_id,state,request_json) VALUES($0,$1,$2,$3,$4,$5,$6)",attempt.Id,taskId,attempt.Number,fencingToken,engineId,attempt.State,requestJson);Exec(db,"UPDATE generation_tasks SET state='dispatching' WHERE id=$0",taskId);Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,'dispatching',$1)",taskId,DateTimeOffset.UtcNow.ToString("O"));return attempt;});
 /// <summary>
 /// Single throws for an unknown attempt.
 /// </summary>
 public TaskAttempt GetAttempt(string attemptId)=>Read(db=>Rows(db,"SELECT id,task_id,attempt_no,fencing_token,engine_id,state,request_json,receipt_json,external_id FROM task_attempts WHERE id=$0",r=>new TaskAttempt(r.GetString(0),r.GetString(1),r.GetInt32(2),r.GetInt64(3),r.GetString(4),r.GetString(5),r.GetString(6),r.IsDBNull(7)?null:r.GetString(7),r.IsDBNull(8)?null:r.GetString(8)),attemptId).Single());
 /// <summary>
 /// Saves an engine receipt once. Only a dispatching attempt without a receipt accepts it, so a
 /// second call throws TASK_STATE_CONFLICT. The fence is checked inside the write. The task becomes
 /// running unless a cancel was requested meanwhile. The external id must be 1 to 1000 characters.
 /// </summary>
 public void RecordReceipt(string attemptId,string externalId,string receiptJson)
 {var attempt=GetAttempt(attemptId);using var receipt=JsonDocument.Parse(receiptJson);Write(db=>{AssertLease(db,attempt.TaskId,attempt.FencingToken);if(Exec(db,"UPDATE task_attempts SET receipt_json=$0,external_id=$1,state='running' WHERE id=$2 AND state='dispatching' AND receipt_json IS NULL",receiptJson,Required(externalId,1000),attemptId)!=1)throw new StudioException("TASK_STATE_CONFLICT","提交回條已保存或任務狀態已變更。");Exec(db,"UPDATE generation_tasks SET state=CASE WHEN state='cancel_requested' THEN state ELSE 'running' END,external_id=$0 WHERE id=$1",externalId,attempt.TaskId);return Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,'receipt_saved',$1)",attempt.TaskId,DateTimeOffset.UtcNow.ToString("O"));});}
 /// <summary>
 /// When it is unknown whether a submission happened, the attempt and task become interrupted with
 /// SUBMISSION_UNKNOWN. The GPU lease is kept, so RetryTask refuses until the stop is confirmed and
 /// the lease released.
 /// </summary>
 public void MarkSubmissionUnknown(string attemptId)
 {var attempt=GetAttempt(attemptId);Write(db=>{AssertLease(db,attempt.TaskId,attempt.FencingToken);Exec(db,"UPDATE task_attempts SET state='interrupted' WHERE id=$0",attemptId);Exec(db,"UPDATE generation_tasks SET state='interrupted',error='SUBMISSION_UNKNOWN' WHERE id=$0",attempt.TaskId);return Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,'submission_unknown',$1)",attempt.TaskId,DateTimeOffset.UtcNow.ToString("O"));});}
 /// <summary>
 /// Finishes a local attempt once its engine has stopped, then frees gpu:0. The evidence must be
 /// valid JSON and is stored on the attempt.
 /// </summary>
 internal void CompleteAttemptAfterConfirmedStop(string attemptId,bool succeeded,IEnumerable<string> outputAssetIds,string evidenceJson,string? errorCode=null)
 {var attempt=GetAttempt(attemptId);using var evidence=JsonDocument.Parse(evidenceJson);Write(db=>{
  // Refuses writes from a worker whose lease or fence has moved on.
  AssertLease(db,attempt.TaskId,attempt.FencingToken);
  if(Scalar<string>(db,"SELECT state FROM generation_tasks WHERE id=$0",attempt.TaskId) is "succeeded" or "failed" or "cancelled")throw new StudioException("TASK_STATE_CONFLICT","任務已結束。");
  // A requested cancel makes the state cancelled even if the engine succeeded; otherwise it is
  // succeeded or failed.
  var cancel=Scalar<int>(db,"SELECT cancel_requested FROM generation_tasks WHERE id=$0",attempt.TaskId)==1;var state=cancel?"cancelled":succeeded?"succeeded":"failed";var ids=outputAssetIds.ToArray();var operation=Scalar<string>(db,"SELECT operation FROM generation_tasks WHERE id=$0",attempt.TaskId);
  // A successful task must report at least one output unless it is script.plan.
  if(succeeded&&!cancel&&operation!="script.plan"&&ids.Length==0)throw new StudioException("OUTPUT_INVALID","媒體任務成功必須包含通過驗證的輸出。");
  // Outputs are accepted only on a real success: any output id on failure or cancel throws. Each
  // id must be an asset of the task's project. A plain INSERT is used, so the same id given twice
  // violates the primary key.
  foreach(var id in ids){if(!succeeded||cancel||Scalar<int>(db,"SELECT count(*) FROM assets a JOIN generation_tasks t ON t.project_id=a.project_id WHERE a.id=$0 AND t.id=$1",id,attempt.TaskId)!=1)throw new StudioException("OUTPUT_INVALID","輸出素材或任務狀態不一致。");Exec(db,"INSERT INTO task_outputs VALUES($0,$1)",attemptId,id);}
  Exec(db,"UPDATE task_attempts SET state=$0,stop_evidence_json=$1 WHERE id=$2",state,evidenceJson,attemptId);Exec(db,"UPDATE generation_tasks SET state=$0,error=$1 WHERE id=$2",state,errorCode,attempt.TaskId);Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,$1,$2)",attempt.TaskId,state,DateTimeOffset.UtcNow.ToString("O"));
  // The lease is released only if owner and fence still match; a lease that has moved on is left
  // alone.
  return Exec(db,"UPDATE resource_leases SET owner_task_id=NULL WHERE resource='gpu:0' AND owner_task_id=$0 AND fencing_token=$1",attempt.TaskId,attempt.FencingToken);});}
 /// <summary>
 /// The task must own gpu:0 with exactly this fencing token. Each AcquireGpu increments the token,
 /// so writes from a worker holding an older one are refused.
 /// </summary>
 static void AssertLease(SqliteConnection db,string taskId,long fence){if(Scalar<int>(db,"SELECT count(*) FROM resource_leases WHERE resource='gpu:0' AND owner_task_id=$0 AND fencing_token=$1",taskId,fence)!=1)throw new StudioException("STALE_LEASE","過期工作不能寫入輸出。");}
 public IReadOnlyList<StudioTask> ListTasks(string projectId)=>Read(db=>Rows(db,"SELECT id,project_id,operation,state,error FROM generation_tasks WHERE project_id=$0 ORDER BY rowid DESC",r=>new StudioTask(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.IsDBNull(4)?null:r.GetString(4)),projectId));
 public string FindTaskByIdempotencyKey(string idempotencyKey)=>Read(db=>Scalar<string>(db,"SELECT id FROM generation_tasks WHERE idempotency_key=$0",idempotencyKey))??throw new StudioException("TASK_NOT_FOUND","找不到任務。");
 public string? TryFindTaskByIdempotencyKey(string idempotencyKey)=>Read(db=>Scalar<string>(db,"SELECT id FROM generation_tasks WHERE idempotency_key=$0",idempotencyKey));
 /// <summary>
 /// Includes retired assets, since it is built on ListAllAssets.
 /// </summary>
 public IReadOnlyList<string> AssetsForTask(string projectId,string taskId)=>ListAllAssets(projectId).Where(a=>a.TaskId==taskId).Select(a=>a.Id).ToArray();
 /// <summary>
 /// Single throws for an unknown task.
 /// </summary>
 public StudioTask GetTask(string taskId)=>Read(db=>Rows(db,"SELECT id,project_id,operation,state,error FROM generation_tasks WHERE id=$0",r=>new StudioTask(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.IsDBNull(4)?null:r.GetString(4)),taskId).Single());
 public string GetTaskInput(string taskId)=>Read(db=>Scalar<string>(db,"SELECT input_json FROM generation_tasks WHERE id=$0",taskId))??throw new StudioException("TASK_NOT_FOUND","找不到任務。");
 /// <summary>
 /// The fingerprint is SHA-256 of the project, operation and exact input text joined by newlines. A
 /// repeated key with the same fingerprint returns the existing task, so a resubmission creates
 /// nothing new. A different input under the same key throws IDEMPOTENCY_CONFLICT. Whitespace
 /// changes in the JSON change the fingerprint. New tasks start queued.
 /// </summary>
 public string CreateTask(string projectId,string operation,string inputJson,string idempotencyKey)
 {using var input=JsonDocument.Parse(inputJson);var fp=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(projectId+"\n"+operation+"\n"+inputJson)));return Write(db=>{var prior=Scalar<string>(db,"SELECT id FROM generation_tasks WHERE idempotency_key=$0",idempotencyKey);if(prior!=null){if(Scalar<string>(db,"SELECT fingerprint FROM generation_tasks WHERE id=$0",prior)!=fp)throw new StudioException("IDEMPOTENCY_CONFLICT","相同任務識別包含不同輸入。");return prior;}var id=Ids.New();Exec(db,"INSERT INTO generation_tasks(id,project_id,operation,state,idempotency_key,fingerprint,input_json) VALUES($0,$1,$2,'queued',$3,$4,$5)",id,projectId,operation,idempotencyKey,fp,inputJson);return id;});}
 /// <summary>
 /// The state changes Transition allows; succeeded and cancelled are terminal. Several methods here
 /// set task states directly and do not consult this table.
 /// </summary>
 static readonly Dictionary<string,string[]> Transitions=new(){["draft"]=["blocked","queued","cancelled"],["blocked"]=["queued","cancelled"],["queued"]=["dispatching","cancelled","blocked"],["dispatching"]=["running","interrupted","failed","cancel_requested"],["running"]=["succeeded","failed","interrupted","cancel_requested"],["cancel_requested"]=["cancelled","interrupted"],["interrupted"]=["cancelled","succeeded","failed"],["failed"]=["queued","cancelled"],["succeeded"]=[],["cancelled"]=[]};
 /// <summary>
 /// An unknown task makes cur null and reports a conflict. Each change also overwrites error, where
 /// null clears it, and logs an event.
 /// </summary>
 internal void Transition(string id,string next,string? error=null)=>Write(db=>{var cur=Scalar<string>(db,"SELECT state FROM generation_tasks WHERE id=$0",id);if(cur==null||!Transitions[cur].Contains(next))throw new StudioException("TASK_STATE_CONFLICT",$"任務無法由 {cur} 變為 {next}。");Exec(db,"UPDATE generation_tasks SET state=$0,error=$1 WHERE id=$2",next,error,id);return Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,$1,$2)",id,next,DateTimeOffset.UtcNow.ToString("O"));});
 /// <summary>
 /// Queued, draft, blocked and failed tasks are cancelled at once. Interrupted tasks keep that
 /// state but get the flag, which the completion methods turn into cancelled. Other active states
 /// become cancel_requested. Succeeded and cancelled tasks cannot be cancelled.
 /// </summary>
 public void RequestCancel(string taskId)=>Write(db=>{var s=Scalar<string>(db,"SELECT state FROM generation_tasks WHERE id=$0",taskId);if(s==null||s is "succeeded" or"cancelled")throw new StudioException("TASK_STATE_CONFLICT","任務已結束或不存在。");var next=s switch{"queued"or"draft"or"blocked"or"failed"=>"cancelled","interrupted"=>"interrupted",_=>"cancel_requested"};Exec(db,"UPDATE generation_tasks SET cancel_requested=1,state=$0 WHERE id=$1",next,taskId);return Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,'cancel_requested',$1)",taskId,DateTimeOffset.UtcNow.ToString("O"));});
 public bool IsCancellationRequested(string id)=>Read(db=>Scalar<int>(db,"SELECT cancel_requested FROM generation_tasks WHERE id=$0",id)==1);
 /// <summary>
 /// The conditional update claims gpu:0 only when it has no owner, and increments the fencing
 /// token. The returned token must be passed to later attempt calls; e.g. token 4 becomes 5, and
 /// work still holding 4 fails AssertLease.
 /// </summary>
 public long AcquireGpu(string taskId)=>Write(db=>{if(Scalar<string>(db,"SELECT state FROM generation_tasks WHERE id=$0",taskId)!="queued")throw new StudioException("TASK_STATE_CONFLICT","任務未排隊。");if(Exec(db,"UPDATE resource_leases SET owner_task_id=$0,fencing_token=fencing_token+1 WHERE resource='gpu:0' AND owner_task_id IS NULL",taskId)!=1)throw new StudioException("GPU_BUSY","GPU 正在使用或等待確認停止，不能開始新工作。");return Scalar<long>(db,"SELECT fencing_token FROM resource_leases WHERE resource='gpu:0'")!;});
 /// <summary>
 /// Releases gpu:0 only if owner and fence match; otherwise it throws STALE_LEASE.
 /// </summary>
 internal void ReleaseGpuAfterConfirmedStop(string taskId,long fence)=>Write(db=>Exec(db,"UPDATE resource_leases SET owner_task_id=NULL WHERE resource='gpu:0' AND owner_task_id=$0 AND fencing_token=$1",taskId,fence)==1?0:throw new StudioException("STALE_LEASE","資源租約已失效。"));
 /// <summary>
 /// The start time is stored as UTC round-trip text.
 /// </summary>
 internal void RecordProcess(string taskId,int processId,DateTime start)=>Write(db=>Exec(db,"UPDATE generation_tasks SET process_id=$0,process_start=$1 WHERE id=$2",processId,start.ToUniversalTime().ToString("O"),taskId));
 /// <summary>
 /// Marks every running, dispatching or cancel_requested task interrupted, and the error code
 /// records whether a cancel was pending. Attempts and GPU leases are not changed here.
 /// </summary>
 public void MarkInterruptedWork()=>Write(db=>{var rows=Rows(db,"SELECT id,state FROM generation_tasks WHERE state IN ('running','dispatching','cancel_requested')",r=>(r.GetString(0),r.GetString(1)));foreach(var (id,state)in rows){Exec(db,"UPDATE generation_tasks SET state='interrupted',error=$0 WHERE id=$1",state=="cancel_requested"?"CANCEL_RECOVERY_REQUIRED":"PROCESS_RECOVERY_REQUIRED",id);Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,'interrupted',$1)",id,DateTimeOffset.UtcNow.ToString("O"));}return rows.Count;});
 /// <summary>
 /// Refused while the task still owns a lease. Otherwise Transition allows queued only from draft,
 /// blocked or failed, so an interrupted task cannot be retried this way.
 /// </summary>
 public void RetryTask(string taskId){if(Read(db=>Scalar<string>(db,"SELECT owner_task_id FROM resource_leases WHERE owner_task_id=$0",taskId))!=null)throw new StudioException("RECONCILE_REQUIRED","必須先確認先前引擎已停止；不可直接重試。");Transition(taskId,"queued");}
}
