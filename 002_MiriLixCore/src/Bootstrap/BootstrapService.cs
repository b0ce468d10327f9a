/*
 * Reads a package catalog from a manifest that must carry a valid Ed25519 signature, then checks,
 * downloads or copies, and installs the packages it lists under a "bootstrap" data folder.
 * ScanAsync and the GetVerified* methods only read: they load the catalog, hash the installed
 * files against it, and report what is usable. InstallAsync and InstallOfflineAsync write: each
 * package is fetched into a ".part" file, hash-checked, unpacked into a staging folder, checked
 * again, and only then moved into place, with a journal file per package. The offline path runs a
 * second instance over the bundle's own manifest and afterwards swaps that manifest into
 * "catalog-active", keeping the old one as "catalog-previous".
 */
using MiriLix.Core.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
namespace MiriLix.Core.Bootstrap;
public sealed partial class BootstrapService{
 static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
 /// <summary>
 /// Maps a catalog KeyId to a base64 Ed25519 public key; ValidateCatalog rejects any manifest whose
 /// KeyId is not in this table.
 /// </summary>
 static readonly IReadOnlyDictionary<string,string> TrustedKeys=new Dictionary<string,string>{["mirilix-media-20260910"]="tw5e1WVp9fn68Ffg8VbWf4Fe9vlXUZi/nePl5kmgCcQ="};
 /// <summary>
 /// Host names a package URL or redirect target may use, compared ignoring case.
 /// </summary>
 static readonly HashSet<string> DownloadHosts=new(StringComparer.OrdinalIgnoreCase){"github.com","release-assets.githubusercontent.com","raw.githubusercontent.com"};
 readonly string root,catalogDirectory;readonly bool preferPersistedCatalog;readonly HttpClient http;readonly IReadOnlyDictionary<string,string> trustedKeys;readonly ISet<string> downloadHosts;
 /// <summary>
 /// Set only on the nested instance that InstallOfflineAsync creates; when it is non-null,
 /// DownloadAsync copies the payload from this folder instead of using the network.
 /// </summary>
 string offlinePayloadDirectory;
 /// <summary>
 /// Without an explicit catalog folder, a persisted "catalog-active" comes first, then
 /// "catalog-previous", then the "materials" folder next to the app. With an explicit folder, that
 /// folder is always used, even if the persisted ones exist.
 /// </summary>
 string ActiveCatalogDirectory=>preferPersistedCatalog&&Directory.Exists(Path.Combine(root,"catalog-active"))?Path.Combine(root,"catalog-active"):preferPersistedCatalog&&Directory.Exists(Path.Combine(root,"catalog-previous"))?Path.Combine(root,"catalog-previous"):catalogDirectory;
 /// <summary>
 /// A null catalogDirectory both selects the default "materials" folder and turns on the
 /// persisted-catalog lookup in ActiveCatalogDirectory. Every file this instance writes lives under
 /// dataRoot/bootstrap, which is created here.
 /// </summary>
 internal BootstrapService(string dataRoot,string? catalogDirectory,IReadOnlyDictionary<string,string> keys,ISet<string> hosts,HttpClient client){trustedKeys=keys;downloadHosts=hosts;http=client;preferPersistedCatalog=catalogDirectory is null;root=Path.GetFullPath(Path.Combine(dataRoot,"bootstrap"));this.catalogDirectory=catalogDirectory??Path.Combine(AppContext.BaseDirectory,"materials");Directory.CreateDirectory(root);}
 /// <summary>
 /// The app's constructor trusts only the embedded catalog key and download hosts. Its client does
 /// not follow redirects itself, because GetDownloadResponseAsync checks every hop.
 /// </summary>
 public BootstrapService(string dataRoot,string? catalogDirectory):this(dataRoot,catalogDirectory,TrustedKeys,DownloadHosts,DefaultHttp){}
 /// <summary>
 /// One shared client for all default instances; automatic redirects are off, so a 3xx reaches
 /// GetDownloadResponseAsync as is.
 /// </summary>
 static readonly HttpClient DefaultHttp=new(new SocketsHttpHandler{AllowAutoRedirect=false});
 /// <summary>
 /// Builds the setup report: environment checks, then per-package integrity, then tools, font and
 /// engine profiles. If the catalog cannot be loaded or fails validation, it returns early with no
 /// missing packages and engines not ready.
 /// </summary>
 public async Task<BootstrapReport> ScanAsync(CancellationToken cancellationToken=default){
  var environment=await EnvironmentScanner.ScanAsync(root,cancellationToken);var checks=environment.Checks.ToList();checks.Add(new EnvironmentCheck("應用程式執行環境","ready","安裝檔自帶 .NET Desktop Runtime，無需開發工具。"));PackageCatalog catalog;IReadOnlyList<VerifiedEngineProfile> profiles;EngineCapability[] capabilities;bool enginesReady;
  try{catalog=await LoadCatalogAsync(cancellationToken);}catch(Exception ex) when(ex is IOException or JsonException or CryptographicException or InvalidDataException){checks.Add(new("AI 材料","unavailable","發行包尚缺可信簽章、精確材料清單及真實 Windows/GPU 驗證。"));return new(checks,Array.Empty<BootstrapPackage>(),false,"可使用原生工作室編輯與匯入；AI 製片尚未就緒，無可安全自動安裝的材料。",null,null,null,null);}
  var missing=new List<BootstrapPackage>();
  // A package counts as installed only if its folder matches the manifest file for file; anything
  // else goes into the missing list the report offers for install.
  foreach(var package in catalog.Packages){cancellationToken.ThrowIfCancellationRequested();bool installed=await VerifyDirectoryAsync(package,PackagePath(package),cancellationToken);checks.Add(new(package.Name,installed?"installed":"needs_install",installed?package.Version+" 完整性已核對；推論驗收仍需執行。":"缺少或損壞；需要同意下載及授權。"));if(!installed)missing.Add(package);}
  // Engines are ready only when the environment scan passes and both ffmpeg and ffprobe answered
  // "-version". A verified font and the set of profiled operations are also passed to
  // EnvironmentScanner.Ready, which makes the final call.
  var ffmpeg=await GetVerifiedExecutableAsync("ffmpeg",cancellationToken);var ffprobe=await GetVerifiedExecutableAsync("ffprobe",cancellationToken);var font=await GetVerifiedFontPathAsync(cancellationToken);profiles=await GetVerifiedEngineProfilesAsync(cancellationToken);capabilities=profiles.Select(p=>new EngineCapability(p.Id,p.Name,p.Operation,true,"可信材料與相應 Windows/GPU 證據已核對。")).ToArray();enginesReady=EnvironmentScanner.Ready(environment.Gpu,environment.RecentRestart,environment.FreeSpace,ffmpeg is not null&&ffprobe is not null,font is not null,profiles.Select(p=>p.Operation));
  // Each fixed operation gets a check that is marked verified only if some verified profile
  // declares exactly that operation string.
  string[] operations=["script.plan","image.generate","image.reference","image.inpaint","video.i2v","audio.tts","video.lipsync"];foreach(string operation in operations)checks.Add(new(operation,profiles.Any(p=>p.Operation==operation)?"verified_profile":"unavailable",profiles.Any(p=>p.Operation==operation)?"有可信版本與實測 profile；執行時仍會核對當前引擎。":"尚缺可信材料與相應 Windows/GPU 實測 profile。"));
  checks.Add(new("影音處理",ffmpeg is not null&&ffprobe is not null?"ready":"needs_install","FFmpeg／ffprobe 需安裝且實際版本查詢成功才可匯入、輸出。"));return new(checks,missing,enginesReady,enginesReady?"必要材料、硬體查詢及已驗證方案已就緒。首次製片仍需確認實際成果。":missing.Count>0?"請同意下列補件計畫；影音元件安裝後可匯入素材及輸出，AI 生成仍待準備。":"已安裝材料已核對；尚缺完整 AI 方案或環境條件，請查看上方說明。",ffmpeg,ffprobe,font,capabilities);
 }
 /// <summary>
 /// Installs the packages named in the consent, in catalog order, stopping at the first package
 /// that fails.
 /// </summary>
 public async Task InstallAsync(InstallConsent consent,IProgress<InstallProgress>? progress=null,CancellationToken cancellationToken=default){
  if(!consent.AcceptDownloads||!consent.AcceptLicenses)throw new InvalidOperationException("LICENSE_REQUIRED：必須明確同意下載及授權。");
  // The consent must name at least one package, with no duplicates, and every id must still exist
  // in the freshly loaded catalog. Otherwise the plan the user agreed to is treated as stale.
  var catalog=await LoadCatalogAsync(cancellationToken);if(consent.PackageIds.Count==0||consent.PackageIds.Distinct().Count()!=consent.PackageIds.Count||consent.PackageIds.Any(id=>catalog.Packages.All(p=>p.Id!=id)))throw new InvalidDataException("INPUT_INVALID：補件計畫已改變。");
  // FileShare.None makes this lock file exclusive, so a second install running at the same time
  // fails here with an IOException. The handle is held until the method returns.
  await using var operationLock=new FileStream(Path.Combine(root,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Records what was agreed to, together with the SHA-256 of the manifest bytes read from the
  // active catalog folder.
  AtomicWrite(Path.Combine(root,"last-consent.json"),JsonSerializer.Serialize(new{consent.AcceptDownloads,consent.AcceptLicenses,consent.PackageIds,CreatedAtUtc=DateTimeOffset.UtcNow,ManifestSha256=Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(Path.Combine(ActiveCatalogDirectory,"manifest.json"),cancellationToken))).ToLowerInvariant()},Json));
  foreach(var package in catalog.Packages.Where(p=>consent.PackageIds.Contains(p.Id))){
   try{
    // An already complete and matching package is skipped, so rerunning an install only touches
    // what is broken or missing.
    if(await VerifyDirectoryAsync(package,PackagePath(package),cancellationToken))continue;
    var diskRoot=Path.GetPathRoot(root)??throw new IOException("DISK_FULL");var drive=new DriveInfo(diskRoot);
    // Needs room for both the download and the unpacked files, e.g. 500 + 1200 = 1700 bytes. The
    // checked sum throws OverflowException instead of wrapping.
    if(drive.AvailableFreeSpace<checked(package.Bytes+package.InstalledBytes))throw new IOException("DISK_FULL");
    // The temp file is named after the package hash, so a later run finds the same partial file
    // and DownloadAsync can resume it.
    await JournalAsync(package,"downloading");var temp=Path.Combine(root,package.Sha256+".part");
    await DownloadAsync(package,temp,progress,cancellationToken);
    await JournalAsync(package,"verifying");
    // A file that fails the hash is renamed aside rather than reused, so the next attempt starts a
    // fresh download.
    if(!await VerifyFileAsync(temp,package.Bytes,package.Sha256,cancellationToken)){File.Move(temp,temp+".quarantine-"+Guid.NewGuid().ToString("N"));throw new InvalidDataException("PACKAGE_HASH_MISMATCH");}
    // Any staging left from an earlier failed run is removed, so only this run's files are
    // checked.
    string stage=PackagePath(package)+".staging";if(Directory.Exists(stage))Directory.Delete(stage,true);Directory.CreateDirectory(stage);
    await JournalAsync(package,"extracting");
    // "extract_managed" unpacks a zip with an expansion cap. "stage_model" copies the single
    // downloaded file to the one path the manifest lists.
    if(package.Handler=="extract_managed")SafeExtract(temp,stage,package.InstalledBytes);
    else if(package.Handler=="stage_model"&&package.Files.Count==1){var destination=SafeChild(stage,package.Files[0].Path);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Copy(temp,destination);}
    else throw new InvalidDataException("INSTALL_HANDLER_UNAVAILABLE");
    // The staged tree must match the manifest exactly before it may replace anything.
    if(!await VerifyDirectoryAsync(package,stage,cancellationToken))throw new InvalidDataException("PACKAGE_FILES_INVALID");
    cancellationToken.ThrowIfCancellationRequested();
    // An existing target, which failed verification at the top of the loop, is renamed aside
    // instead of deleted, and the staged tree is then moved into its place.
    string target=PackagePath(package);if(Directory.Exists(target))Directory.Move(target,target+".quarantine-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);Directory.Move(stage,target);
    // The journal and progress report mark only file integrity; they say nothing about the package
    // running.
    await JournalAsync(package,"installed");progress?.Report(new(package.Id,"installed",package.Bytes,package.Bytes,"材料已安裝；不代表 AI 推論驗收完成。"));
   }catch(OperationCanceledException){await JournalAsync(package,"paused","USER_CANCELLED");throw;}
   catch{await JournalAsync(package,"failed","INSTALL_FAILED");throw;}
  }
 }
 /// <summary>
 /// Both files come from whichever folder ActiveCatalogDirectory chooses at the moment of the call.
 /// </summary>
 async Task<PackageCatalog> LoadCatalogAsync(CancellationToken ct)=>ValidateCatalog(await File.ReadAllBytesAsync(Path.Combine(ActiveCatalogDirectory,"manifest.json"),ct),await File.ReadAllBytesAsync(Path.Combine(ActiveCatalogDirectory,"manifest.sig"),ct));
 /// <summary>
 /// The JSON is parsed first to get KeyId, but the signature is checked over the exact raw bytes.
 /// So any change to the file, even whitespace, fails the check.
 /// </summary>
 PackageCatalog ValidateCatalog(byte[] bytes,byte[] signature){
  // Manifests over 4 MiB (4194304 bytes) are refused before parsing.
  if(bytes.Length>4194304)throw new InvalidDataException("PACKAGE_MANIFEST_TOO_LARGE");var catalog=JsonSerializer.Deserialize<PackageCatalog>(bytes,Json)??throw new InvalidDataException("PACKAGE_MANIFEST_INVALID");
  // A catalog not marked release-ready, with a schema other than 2, or with an unknown KeyId fails
  // with the same signature error.
  if(!catalog.ReleaseReady||catalog.SchemaVersion!=2||!trustedKeys.TryGetValue(catalog.KeyId,out string? key))throw new CryptographicException("PACKAGE_SIGNATURE_INVALID");
  var publicKey=new Ed25519PublicKeyParameters(Convert.FromBase64String(key),0);var verifier=new Ed25519Signer();verifier.Init(false,publicKey);verifier.BlockUpdate(bytes,0,bytes.Length);if(!verifier.VerifySignature(signature))throw new CryptographicException("PACKAGE_SIGNATURE_INVALID");
  // At least one package is required, and ids must be unique because install and lookup go by id.
  if(catalog.Packages.Count==0||catalog.Packages.Select(p=>p.Id).Distinct().Count()!=catalog.Packages.Count)throw new InvalidDataException("PACKAGE_MANIFEST_INVALID");
  foreach(var package in catalog.Packages){
   // Ids and versions are restricted to path-friendly characters, since both become folder names
   // in PackagePath. Versions containing "latest", non-positive sizes, a hash that is not 64
   // lowercase hex digits, an empty file list or a blank license are rejected.
   if(!Regex.IsMatch(package.Id,"^[a-z0-9][a-z0-9.-]{0,80}$")||!Regex.IsMatch(package.Version,"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,100}$")||package.Version.Contains("latest",StringComparison.OrdinalIgnoreCase)||package.Bytes<=0||package.InstalledBytes<=0||!Regex.IsMatch(package.Sha256,"^[a-f0-9]{64}$")||package.Files.Count==0||string.IsNullOrWhiteSpace(package.License))throw new InvalidDataException("PACKAGE_MANIFEST_INVALID");
   // Package URLs must be plain HTTPS on the default port, on a listed host, with no user info and
   // no query string.
   var uri=new Uri(package.Url);if(uri.Scheme!="https"||!uri.IsDefaultPort||!downloadHosts.Contains(uri.Host)||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query))throw new InvalidDataException("PACKAGE_HOST_REJECTED");
   if(package.Handler is not "extract_managed" and not "stage_model")throw new InvalidDataException("INSTALL_HANDLER_UNAVAILABLE");
   // File paths must be unique ignoring case, matching the case-insensitive compare in
   // VerifyDirectoryAsync. The declared file sizes may not add up to more than InstalledBytes.
   if(package.Files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=package.Files.Count||package.Files.Sum(f=>f.Bytes)>package.InstalledBytes)throw new InvalidDataException("PACKAGE_FILES_INVALID");
   // SafeChild is called here only to reject bad path shapes early; its return value is not used.
   foreach(var file in package.Files){SafeChild(root,file.Path);if(file.Bytes<0||!Regex.IsMatch(file.Sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException("PACKAGE_FILES_INVALID");}
  }return catalog;
 }
 /// <summary>
 /// Follows redirects by hand, checking every URL. At most four requests are sent, so three
 /// redirects are followed and a fourth raises PACKAGE_REDIRECT_LIMIT.
 /// </summary>
 async Task<HttpResponseMessage> GetDownloadResponseAsync(Uri uri,long offset,string? etag,CancellationToken ct){
  for(int hop=0;hop<4;hop++){
   // Redirect targets get the same host and scheme rules as catalog URLs, except that a query
   // string is allowed on the release-assets host.
   if(uri.Scheme!="https"||!uri.IsDefaultPort||!downloadHosts.Contains(uri.Host)||!string.IsNullOrEmpty(uri.UserInfo)||(!string.IsNullOrEmpty(uri.Query)&&uri.Host!="release-assets.githubusercontent.com"))throw new InvalidDataException("PACKAGE_REDIRECT_REJECTED");
   // For a resume, If-Range carries the stored ETag. A server that supports it sends the remaining
   // range only if the resource is unchanged, and the whole body otherwise.
   using var request=new HttpRequestMessage(HttpMethod.Get,uri);if(offset>0){request.Headers.Range=new(offset,null);request.Headers.TryAddWithoutValidation("If-Range",etag);}
   var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);bool redirect=response.StatusCode is System.Net.HttpStatusCode.Moved or System.Net.HttpStatusCode.Found or System.Net.HttpStatusCode.SeeOther or System.Net.HttpStatusCode.TemporaryRedirect or System.Net.HttpStatusCode.PermanentRedirect;
   if(!redirect)return response;
   var next=response.Headers.Location;response.Dispose();if(next is null)throw new InvalidDataException("PACKAGE_REDIRECT_REJECTED");
   // A relative Location header is resolved against the URL that returned it.
   uri=next.IsAbsoluteUri?next:new(uri,next);
  }
  throw new InvalidDataException("PACKAGE_REDIRECT_LIMIT");
 }
 /// <summary>
 /// Returns the font path only when both the font package and its license package verify and the
 /// font package lists "NotoSansTC.ttf"; any failure yields null.
 /// </summary>
 public async Task<string?> GetVerifiedFontPathAsync(CancellationToken ct=default){
  PackageCatalog? catalog;try{catalog=await LoadCatalogAsync(ct);}catch(Exception ex) when(ex is IOException or JsonException or CryptographicException or InvalidDataException){return null;}
  var font=catalog.Packages.SingleOrDefault(p=>p.Id=="noto-sans-tc");var license=catalog.Packages.SingleOrDefault(p=>p.Id=="noto-sans-tc-license");
  if(font is null||license is null||!await VerifyDirectoryAsync(font,PackagePath(font),ct)||!await VerifyDirectoryAsync(license,PackagePath(license),ct))return null;
  var entry=font.Files.SingleOrDefault(f=>f.Path=="NotoSansTC.ttf");return entry is null?null:SafeChild(PackagePath(font),entry.Path);
 }
 /// <summary>
 /// The tool comes from the "ffmpeg" package, matched by file name (with ".exe" on Windows) in the
 /// package's file list. The whole package must verify, and "-version" must exit with 0, before the
 /// path is returned.
 /// </summary>
 public async Task<string?> GetVerifiedExecutableAsync(string name,CancellationToken ct=default){
  PackageCatalog? catalog;try{catalog=await LoadCatalogAsync(ct);}catch(Exception ex) when(ex is IOException or JsonException or CryptographicException or InvalidDataException){return null;}
  var package=catalog.Packages.SingleOrDefault(p=>p.Id=="ffmpeg");if(package is null||!await VerifyDirectoryAsync(package,PackagePath(package),ct))return null;
  // Exactly one file with that name must appear anywhere in the package, so two copies in
  // different subfolders also give null.
  string file=OperatingSystem.IsWindows()?name+".exe":name;var entries=package.Files.Where(f=>string.Equals(Path.GetFileName(f.Path),file,StringComparison.OrdinalIgnoreCase)).ToArray();if(entries.Length!=1)return null;
  string path=SafeChild(PackagePath(package),entries[0].Path);var version=await EnvironmentScanner.RunAsync(path,["-version"],ct);return version is {ExitCode:0}?path:null;
 }
 /// <summary>
 /// Validates a bundle's manifest and signature and lists its packages without writing anything.
 /// </summary>
 public async Task<IReadOnlyList<BootstrapPackage>> InspectOfflineAsync(string bundlePath,CancellationToken ct=default){using var zip=ZipFile.OpenRead(bundlePath);var bytes=await ReadSmallEntry(zip,"manifest.json",4194304,ct);var sig=await ReadSmallEntry(zip,"manifest.sig",1024,ct);return ValidateCatalog(bytes,sig).Packages;}
 /// <summary>
 /// Copies the consented payloads out of a zip bundle into a private staging folder, installs them
 /// through a nested instance, and then promotes the bundle's manifest to the active catalog. The
 /// staging folder is deleted on every exit.
 /// </summary>
 public async Task InstallOfflineAsync(string bundlePath,InstallConsent consent,IProgress<InstallProgress>? progress=null,CancellationToken ct=default){
  string stage=Path.Combine(root,"offline-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
  try{
   // The manifest is validated before consent is checked, so a bad bundle is reported as such even
   // without consent.
   using var zip=ZipFile.OpenRead(bundlePath);var bytes=await ReadSmallEntry(zip,"manifest.json",4194304,ct);var sig=await ReadSmallEntry(zip,"manifest.sig",1024,ct);var catalog=ValidateCatalog(bytes,sig);
   if(!consent.AcceptLicenses||!consent.AcceptDownloads)throw new InvalidOperationException("LICENSE_REQUIRED");
   var diskRoot=Path.GetPathRoot(root)??throw new IOException("DISK_FULL");
   // The space check adds download and installed sizes for every package in the bundle's catalog,
   // not just the consented ones.
   if(new DriveInfo(diskRoot).AvailableFreeSpace<catalog.Packages.Sum(p=>checked(p.Bytes+p.InstalledBytes)))throw new IOException("DISK_FULL");
   await File.WriteAllBytesAsync(Path.Combine(stage,"manifest.json"),bytes,ct);await File.WriteAllBytesAsync(Path.Combine(stage,"manifest.sig"),sig,ct);Directory.CreateDirectory(Path.Combine(stage,"payload"));
   foreach(var p in catalog.Packages.Where(p=>consent.PackageIds.Contains(p.Id))){
    // The payload must be a single entry named "payload/" plus the package hash, and its declared
    // length must equal the manifest size.
    var entries=zip.Entries.Where(e=>e.FullName=="payload/"+p.Sha256).ToArray();if(entries.Length!=1||entries[0].Length!=p.Bytes)throw new InvalidDataException("OFFLINE_PAYLOAD_INVALID");
    // The copy also counts the bytes it actually reads, so an entry that inflates past the
    // declared size is stopped.
    using var source=entries[0].Open();using var dest=File.Create(Path.Combine(stage,"payload",p.Sha256));byte[] buffer=new byte[65536];long count=0;int read;while((read=await source.ReadAsync(buffer,ct))>0){count+=read;if(count>p.Bytes)throw new InvalidDataException("OFFLINE_PAYLOAD_INVALID");await dest.WriteAsync(buffer.AsMemory(0,read),ct);}
   }
   // The nested instance gets the same data root, so it installs into the same packages tree and
   // lock file. Its explicit catalog folder is the staging copy, which keeps it from reading the
   // persisted catalog.
   var service=new BootstrapService(Path.GetDirectoryName(root)!,stage,trustedKeys,downloadHosts,http){offlinePayloadDirectory=Path.Combine(stage,"payload")};await service.InstallAsync(consent,progress,ct);
   // The new manifest is copied into a fresh folder first, so the swap below only renames folders.
   string next=Path.Combine(root,"catalog-next-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(next);File.Copy(Path.Combine(stage,"manifest.json"),Path.Combine(next,"manifest.json"));File.Copy(Path.Combine(stage,"manifest.sig"),Path.Combine(next,"manifest.sig"));
   string active=Path.Combine(root,"catalog-active");string previous=Path.Combine(root,"catalog-previous");
   // This lock is opened only after the nested InstallAsync has returned and closed its own handle
   // on the same file; opening it earlier would make that install fail.
   await using var catalogLock=new FileStream(Path.Combine(root,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
   // One level of history is kept: the old previous is dropped and the current active becomes
   // previous.
   if(Directory.Exists(previous))Directory.Delete(previous,true);if(Directory.Exists(active))Directory.Move(active,previous);
   // If the rename fails and no active catalog is left, previous is moved back so
   // ActiveCatalogDirectory still finds a catalog.
   try{Directory.Move(next,active);}catch{if(!Directory.Exists(active)&&Directory.Exists(previous))Directory.Move(previous,active);throw;}
  }finally{try{Directory.Delete(stage,true);}catch(IOException){}}
 }
 /// <summary>
 /// Requires exactly one entry with that name. The limit is checked against both the declared
 /// length and the bytes actually read, so a wrong header cannot inflate the result.
 /// </summary>
 static async Task<byte[]> ReadSmallEntry(ZipArchive zip,string name,int limit,CancellationToken ct){var entries=zip.Entries.Where(e=>e.FullName==name).ToArray();if(entries.Length!=1||entries[0].Length>limit)throw new InvalidDataException("OFFLINE_MANIFEST_INVALID");using var source=entries[0].Open();using var output=new MemoryStream();byte[] buffer=new byte[4096];int read;while((read=await source.ReadAsync(buffer,ct))>0){if(output.Length+read>limit)throw new InvalidDataException("OFFLINE_MANIFEST_INVALID");output.Write(buffer,0,read);}return output.ToArray();}
 /// <summary>
 /// Each version gets its own folder, e.g. bootstrap/packages/ffmpeg/7.1.
 /// </summary>
 string PackagePath(BootstrapPackage p)=>Path.Combine(root,"packages",p.Id,p.Version);
 /// <summary>
 /// Fetches a package into the ".part" path, resuming a partial file when a strong ETag from the
 /// earlier attempt is still valid.
 /// </summary>
 async Task DownloadAsync(BootstrapPackage p,string path,IProgress<InstallProgress>? progress,CancellationToken ct){
  if(offlinePayloadDirectory is not null){File.Copy(Path.Combine(offlinePayloadDirectory,p.Sha256),path,true);return;}
  // The partial file's length is the resume offset; the ETag saved next to it says which server
  // version those bytes came from.
  string etagPath=path+".etag";long offset=File.Exists(path)?new FileInfo(path).Length:0;string? storedEtag=File.Exists(etagPath)?await File.ReadAllTextAsync(etagPath,ct):null;
  // A complete, matching file from an earlier run is reused with no request.
  if(offset==p.Bytes&&await VerifyFileAsync(path,p.Bytes,p.Sha256,ct))return;
  // Without a stored ETag there is nothing to send in If-Range, so the partial file is restarted
  // from zero. The same applies if the partial file is not shorter than the expected size, since
  // a full one that got here failed its hash.
  if(offset>=p.Bytes||string.IsNullOrWhiteSpace(storedEtag))offset=0;
  using var response=await GetDownloadResponseAsync(new(p.Url),offset,storedEtag,ct);response.EnsureSuccessStatusCode();
  // A resume counts only if the server answered 206 with a range starting exactly at the offset
  // and the same ETag. Example: offset 4096 and "Content-Range: bytes 4096-..." with the stored
  // ETag means append.
  bool resume=offset>0&&response.StatusCode==System.Net.HttpStatusCode.PartialContent&&response.Content.Headers.ContentRange?.From==offset&&response.Headers.ETag?.ToString()==storedEtag;
  // Any other 206 cannot be stitched to the existing bytes and is rejected.
  if(response.StatusCode==System.Net.HttpStatusCode.PartialContent&&!resume)throw new InvalidDataException("DOWNLOAD_RANGE_INVALID");
  // A 200 means the server sent the whole body, so the file is rewritten from zero.
  if(!resume)offset=0;
  // Only a strong ETag is stored for the next resume; a weak or absent one removes the old ETag
  // file, so the next attempt starts over.
  var responseEtag=response.Headers.ETag;if(responseEtag is not null&&!responseEtag.IsWeak)await File.WriteAllTextAsync(etagPath,responseEtag.ToString(),ct);else if(File.Exists(etagPath))File.Delete(etagPath);
  // Writing stops with an error as soon as the byte count would pass the manifest size, so an
  // oversized body never grows the file beyond it.
  await using var file=new FileStream(path,resume?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,65536,true);await using var stream=await response.Content.ReadAsStreamAsync(ct);byte[] buffer=new byte[65536];int read;while((read=await stream.ReadAsync(buffer,ct))>0){if(offset+read>p.Bytes)throw new InvalidDataException("DOWNLOAD_SIZE_INVALID");await file.WriteAsync(buffer.AsMemory(0,read),ct);offset+=read;progress?.Report(new(p.Id,"downloading",offset,p.Bytes,"正在下載 "+p.Name));}
  // Flush(true) asks the OS to write the data through to disk before the hash check reads it.
  await file.FlushAsync(ct);file.Flush(true);
 }
 /// <summary>
 /// One journal file per package id, each state overwriting the last; it runs synchronously despite
 /// returning a Task.
 /// </summary>
 Task JournalAsync(BootstrapPackage p,string state,string? error=null){AtomicWrite(Path.Combine(root,p.Id+".journal.json"),JsonSerializer.Serialize(new InstallJournal(p.Id,p.Version,state,DateTimeOffset.UtcNow,error),Json));return Task.CompletedTask;}
 /// <summary>
 /// Writes to a unique temp file, flushes it to disk, then renames it over the target, so a reader
 /// sees either the old or the new full text.
 /// </summary>
 public static void AtomicWrite(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);string temp=path+".tmp-"+Guid.NewGuid().ToString("N");using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var writer=new StreamWriter(s)){writer.Write(text);writer.Flush();s.Flush(true);}File.Move(temp,path,true);}
 /// <summary>
 /// Accepts only forward-slash relative paths without empty, dot, trailing-dot, trailing-space or
 /// reserved device-name segments. It then checks that the full path stays under root and that no
 /// existing parent folder under root is a reparse point. Example: "a/../b" and "con.txt" both
 /// fail.
 /// </summary>
 public static string SafeChild(string root,string relative){if(string.IsNullOrWhiteSpace(relative)||relative.Contains('\\')||relative.Contains(':')||relative.StartsWith('/')||relative.Split('/').Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith('.')||p.EndsWith(' ')||Regex.IsMatch(p,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("PACKAGE_PATH_INVALID");var full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("PACKAGE_PATH_INVALID");for(var parent=Path.GetDirectoryName(full);parent is not null&&parent.StartsWith(Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase);parent=Path.GetDirectoryName(parent))if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("PACKAGE_REPARSE_REJECTED");return full;}
 /// <summary>
 /// Unpacks a zip entry by entry through SafeChild. It rejects duplicate targets ignoring case,
 /// Unix symlink modes (0xA000 in the high 16 bits) and entries with the Windows reparse-point
 /// attribute (0x0400). The sum of declared lengths is capped at maximumBytes, each entry's real
 /// byte count must equal its declared length, and CreateNew refuses to overwrite a file.
 /// </summary>
 public static void SafeExtract(string archive,string destination,long maximumBytes){using var zip=ZipFile.OpenRead(archive);long expanded=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){string target=SafeChild(destination,entry.FullName.TrimEnd('/'));if(!names.Add(target)||((entry.ExternalAttributes>>16)&0xF000)==0xA000||((entry.ExternalAttributes&0x0400)!=0))throw new InvalidDataException("PACKAGE_ENTRY_REJECTED");expanded=checked(expanded+entry.Length);if(expanded>maximumBytes)throw new InvalidDataException("PACKAGE_EXPANSION_LIMIT");if(entry.FullName.EndsWith('/')){Directory.CreateDirectory(target);continue;}Directory.CreateDirectory(Path.GetDirectoryName(target)!);using var source=entry.Open();using var destinationFile=new FileStream(target,FileMode.CreateNew,FileAccess.Write);byte[] buffer=new byte[65536];long written=0;int read;while((read=source.Read(buffer))>0){written+=read;if(written>entry.Length)throw new InvalidDataException("PACKAGE_EXPANSION_LIMIT");destinationFile.Write(buffer,0,read);}if(written!=entry.Length)throw new InvalidDataException("PACKAGE_SIZE_INVALID");}}
 /// <summary>
 /// True only if nothing in the tree is a reparse point, the set of files equals the manifest list
 /// ignoring case, and each file matches its size and hash. Empty extra folders do not count, since
 /// only files are listed. Hidden and system entries are included because no attributes are
 /// skipped.
 /// </summary>
 static async Task<bool> VerifyDirectoryAsync(BootstrapPackage p,string directory,CancellationToken ct){if(!Directory.Exists(directory))return false;var entries=Directory.EnumerateFileSystemEntries(directory,"*",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.None});if(entries.Any(f=>(File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0))return false;var actual=Directory.EnumerateFiles(directory,"*",SearchOption.AllDirectories).Select(f=>Path.GetRelativePath(directory,f).Replace('\\','/')).Order(StringComparer.OrdinalIgnoreCase).ToArray();if(!actual.SequenceEqual(p.Files.Select(f=>f.Path).Order(StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase))return false;foreach(var file in p.Files)if(!await VerifyFileAsync(SafeChild(directory,file.Path),file.Bytes,file.Sha256,ct))return false;return true;}
 /// <summary>
 /// Size and reparse checks come before hashing, so a wrong-sized file is rejected without reading
 /// it; the hex compare ignores case.
 /// </summary>
 public static async Task<bool> VerifyFileAsync(string path,long bytes,string hash,CancellationToken ct=default){if(!File.Exists(path)||new FileInfo(path).Length!=bytes||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;await using var stream=File.OpenRead(path);string actual=Convert.ToHexString(await SHA256.HashDataAsync(stream,ct));return actual.Equals(hash,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Returns the engine profiles whose listed files all resolve to verified packages and whose
 /// evidence file reports a pass for windows-x64. Profiles that fail a check are skipped rather
 /// than raising an error.
 /// </summary>
 public async Task<IReadOnlyList<VerifiedEngineProfile>> GetVerifiedEngineProfilesAsync(CancellationToken token=default){
  PackageCatalog catalog;try{catalog=await LoadCatalogAsync(token);}catch(Exception ex) when(ex is IOException or CryptographicException or JsonException or InvalidDataException){return Array.Empty<VerifiedEngineProfile>();}
  // Caches one verification task per package id, so a package shared by many profiles is hashed
  // only once per call.
  var verified=new Dictionary<string,Task<bool>>();Task<bool> Verified(BootstrapPackage package)=>verified.TryGetValue(package.Id,out var task)?task:verified[package.Id]=VerifyDirectoryAsync(package,PackagePath(package),token);
  var profilesPackage=catalog.Packages.SingleOrDefault(p=>p.Id=="native-engine-profiles");if(profilesPackage is null||!await Verified(profilesPackage)||profilesPackage.Files.All(f=>f.Path!="profiles.json"))return Array.Empty<VerifiedEngineProfile>();
  // Profiles over 1 MiB are rejected with an exception instead of being skipped.
  var profilePath=SafeChild(PackagePath(profilesPackage),"profiles.json");var profileBytes=await File.ReadAllBytesAsync(profilePath,token);if(profileBytes.Length>1048576)throw new InvalidDataException("PROFILE_INVALID");
  var catalogFile=JsonSerializer.Deserialize<ProfileCatalog>(profileBytes,new JsonSerializerOptions{PropertyNameCaseInsensitive=true});if(catalogFile?.SchemaVersion!=1)return Array.Empty<VerifiedEngineProfile>();
  var output=new List<VerifiedEngineProfile>();foreach(var p in catalogFile.Profiles){
   // Only profiles marked as validated on a Windows GPU, with an evidence id and one of four known
   // engines, are considered.
   if(!p.WindowsGpuValidated||string.IsNullOrWhiteSpace(p.EvidenceId)||p.Engine is not "ollama" and not "comfyui" and not "cosyvoice" and not "latentsync")continue;
   if(string.IsNullOrWhiteSpace(p.RuntimeVersion)||p.RuntimeVersion.Contains("latest",StringComparison.OrdinalIgnoreCase))continue;
   // Each named file must point to a verified package that lists that path. One bad file clears
   // the whole map, so the required-key check below skips the profile. The manifest hash is kept
   // for each key.
   var resolved=new Dictionary<string,string>();var expectedHashes=new Dictionary<string,string>();foreach(var file in p.Files){var package=catalog.Packages.SingleOrDefault(c=>c.Id==file.Value.PackageId);if(package is null||package.Files.All(f=>f.Path!=file.Value.RelativePath)||!await Verified(package)){resolved.Clear();break;}expectedHashes[file.Key]=package.Files.Single(f=>f.Path==file.Value.RelativePath).Sha256;resolved[file.Key]=SafeChild(PackagePath(package),file.Value.RelativePath);}
   // Ollama and ComfyUI each have their own required keys; every other accepted engine needs the
   // python/worker set.
   string[] required=p.Engine=="ollama"?["executable","model_manifest","schema","evidence"]:p.Engine=="comfyui"?["python","entrypoint","workflow","descriptor","model_paths","evidence"]:["python","worker","sdk_entrypoint","model_entrypoint","ffmpeg","evidence"];if(required.Any(r=>!resolved.ContainsKey(r)))continue;
   // The evidence file must name this profile id and report "PASS" on "windows-x64".
   using var evidence=JsonDocument.Parse(await File.ReadAllTextAsync(resolved["evidence"],token));if(evidence.RootElement.GetProperty("profile_id").GetString()!=p.Id||evidence.RootElement.GetProperty("status").GetString()!="PASS"||evidence.RootElement.GetProperty("platform").GetString()!="windows-x64")continue;
   if(p.Engine=="ollama"&&!Regex.IsMatch(p.ModelDigest,"^[a-f0-9]{64}$"))continue;output.Add(new VerifiedEngineProfile(p,resolved,expectedHashes));}
  // Two passing profiles with the same id make the whole result invalid instead of choosing one.
  if(output.Select(p=>p.Id).Distinct().Count()!=output.Count)throw new InvalidDataException("PROFILE_DUPLICATE");
  return output;
 }
}
