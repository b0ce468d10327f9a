/*
 * Runs the setup window's install, update, uninstall and rollback actions. The constructor picks
 * the mode (update when the app executable already exists) and wires the buttons. InstallAsync
 * checks the platform, takes a named mutex, makes sure no installed copy is running, extracts the
 * embedded payload to a temp folder, saves a data snapshot, installs through ApplicationInstaller,
 * copies itself as uninstall.exe, registers and launches the app. The cancellation field is the
 * state the cancel button, the Closing handler and InstallAsync share. Uninstall hands the real
 * removal to a temp copy of this executable running App's "--remove" path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using MiriLix.Core.Bootstrap;

namespace MiriLix.Setup;

public partial class SetupWindow : System.Windows.Window
{
    /// <summary>
    /// Not null only while InstallAsync is running. Cancel and Closing then request cancellation
    /// instead of closing.
    /// </summary>
    CancellationTokenSource? cancellation;
    public SetupWindow(bool uninstall)
    {
        InitializeComponent();
        VersionLabel.Text = $"{App.ProductVersion}  預覽版 · Windows 11 x64";
        InstallPath.Text = App.InstallRoot;
        // An existing app executable switches the heading, description and button label to update
        // wording.
        bool updating = File.Exists(Path.Combine(App.InstallRoot, "app", "MiriLixStudio.exe"));
        Heading.Text = uninstall ? "解除安裝工作室" : updating ? "繼續你的創作。" : "讓故事，開始成形。";
        Description.Text = uninstall ? "移除應用程式，保留你的創作。" : updating ? "更新工作室，接著完成你的下一個鏡頭。" : "安裝 MiriLix Studio，從劇本走向畫面與聲音。";
        status.Text = RuntimeInformation.OSArchitecture == Architecture.Arm64
            ? "偵測到 Windows ARM，將使用 x64 模擬模式。此模式尚未實機驗收；本機 NVIDIA AI 需另有相容環境。"
            : "請先關閉工作室，再繼續。";
        install.Content = uninstall ? "解除安裝並保留資料" : updating ? "更新並開啟" : "安裝並開啟";
        if (uninstall) install.Click += (_, _) => Uninstall();
        else install.Click += async (_, _) => await InstallAsync();
        cancel.Click += (_, _) => { if (cancellation == null) Close(); else cancellation.Cancel(); };
        // Shown only outside uninstall mode and only when a "previous" folder exists under
        // InstallRoot.
        rollback.Visibility = !uninstall && Directory.Exists(Path.Combine(App.InstallRoot, "previous")) ? Visibility.Visible : Visibility.Collapsed;
        rollback.Click += (_, _) =>
        {
            try { EnsureClosed(); new ApplicationInstaller(App.InstallRoot).Rollback(); status.Text = "已回復上一版程式，請從開始功能表開啟。資料庫未回復。"; }
            catch (Exception rollbackError) { status.Text = rollbackError.Message; }
        };
        Closing += (_, e) =>
        {
            // Closing is refused while an install runs; the user has to close again after
            // InstallAsync clears cancellation.
            if (cancellation != null) { cancellation.Cancel(); e.Cancel = true; status.Text = "正在安全停止，請稍候…"; }
        };
    }
    /// <summary>
    /// Throws if any process named MiriLixStudio runs from under InstallRoot; processes with that
    /// name elsewhere are ignored. If MainModule can't be read (Win32Exception), the check counts
    /// as failed instead of passing.
    /// </summary>
    static void EnsureClosed()
    {
        foreach (var item in Process.GetProcessesByName("MiriLixStudio"))
            using (item) try
            {
                if (item.MainModule?.FileName?.StartsWith(App.InstallRoot, StringComparison.OrdinalIgnoreCase) == true)
                    throw new InvalidOperationException("請先關閉 MiriLix Studio，再進行安裝／更新／移除。");
            }
            catch (Win32Exception) { throw new InvalidOperationException("無法確認工作室是否已關閉。"); }
    }
    async Task InstallAsync()
    {
        // Created before the try so the finally block can always dispose it and reset it to null.
        install.IsEnabled = rollback.IsEnabled = false; Busy.Visibility = Visibility.Visible; cancellation = new();
        bool installed = false, launched = false; string? temp = null, snapshot = null;
        using var desktopGuard = new Mutex(false, "Local\\MiriLixStudio.Native.Desktop"); bool ownsGuard = false;
        try
        {
            if (!SetupPlatform.CanInstall(OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000), RuntimeInformation.OSArchitecture, RuntimeInformation.ProcessArchitecture))
                throw new InvalidOperationException($"系統不符合安裝條件。偵測：{RuntimeInformation.OSDescription}（{Environment.OSVersion.Version}），系統 {RuntimeInformation.OSArchitecture}／程式 {RuntimeInformation.ProcessArchitecture}。需要 Windows 11（組建 22000 以上）及 x64 程式執行環境；Windows 11 ARM 可使用 x64 模擬模式。");
            // WaitOne(0) does not block. An AbandonedMutexException means the thread now owns a
            // mutex its last owner never released, so it counts as acquired.
            try { ownsGuard = desktopGuard.WaitOne(0); } catch (AbandonedMutexException) { ownsGuard = true; }
            if (!ownsGuard) throw new InvalidOperationException("請先關閉工作室或另一個安裝程式，再更新。");
            EnsureClosed();
            var assembly = Assembly.GetExecutingAssembly();
            using var metadata = assembly.GetManifestResourceStream("MiriLix.Payload.json")
                ?? throw new InvalidDataException("此開發建置未包含工作室安裝內容。");
            // The manifest's Version goes to the snapshot step, and the whole payload goes to the
            // installer along with the extracted archive.
            var payload = await JsonSerializer.DeserializeAsync<ApplicationPayload>(metadata, cancellationToken: cancellation.Token) ?? throw new InvalidDataException("安装內容清單不完整。");
            // A fresh GUID folder per run, so parallel or failed runs never share files; the
            // finally block deletes it.
            temp = Path.Combine(Path.GetTempPath(), "MiriLixSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp); string archive = Path.Combine(temp, "app.zip");
            status.Text = "正在準備及驗證應用程式內容…";
            await using (var source = assembly.GetManifestResourceStream("MiriLix.Payload.zip") ?? throw new InvalidDataException("缺少安裝內容。"))
                await using (var target = File.Create(archive)) await source.CopyToAsync(target, cancellation.Token);
            status.Text = "正在自動保存更新前的資料庫與設定…";
            // Runs off the UI thread on the separate data folder. A null result selects the
            // first-install completion message and leaves the snapshot path out of error text.
            snapshot = await Task.Run(() => UpdateSnapshot.Create(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLixStudio"), payload.Version, cancellation.Token));
            status.Text = "正在安裝新版，作品與素材保留原位…";
            await Task.Run(() => new ApplicationInstaller(App.InstallRoot).InstallAsync(archive, payload, cancellation.Token));
            // Overwrites any earlier copy so the UninstallString that Register writes next points
            // to this version.
            File.Copy(Environment.ProcessPath!, Path.Combine(App.InstallRoot, "uninstall.exe"), true);
            // Set right after registration, so a later error is reported as a launch failure
            // rather than a failed install.
            App.Register(true); installed = true;
            status.Text = snapshot == null ? "安裝完成，正在開啟工作室。" : "更新完成，已自動保存還原點。正在開啟工作室。";
            // The mutex is released and disposed before the app starts; clearing ownsGuard stops
            // the finally block from releasing it a second time.
            if (ownsGuard) { desktopGuard.ReleaseMutex(); ownsGuard = false; }
            desktopGuard.Dispose();
            using var started = Process.Start(new ProcessStartInfo(Path.Combine(App.InstallRoot, "app", "MiriLixStudio.exe")) { UseShellExecute = true })
                ?? throw new InvalidOperationException("Windows 未回傳啟動程序，請從開始功能表開啟工作室。");
            launched = true;
        }
        catch (OperationCanceledException) { status.Text = "安裝已取消。既有資料保留，重新開啟安裝程式可重試。"; }
        catch (Exception error)
        {
            status.Text = (installed ? "程式已安裝，但自動開啟失敗。請從開始功能表開啟 MiriLix Studio。\n" : "安裝未完成：") +
                error.Message + (snapshot == null ? "" : "\n更新前還原點已保留：" + snapshot);
            System.Windows.MessageBox.Show(this, status.Text, installed ? "已安裝，請手動開啟" : "安裝未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (ownsGuard) desktopGuard.ReleaseMutex();
            // After a successful install both buttons stay disabled and cancel turns into a plain
            // close button.
            cancellation.Dispose(); cancellation = null; install.IsEnabled = !installed; rollback.IsEnabled = !installed;
            if (installed) { install.Content = "已安裝"; cancel.Content = "完成"; }
            Busy.Visibility = Visibility.Collapsed;
            // Cleanup failures are ignored so they can't hide the install result.
            if (temp != null) try { Directory.Delete(temp, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Runs after finally has set cancellation to null, so the Closing handler lets the window
        // close.
        if (launched) Close();
    }
    void Uninstall()
    {
        try
        {
            EnsureClosed();
            if (System.Windows.MessageBox.Show("確定移除程式？創作資料、模型及備份會保留。", "解除安裝", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // A running executable can't be deleted, so a copy outside InstallRoot does the
            // removal.
            string helperDir = Path.Combine(Path.GetTempPath(), "MiriLixRemove-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(helperDir);
            string helper = Path.Combine(helperDir, "uninstall.exe");
            File.Copy(Environment.ProcessPath!, helper);
            // Passes this process's id so the helper waits for this window's process to exit
            // before deleting.
            Process.Start(new ProcessStartInfo(helper) { UseShellExecute = false, ArgumentList = { "--remove", Environment.ProcessId.ToString() } });
            Close();
        }
        catch (Exception error) { status.Text = "移除未完成：" + error.Message; }
    }
}
