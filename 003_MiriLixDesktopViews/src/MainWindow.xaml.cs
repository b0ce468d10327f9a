/*
 * Hosts the studio's pages and binds them to one local data folder, which is chosen from a saved
 * JSON setting under LocalApplicationData or a default folder. LoadDataRoot builds the store,
 * cloud and GPU generation services, runs recovery, and rebuilds the page views over that folder;
 * the constructor and SwitchDataRootAsync save the folder only after it loads. Before showing
 * another page, the page-opening methods ask the studio page whether it can be left and discard
 * its pending edits. RunAsync lets one long operation run at a time through IsBusy, and closing
 * cancels Lifetime and waits for that work to stop.
 */
using MiriLix.Core;
using MiriLix.Core.Bootstrap;
using MiriLix.Core.Cloud;
using MiriLix.Core.Diagnostics;
using MiriLix.Core.Engines;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MiriLix.Desktop.Views;

namespace MiriLix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// AI preferences live in their own folder, created once per window, so switching the data
    /// folder reuses the same settings object for the rebuilt cloud service.
    /// </summary>
    internal AiSettingsStore AiSettings { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLixStudio", "Preferences"));
    internal ICloudKeys CloudKeys { get; } = new WindowsCloudKeys();
    internal CloudGenerationService CloudGeneration { get; private set; } = null!;
    /// <summary>
    /// Cancelled when closing starts and disposed once the window has closed.
    /// </summary>
    internal readonly CancellationTokenSource Lifetime = new();
    private StudioView studio = null!;
    private SetupView setup = null!;
    private DataView data = null!;
    private CreateFilmView create = null!;
    /// <summary>
    /// Created on first use and reset to null by LoadDataRoot, so pages from an old data folder are
    /// not reused.
    /// </summary>
    private RunView? run;
    private ResultView? result;
    internal StudioStore Store { get; private set; } = null!;
    internal string? FfmpegPath { get; set; }
    internal string? FontPath { get; set; }
    internal GenerationService Generation { get; private set; } = null!;
    internal bool IsBusy { get; private set; }
    /// <summary>
    /// closePending blocks a second shutdown while one is waiting; closing is set just before the
    /// final Close so WindowClosing lets that call through.
    /// </summary>
    private bool closing, closePending;

    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) => { Lifetime.Dispose(); };
        var location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLixStudio", "Data");
        if (File.Exists(ConfigurationPath))
        {
            // A file holding JSON null deserializes to null and is reported as a damaged setting.
            location = JsonSerializer.Deserialize<DataLocation>(File.ReadAllText(ConfigurationPath)) is { } record ? record.Directory : throw new InvalidDataException("資料位置設定損壞。");
            // A missing database is never created here: the user must pick a folder that already
            // has one, or startup throws before the saved setting is rewritten.
            if (File.Exists(Path.Combine(location, "studio-native.db")) is false)
            {
                MessageBox.Show("找不到已選用的資料庫。請接回原磁碟，或選擇另一個既有資料夾。程式不會建立空資料覆蓋原設定。", "資料位置無法使用");
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "選擇既有的原生版資料夾" };
                if (dialog.ShowDialog() != true || File.Exists(Path.Combine(dialog.FolderName, "studio-native.db")) is false) throw new InvalidDataException("未選擇有效資料庫，原設定保留。");
                location = dialog.FolderName;
            }
        }
        LoadDataRoot(location);
        // Written only after LoadDataRoot succeeds, so a folder that fails to load is not saved;
        // the full path is stored.
        BootstrapService.AtomicWrite(ConfigurationPath, JsonSerializer.Serialize(new DataLocation(Path.GetFullPath(location))));
        Show(setup, NavSetup);
        // After the first environment scan, the window goes straight to the create page when setup
        // reports it is ready.
        Loaded += async (_, _) => { await setup.ScanAsync(); if (setup.CanStartCreating) OpenCreate(); };
    }

    internal static string EnvironmentDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLixStudio", "Environment");
    private static string ConfigurationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLixStudio", "desktop-settings.json");
    private sealed record DataLocation(string Directory);
    private void LoadDataRoot(string directory)
    {
        var full = Path.GetFullPath(directory);
        // Paths starting with two backslashes (UNC shares) and mapped network drives are both
        // rejected.
        if (full.StartsWith(@"\\") || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network) throw new InvalidDataException("資料庫需要本機磁碟，不能使用網路共享。");
        var store = new StudioStore(full);
        // The new store is assigned only after Initialize returns, so a failure leaves Store and
        // the services on the previous folder.
        store.Initialize();
        Store = store;
        CloudGeneration = new CloudGenerationService(Store, AiSettings, CloudKeys);
        Generation = new GenerationService(Store, new BootstrapService(EnvironmentDataRoot, null), CloudGeneration);
        // Recovery failures of these exception types only produce a status notice; other
        // exceptions still propagate out of loading.
        try { Generation.ReconcileInterrupted(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or StudioException) { Notice("GPU 任務恢復待處理：" + exception.Message); }

        try { FilmPipeline.RecoverOrphanedRuns(Store); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or StudioException) { Notice("製作流程恢復待處理：" + exception.Message); }
        // Every page is rebuilt for the new folder, and the FFmpeg path is cleared along with the
        // run and result views.
        studio = new(this); setup = new(this, EnvironmentDataRoot); data = new(this, full);
        create = new(this);
        run = null; result = null;
        FfmpegPath = null;
    }

    /// <summary>
    /// Rendering is wired in only when an FFmpeg path is known; cloud consent is routed through
    /// Dispatcher.Invoke so the dialog opens on the UI thread even when the pipeline asks from
    /// another thread.
    /// </summary>
    internal FilmPipeline NewPipeline() => new(Store, Generation, FfmpegPath is null ? null : new RenderService(Store, FfmpegPath))
    {
        ConfirmCloud = (batch, _) => Task.FromResult(Dispatcher.Invoke(() => CloudConsentDialog.Ask(this, batch)))
    };

    internal bool CanSwitchData()
    {
        // Returning true also discards the studio page's pending changes.
        if (IsBusy || setup.IsInstalling || !studio.CanLeave()) return false;
        studio.DiscardPendingChanges(); return true;
    }
    internal async Task SwitchDataRootAsync(string directory)
    {
        if (!CanSwitchData()) return;
        // Checked before media is stopped or anything is reloaded, so a wrong folder leaves the
        // current session untouched.
        if (File.Exists(Path.Combine(directory, "studio-native.db")) is false) throw new InvalidDataException("所選資料夾沒有原生版資料庫。請選擇已還原或既有的 MiriLix 資料夾。");
        studio.StopMedia(); result?.StopMedia(); LoadDataRoot(directory);
        BootstrapService.AtomicWrite(ConfigurationPath, JsonSerializer.Serialize(new DataLocation(Path.GetFullPath(directory))));
        Show(setup, NavSetup); await setup.ScanAsync(); Notice("已切換資料位置；原資料完整保留。");
    }
    internal void RefreshCapabilities(IReadOnlyList<EngineCapability> capabilities) { studio.UpdateCapabilities(); studio.SetGenerationCapabilities(capabilities); }
    internal void Notice(string message) => StatusText.Text = message;
    internal void SetEnvironment(string message) => EnvironmentBadge.Text = message;
    internal Task RunAsync(Func<Task> action, string? success = null) => RunAsync(action, success, null);
    /// <summary>
    /// A call made while another is busy is refused with a notice. On failure, IsBusy is cleared
    /// before the error dialog so that a retry, which calls RunAsync again, is not refused by that
    /// same check.
    /// </summary>
    internal async Task RunAsync(Func<Task> action, string? success, string? stage, bool allowRetry = true)
    {
        if (IsBusy) { Notice("目前操作尚未結束，請稍候或取消。"); return; }
        IsBusy = true;
        try { await action(); if (success is not null) Notice(success); }
        catch (OperationCanceledException) { Notice("已停止操作；已保存的資料保留。"); }
        catch (Exception exception)
        {
            IsBusy = false;
            var guidance = ErrorCatalog.Describe(exception);
            Notice(guidance.Title + "：" + guidance.NextStep);
            var dialog = ErrorDialog.ShowFor(this, exception, stage, allowRetry);
            if (dialog.GoTo is { } destination) Navigate(destination);
            else if (dialog.RetryRequested) await RunAsync(action, success, stage, allowRetry);
        }
        finally { IsBusy = false; }
    }
    internal void Navigate(ErrorDestination destination)
    {
        switch (destination)
        {
            case ErrorDestination.Setup: OpenSetup(); break;
            case ErrorDestination.AiSettings: OpenSetup(); setup.ConfigureAiFromCatalog(); break;
            // The backup destination opens the data page.
            case ErrorDestination.Backup: ShowData(this, new()); break;
            case ErrorDestination.Shots or ErrorDestination.Assets or ErrorDestination.Tasks:
                OpenStudio(); studio.RevealDetailedSteps(destination); break;
        }
    }
    internal void OpenSetup() => ShowSetup(this, new());
    private void ShowSetup(object sender, RoutedEventArgs e) { if (!studio.CanLeave()) return; studio.DiscardPendingChanges(); Show(setup, NavSetup); }
    private void ShowStudio(object sender, RoutedEventArgs e) => OpenStudio();
    internal void OpenCreate(bool newFilm = false) {
        if (!studio.CanLeave()) return; studio.DiscardPendingChanges(); result?.StopMedia();
        if (newFilm) create.ResetForNewFilm(); Show(create, NavCreate); create.Refresh(); }
    private void ShowCreate(object sender, RoutedEventArgs e) => OpenCreate();
    /// <summary>
    /// The run view is kept when it already shows the same run, and is replaced for a different
    /// one; start resumes it if it is paused.
    /// </summary>
    internal void OpenRun(string runId, bool start = false) { if (!studio.CanLeave()) return; studio.DiscardPendingChanges(); result?.StopMedia(); if (run is null || run.RunId != runId) run = new(this, runId); Show(run, NavRun); run.Refresh(); if (start) run.StartIfPaused(); }
    /// <summary>
    /// With no run view yet, the first project that has an active pipeline run is opened; if none
    /// exists, the user is sent to the create page.
    /// </summary>
    private void ShowRun(object sender, RoutedEventArgs e) { if (run is not null) OpenRun(run.RunId); else { var active = Store.ListProjects().Select(p => Store.ActivePipelineRun(p.Id)).OfType<PipelineRun>().FirstOrDefault(); if (active is not null) OpenRun(active.Id); else { Notice("目前沒有進行中的製作。請先在「一句話成片」開始一部影片。"); OpenCreate(); } } }
    internal void OpenResult(string runId) { if (!studio.CanLeave()) return; studio.DiscardPendingChanges(); if (result is null || result.RunId != runId) { result?.StopMedia(); result = new(this, runId); } Show(result, NavResult); result.Refresh(); }
    private void ShowResult(object sender, RoutedEventArgs e)
    {
        // Prefers the result already shown; otherwise it takes the first run in listing order
        // whose state is "succeeded".
        var runId = result?.RunId ?? Store.ListProjects().SelectMany(p => Store.ListPipelineRuns(p.Id)).FirstOrDefault(r => r.State == "succeeded")?.Id;
        if (runId is null) { Notice("還沒有完成的成片。完成一次製作後，這裡就會出現可播放的影片。"); return; }
        OpenResult(runId);
    }
    internal void OpenStudio() { if (!studio.CanLeave()) return; studio.DiscardPendingChanges(); Show(studio, NavStudio); studio.RefreshProjects(); }
    private void ShowData(object sender, RoutedEventArgs e) { if (!studio.CanLeave()) return; studio.DiscardPendingChanges(); Show(data, NavData); }
    /// <summary>
    /// The chosen nav button gets the "selected" tag and every other button has its tag cleared.
    /// </summary>
    private void Show(UIElement page, Button nav) { PageHost.Content = page; foreach (var b in new[] { NavCreate, NavRun, NavResult, NavSetup, NavData, NavStudio }) b.Tag = ReferenceEquals(b, nav) ? "selected" : null; }

    /// <summary>
    /// The first pass always cancels the event, asks for confirmation while work is running,
    /// cancels Lifetime and setup, and polls IsBusy every 100 ms. Close is then posted through the
    /// dispatcher, so it is never called inside this same Closing event when the awaits finish
    /// synchronously.
    /// </summary>
    private async void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closing) return;
        e.Cancel = true; if (closePending) return;
        if (!studio.CanLeave()) return;
        if (IsBusy || setup.IsInstalling)
        {
            if (MessageBox.Show(this, "仍有操作進行中。要取消並等待程序停止後結束嗎？",
                "結束工作室", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        }
        closePending = true;
        try
        {
            Lifetime.Cancel(); setup.Cancel(); await setup.WaitForStopAsync();
            while (IsBusy) await Task.Delay(100);
            studio.StopMedia(); result?.StopMedia(); Dispatcher.BeginInvoke(() => { closing = true; Close(); });
        }
        catch (Exception exception)
        {
            // Resetting the flag lets the user try closing again after a failed shutdown.
            closePending = false;
            Notice("關閉未完成：" + exception.Message);
            MessageBox.Show(this, "關閉未完成：" + exception.Message, "MiriLix Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
