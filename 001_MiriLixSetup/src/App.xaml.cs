/*
 * Acts as the setup program's entry point and as its own detached remover. Started with "--remove"
 * and a process id, it waits for that process to exit, deletes the program folder under
 * InstallRoot, unregisters the app and exits without a window. Otherwise it opens SetupWindow, in
 * uninstall mode when "--uninstall" is among the arguments. Register is shared by both paths: it
 * writes or removes the per-user uninstall registry entry and the Start Menu and desktop
 * shortcuts.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MiriLix.Setup;

public partial class App : System.Windows.Application
{
    internal static string ProductVersion => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    /// <summary>
    /// Install, update, rollback and removal all work on this one per-user folder.
    /// </summary>
    internal static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "MiriLixStudio");
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only a temporary copy of this executable gets these arguments, from
        // SetupWindow.Uninstall. That copy lies outside InstallRoot, so it can delete the folder
        // along with uninstall.exe.
        if (e.Args.Length == 2 && e.Args[0] == "--remove" && int.TryParse(e.Args[1], out var owner))
        {
            try
            {
                // Waits up to 30 seconds for the launching setup to exit, so its executable in
                // InstallRoot is no longer in use. An id whose process is already gone throws
                // ArgumentException, which is ignored.
                using var process = Process.GetProcessById(owner); process.WaitForExit(30_000);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
            try
            {
                // Only the program folder is deleted. Work data under the separate
                // LocalApplicationData\MiriLixStudio folder is left in place.
                if (Directory.Exists(InstallRoot)) Directory.Delete(InstallRoot, true);
                // Runs only after the folder delete succeeds; if the delete throws, the registry
                // entry and shortcuts stay in place.
                Register(false);
                System.Windows.MessageBox.Show("應用程式已移除。創作資料、模型及備份仍保留。", "MiriLix Studio");
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("移除未完成，請關閉工作室後再試。\n" + ex.Message); }
            // No window exists in this path, so the app has to be shut down explicitly.
            Shutdown();
            return;
        }
        MainWindow = new SetupWindow(e.Args.Contains("--uninstall")); MainWindow.Show();
    }
    /// <summary>
    /// Both true and false build the same two shortcut paths, so removal deletes exactly what
    /// install created.
    /// </summary>
    internal static void Register(bool install)
    {
        var shortcuts = new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MiriLix Studio.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MiriLix Studio.lnk")
        };
        if (!install)
        {
            // The false argument keeps a missing key from throwing, so removing twice does no
            // harm.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MiriLixStudio", false);
            foreach (var item in shortcuts) if (File.Exists(item)) File.Delete(item);
            return;
        }
        string appExecutable = Path.Combine(InstallRoot, "app", "MiriLixStudio.exe");
        using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MiriLixStudio")!;
        key.SetValue("DisplayName", "MiriLix Studio 原生預覽版");
        key.SetValue("DisplayVersion", ProductVersion); key.SetValue("Publisher", "MiriLix Studio");
        key.SetValue("InstallLocation", InstallRoot);
        // Points at the uninstall.exe copy written by SetupWindow.InstallAsync; "--uninstall"
        // reopens that copy in uninstall mode.
        key.SetValue("UninstallString", $"\"{Path.Combine(InstallRoot, "uninstall.exe")}\" --uninstall");
        key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1); key.SetValue("DisplayIcon", $"\"{appExecutable}\",0");
        // Shortcuts are made through the late-bound WScript.Shell COM object; an unregistered
        // ProgID throws before any shortcut is written.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows 捷徑服務不可用。"))!;
        try
        {
            foreach (var item in shortcuts)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item)!);
                dynamic shortcut = shell.CreateShortcut(item);
                // Each shortcut COM object is released even when Save throws, and the shell object
                // is released in the outer finally.
                try
                {
                    shortcut.TargetPath = appExecutable;
                    shortcut.WorkingDirectory = Path.Combine(InstallRoot, "app");
                    shortcut.Description = "MiriLix Studio 原生 Windows 工作室";
                    shortcut.IconLocation = appExecutable + ",0"; shortcut.Save();
                }
                finally { Marshal.FinalReleaseComObject(shortcut); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
