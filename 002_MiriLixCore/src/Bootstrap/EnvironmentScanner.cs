using System.Diagnostics;
using System.Runtime.InteropServices;
namespace MiriLix.Core.Bootstrap;
/// <summary>
/// Gpu is true only when nvidia-smi answered with at least one device. RecentRestart is true when
/// no restart is pending, so the machine has restarted since the last update or driver change that
/// asked for one. FreeSpace is the available bytes on the drive that holds the bootstrap root.
/// </summary>
public sealed record EnvironmentScan(IReadOnlyList<EnvironmentCheck> Checks,bool Gpu,bool RecentRestart,long FreeSpace);
public static class EnvironmentScanner{
 /// <summary>Working room kept free for generated media and renders after materials are installed.</summary>
 public const long MinimumFreeBytes=20L*1024*1024*1024;
 public static async Task<EnvironmentScan> ScanAsync(string root,CancellationToken token=default){
  var checks=new List<EnvironmentCheck>();
  // Local AI materials are verified only on Windows 11 x64; an ARM machine runs the x64 build under
  // emulation.
  bool windows=OperatingSystem.IsWindowsVersionAtLeast(10,0,22000)&&RuntimeInformation.ProcessArchitecture==Architecture.X64;string system=$"{RuntimeInformation.OSDescription}（{RuntimeInformation.OSArchitecture}）";
  checks.Add(new("作業系統",windows?"ready":"unsupported",windows?system+(RuntimeInformation.OSArchitecture==Architecture.Arm64?"，以 x64 模擬模式執行；本機 NVIDIA AI 需另有相容環境。":"。"):system+"：本機 AI 材料只在 Windows 11 x64 驗證，原生編輯仍可使用。"));
  var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))??throw new IOException("DISK_FULL"));long free=drive.AvailableFreeSpace;
  checks.Add(new("磁碟空間",free>=MinimumFreeBytes?"ready":"low_space",$"{drive.Name} 可用 {free/1073741824d:N1} GB"+(free>=MinimumFreeBytes?"。":$"，少於 {MinimumFreeBytes/1073741824} GB，AI 材料及生成成果可能無法寫入。")));
  // The NVIDIA driver installs nvidia-smi into System32 on Windows; elsewhere it is looked up on
  // PATH. A missing tool, a failed query or an empty answer all count as no GPU.
  var query=await RunAsync(OperatingSystem.IsWindows()?Path.Combine(Environment.SystemDirectory,"nvidia-smi.exe"):"nvidia-smi",["--query-gpu=name,memory.total,driver_version","--format=csv,noheader,nounits"],token);
  var gpus=query is {ExitCode:0}?query.Value.Output.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(l=>l.Split(',',StringSplitOptions.TrimEntries)).Where(p=>p.Length==3&&p[0].Length>0).Select(p=>$"{p[0]}（顯示記憶體 {p[1]} MiB，驅動 {p[2]}）").ToArray():[];
  checks.Add(new("GPU 加速",gpus.Length>0?"detected":"not_detected",gpus.Length>0?string.Join("；",gpus)+"。偵測成功不代表模型相容性已通過。":"未偵測到 NVIDIA GPU（nvidia-smi 無法查詢）；本機 AI 不可用，可改用雲端 AI。"));
  bool restarted=!RestartPending();
  checks.Add(new("系統重新啟動",restarted?"ready":"restart_required",restarted?"沒有待完成的重新啟動。":"系統更新或驅動程式安裝尚待重新啟動，請重新啟動電腦後再檢查。"));
  return new(checks,gpus.Length>0,restarted,free);
 }
 /// <summary>
 /// Local AI production needs a GPU, no pending restart, the working room, verified media tools
 /// and font, and verified profiles for planning, an image route, image-to-video and voice, the
 /// same set the full AI route requires before it runs.
 /// </summary>
 public static bool Ready(bool gpu,bool recentRestart,long freeSpace,bool mediaReady,bool fontReady,IEnumerable<string> operations){var set=operations.ToHashSet();return gpu&&recentRestart&&freeSpace>=MinimumFreeBytes&&mediaReady&&fontReady&&set.Contains("script.plan")&&(set.Contains("image.compose")||set.Contains("image.generate"))&&set.Contains("video.i2v")&&set.Contains("audio.tts");}
 /// <summary>
 /// Windows flags a pending restart with the servicing and Windows Update registry keys; off
 /// Windows no restart is pending.
 /// </summary>
 static bool RestartPending(){
  if(!OperatingSystem.IsWindows())return false;
  using var servicing=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");using var update=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
  return servicing is not null||update is not null;
 }
 /// <summary>
 /// Runs a short query with both streams drained. A program that cannot start, or that runs past
 /// the time limit and is killed, gives null; cancelling the token kills it and throws.
 /// </summary>
 internal static async Task<(int ExitCode,string Output)?> RunAsync(string file,IEnumerable<string> arguments,CancellationToken token){
  using var process=new Process{StartInfo=new ProcessStartInfo(file){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}};foreach(var argument in arguments)process.StartInfo.ArgumentList.Add(argument);
  try{if(!process.Start())return null;}catch(Exception ex) when(ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException){return null;}
  var output=process.StandardOutput.ReadToEndAsync(CancellationToken.None);var error=process.StandardError.ReadToEndAsync(CancellationToken.None);
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(20));
  try{await process.WaitForExitAsync(timeout.Token);}
  catch(OperationCanceledException){try{process.Kill(true);await process.WaitForExitAsync(CancellationToken.None);}catch(Exception ex) when(ex is InvalidOperationException or System.ComponentModel.Win32Exception){}token.ThrowIfCancellationRequested();return null;}
  await error;return (process.ExitCode,await output);
 }
}
