/*
 * Backs the data-management page: backs up the current store to a zip, restores a zip into a new
 * folder, switches to an existing data folder, or copies a legacy database into a new folder.
 * Restore, choose and legacy import each ask host.CanSwitchData first, and all three end by
 * calling SwitchDataRootAsync; backup leaves the current data in place. The heavy store work runs
 * in Task.Run with the host's lifetime token, inside host.RunAsync.
 */
using System.Windows;
using System.Windows.Controls;
using MiriLix.Core;
using Microsoft.Win32;

namespace MiriLix.Desktop.Views;

public partial class DataView : UserControl
{
    readonly MainWindow host;

    public DataView(MainWindow host, string directory)
    {
        InitializeComponent();
        this.host = host;
        DataPath.Text = directory;
    }

    async void Backup(object sender, RoutedEventArgs e)
    {
        // The default name carries a local timestamp to the second, so repeated backups get
        // distinct names.
        var picker = new SaveFileDialog
        {
            Filter = "MiriLix 備份|*.zip",
            FileName = "MiriLix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip"
        };
        if (picker.ShowDialog(host) != true) return;
        // The backup itself runs off the UI thread.
        await host.RunAsync(() => Task.Run(() =>
        {
            host.Store.CreateBackup(picker.FileName);
        }, host.Lifetime.Token), "備份已完成。");
    }

    async void Restore(object sender, RoutedEventArgs e)
    {
        // Stops early when the host refuses to switch data at this moment.
        if (!host.CanSwitchData()) return;
        var picker = new OpenFileDialog { Filter = "MiriLix 備份|*.zip" };
        if (picker.ShowDialog(host) != true) return;
        var folder = new OpenFolderDialog { Title = "選擇還原位置（將建立新的還原資料夾）" };
        if (folder.ShowDialog(host) != true) return;
        // Each restore goes into a new timestamped subfolder of the chosen folder instead of that
        // folder itself.
        var target = Path.Combine(folder.FolderName, "MiriLix-Restored-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var restored = false;
        await host.RunAsync(async () =>
        {
            await Task.Run(() => StudioStore.RestoreBackup(picker.FileName, target), host.Lifetime.Token);
            // Only adopt the restored folder once this completes.
            restored = true;
        }, "備份已還原到 " + target);
        // If the restore threw, the flag is still false and the current data root stays active.
        if (!restored) return;
        try { await host.SwitchDataRootAsync(target); }
        catch (Exception exception)
        {
            // The restored copy remains on disk, and the message gives its path so it can be
            // picked later with ChooseDataRoot.
            host.Notice("還原已完成但切換未完成：" + exception.Message + "；資料保存在 " + target);
        }
    }

    async void ChooseDataRoot(object sender, RoutedEventArgs e)
    {
        if (!host.CanSwitchData()) return;
        var folder = new OpenFolderDialog { Title = "選擇既有的原生版資料夾" };
        if (folder.ShowDialog(host) != true) return;
        try { await host.SwitchDataRootAsync(folder.FolderName); }
        catch (Exception error)
        {
            // The error is shown both as a notice and as a blocking dialog.
            host.Notice(error.Message);
            MessageBox.Show(host, error.Message, "無法切換資料");
        }
    }

    async void ImportLegacy(object sender, RoutedEventArgs e)
    {
        if (!host.CanSwitchData()) return;
        // The probe path is handed to the importer, so the import is not started without it.
        if (host.Store.MediaProbePath == null)
        {
            host.Notice("請先在環境與安裝準備影音元件，才可驗證舊版素材。");
            return;
        }
        var picker = new OpenFileDialog
        {
            Title = "選擇舊版 MiriLix 資料庫",
            Filter = "舊版資料庫|*.sqlite;*.db;*.sqlite3|所有檔案|*.*"
        };
        if (picker.ShowDialog(host) != true) return;
        var folder = new OpenFolderDialog { Title = "選擇新原生版副本的存放位置" };
        if (folder.ShowDialog(host) != true) return;
        var target = Path.Combine(folder.FolderName, "MiriLix-Imported-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        LegacyImportReport? report = null;
        await host.RunAsync(async () =>
        {
            report = await Task.Run(() => StudioStore.ImportLegacyDatabase(picker.FileName, target, host.Store.MediaProbePath), host.Lifetime.Token);
        });
        // A null report means the import didn't complete, so nothing is shown and no switch
        // happens.
        if (report == null) return;
        // Counts and limitations are shown before switching, one limitation per line.
        MessageBox.Show(host,
            $"已建立 {report.Projects} 個作品、{report.Shots} 個鏡頭、{report.Assets} 份素材的原生副本。舊資料庫完整保留。\n\n" + string.Join("\n", report.Limitations),
            "舊版匯入結果", MessageBoxButton.OK, MessageBoxImage.Information);
        // A failed switch leaves the new copy on disk and the old data root active.
        try { await host.SwitchDataRootAsync(target); }
        catch (Exception exception) { host.Notice("副本已建立，但切換未完成：" + exception.Message); }
    }
}
