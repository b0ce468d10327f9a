/*
 * Runs first-run environment setup. ScanAsync gets a report from a BootstrapService, passes the
 * found tool and font paths to the host window, then hands off to ApplyAiMode, which picks the
 * packages to show and decides whether creation can start. ShowPlan and UpdateInstallButton keep
 * the consent box, buttons and texts in step with the current plan, the scanning flag and the
 * install task. Install runs InstallCoreAsync, either online or from a checked offline zip, then
 * rescans. The scanning flag and the installation task act as shared guards, so scanning,
 * installing, choosing an offline bundle and AI setup cannot overlap.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.IO;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Windows;
global using System.Windows.Controls;
global using MiriLix.Core.Bootstrap;
global using MiriLix.Core.Cloud;
global using MiriLix.Core.Engines;
global using MiriLix.Desktop.ViewModels;
global using MiriLix.Desktop.Services;
namespace MiriLix.Desktop.Views;

public partial class SetupView : UserControl
{
    private readonly MainWindow host;
    private readonly BootstrapService service;
    /// <summary>
    /// Null before the first scan and after a failed scan; ApplyAiMode does nothing while it is
    /// null.
    /// </summary>
    private BootstrapReport? report;
    /// <summary>
    /// The items shown and installed. This is all of report.Packages, the cloud-mode subset of it,
    /// or the contents of an inspected offline bundle.
    /// </summary>
    private IReadOnlyList<BootstrapPackage> plan = Array.Empty<BootstrapPackage>();
    /// <summary>
    /// Path of a zip that passed InspectOfflineAsync. While set, installing uses
    /// InstallOfflineAsync and the labels change. Scanning and AI setup clear it because they
    /// rebuild the plan from the report.
    /// </summary>
    private string? offlineBundle;
    public bool CanStartCreating { get; private set; }
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Starts as a completed task, so IsInstalling is false until the first install begins.
    /// </summary>
    private Task installation = Task.CompletedTask;
    private bool scanning;
    /// <summary>
    /// True when some check has status "detected" and a name starting with "GPU ". Without a cloud
    /// provider, this decides whether local engine capabilities are offered.
    /// </summary>
    private bool gpuDetected;
    public bool IsInstalling => !installation.IsCompleted;
    /// <summary>A failure or stop message from the last install stays while items are still pending.</summary>
    private bool KeepsInstallMessage => plan.Count > 0 && (ProgressText.Text.StartsWith("安裝未完成") || ProgressText.Text.StartsWith("已停止"));

    public SetupView(MainWindow host, string directory)
    {
        InitializeComponent();
        this.host = host;
        service = new(directory, null);
        // Install needs the box checked, so each toggle re-evaluates the button.
        Consent.Checked += (_, _) => UpdateInstallButton();
        Consent.Unchecked += (_, _) => UpdateInstallButton();
    }

    public async Task ScanAsync()
    {
        if (IsInstalling || scanning) return;
        CanStartCreating = false;
        scanning = true;
        offlineBundle = null;
        InstallButton.IsEnabled = false;
        EnterStudioButton.IsEnabled = false;
        // A new scan can change the plan, so earlier consent is dropped.
        Consent.IsChecked = false;
        Consent.IsEnabled = false;
        NextAction.Text = "正在檢查需要安裝的項目，請稍候…";
        try
        {
            // On cancellation the method returns without touching the UI, but the finally block
            // still clears scanning and refreshes the buttons.
            report = await service.ScanAsync(host.Lifetime.Token);
            // The host, cloud generation and store receive the detected paths here. The paths may
            // be null when a tool is missing.
            host.FfmpegPath = report.FfmpegPath;
            host.CloudGeneration.FfmpegPath = report.FfmpegPath;
            host.Store.MediaProbePath = report.FfprobePath;
            host.FontPath = report.FontPath;
            // gpuDetected must be set before ApplyAiMode, which reads it.
            Checks.ItemsSource = report.Checks; plan = report.Packages; Packages.ItemsSource = plan; Summary.Text = report.Summary; host.SetEnvironment(report.Ready ? "創作環境已就緒" : "AI 環境尚未就緒"); gpuDetected = report.Checks.Any(c => c.Status == "detected" && c.Name.StartsWith("GPU ")); ApplyAiMode(); }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            // Clearing the plan means no stale items can be installed after a failed scan; the
            // finally block then leaves Install disabled and the studio button enabled.
            report = null; plan = Array.Empty<BootstrapPackage>(); Packages.ItemsSource = plan; PackageDetails.ItemsSource = plan; PlanSize.Text = ""; NextAction.Text = "環境檢查未完成，請展開「詳細環境檢查與進階操作」重新檢查。"; Summary.Text = "環境檢查未完成：" + e.Message; host.SetEnvironment("環境檢查未完成"); }
        finally { scanning = false; UpdateInstallButton(); }
    }

    private void EnterStudio(object sender, RoutedEventArgs e) => host.OpenCreate(false);

    private void UpdateInstallButton()
    {
        // For example, with no scan or install running, a plan of 3 items and the box checked,
        // Install is enabled; an empty plan keeps it disabled.
        InstallButton.IsEnabled = !scanning && !IsInstalling && plan.Count > 0 && Consent.IsChecked == true;
        EnterStudioButton.IsEnabled = !scanning && !IsInstalling;
    }

    private void ShowPlan()
    {
        Packages.ItemsSource = plan; PackageDetails.ItemsSource = plan; Consent.IsChecked = false; Consent.IsEnabled = plan.Count > 0;
        NextAction.Text = plan.Count > 0 ? "請查看下列項目，在下方勾選同意，再按安裝。" : "目前沒有待安裝項目，請按下方按鈕開始製作影片。";
        // Sizes are summed as decimal before dividing by 1024 twice. For example, 52,428,800 +
        // 10,485,760 bytes shows as 60.0 MB.
        PlanSize.Text = plan.Count > 0 ? $"共 {plan.Count} 個項目 · {(offlineBundle is null ? "預計下載" : "離線材料大小")} {plan.Sum(p => (decimal)p.Bytes) / 1024m / 1024m:N1} MB" : "無需再勾選安裝。可用的生成方式會在創作工作室中顯示。";
        Consent.Visibility = plan.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        InstallButton.Visibility = plan.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EnterStudioButton.Content = plan.Count > 0 ? "先進入一句話成片" : "開始製作影片";
        if (!KeepsInstallMessage) ProgressText.Text = plan.Count > 0 ? "請閱讀來源與授權，勾選同意後安裝；也可以先寫故事。" : "下一步：在「一句話成片」寫下故事、選好長度，就能開始製作。";
        InstallButton.Content = plan.Count == 0 ? "沒有待安裝項目" : offlineBundle is null ? "下載並安裝所列項目" : "安裝離線材料";
        UpdateInstallButton();
    }

    private void ApplyAiMode()
    {
        if (report is null) return;
        // Cloud mode means a provider is saved in the AI settings.
        var cloud = host.AiSettings.Load().Provider is not null;
        // Cloud mode uses the cloud capabilities. Otherwise a detected GPU uses the report's
        // engine capabilities, or an empty list if there are none; with no GPU the list is empty.
        var caps = cloud ? host.CloudGeneration.Capabilities() : gpuDetected ? report.EngineCapabilities ?? Array.Empty<EngineCapability>() : [];
        host.RefreshCapabilities(caps);
        // In cloud mode only ffmpeg, font packages and ids starting with "noto" (any case) stay in
        // the plan.
        plan = cloud ? [.. report.Packages.Where(p => p.Id == "ffmpeg" || p.Kind == "font" || p.Id.StartsWith("noto", StringComparison.OrdinalIgnoreCase))] : report.Packages;
        ShowPlan();
        // Creation needs all three paths plus an available "script.plan" capability.
        var coreReady = report.FfmpegPath is not null && report.FfprobePath is not null && report.FontPath is not null;
        var storyReady = caps.Any(c => c.Available && c.Operation == "script.plan");
        // 雲端能就緒仍須基本影音工具與中文字型；無裝置檢查不該誤攔雲端模式。
        CanStartCreating = coreReady && storyReady;
        SetupHeading.Text = CanStartCreating ? "設定完成，可以開始創作" : "完成以下設定，就能開始製作";
        SetupHelp.Text = CanStartCreating ? "下次啟動會直接開啟「一句話成片」。" : "只列出目前缺少的項目；也可以先進去寫故事。";
        MaterialSection.Visibility = plan.Count > 0 || !coreReady ? Visibility.Visible : Visibility.Collapsed;
        SourceDetails.Visibility = plan.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (plan.Count == 0 && !coreReady) NextAction.Text = "影音工具或中文字型未通過檢查。請展開下方詳細檢查，重新檢查或匯入官方離線材料包。";
        AiSection.Visibility = storyReady ? Visibility.Collapsed : Visibility.Visible;
        AiSummary.Text = cloud ? "請設定 API key，才能使用 AI 整理腳本與生成素材。" : gpuDetected ? "本機 AI 尚未備妥。請查看詳細檢查補齊模型，或選擇雲端 AI。" : "請選擇雲端 AI 並設定 API key；本機模式需先準備可用 GPU 與模型。";
        // A typeof(Button) key gives the default button style; the "Primary" style highlights the
        // suggested action.
        ConfigureButton.Style = (Style)FindResource(plan.Count == 0 ? "Primary" : typeof(Button));
        EnterStudioButton.Style = (Style)FindResource(CanStartCreating ? "Primary" : typeof(Button));
        EnterStudioButton.Content = CanStartCreating ? "開始製作影片" : "先寫故事";
        if (!KeepsInstallMessage) ProgressText.Text = CanStartCreating ? "寫下故事、選好長度，其餘由軟體完成。" : plan.Count > 0 ? "閱讀來源與授權後，勾選同意並安裝。" : "完成上方設定，或先寫故事。";
        host.SetEnvironment(CanStartCreating ? "創作設定已完成" : "尚有設定待完成");
        if (cloud) Summary.Text = "雲端模式只準備基本影音工具與字型；下列 GPU／模型診斷不阻擋雲端。儲存 key 不等於已完成生成驗收。";
    }

    private void ConfigureAi(object sender, RoutedEventArgs e)
    {
        if (IsInstalling || scanning || host.IsBusy) return;
        // The dialog is modal, so ApplyAiMode below reads the settings after the user closes it.
        new AiSettingsWindow(host, gpuDetected).ShowDialog();
        offlineBundle = null;
        ApplyAiMode();
        // If the new settings make creation possible, the studio opens right away.
        if (CanStartCreating) host.OpenCreate(false);
    }
    /// <summary>
    /// Shows the AI section first, then runs the same guarded dialog flow as the button.
    /// </summary>
    public void ConfigureAiFromCatalog() { if (IsInstalling || scanning || host.IsBusy) return; AiSection.Visibility = Visibility.Visible; ConfigureAi(this, new()); }
    private async void Rescan(object sender, RoutedEventArgs e) => await ScanAsync();

    private async void ChooseOffline(object sender, RoutedEventArgs e)
    {
        if (IsInstalling || scanning) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = "官方離線材料包|*.zip" };
        if (picker.ShowDialog(host) != true) return;
        try
        {
            // If inspection throws, both plan and offlineBundle stay as they were, because they
            // are only assigned after it succeeds.
            plan = await service.InspectOfflineAsync(picker.FileName, host.Lifetime.Token);
            offlineBundle = picker.FileName;
            ShowPlan();
            Summary.Text = "離線包已通過預檢。請閱讀材料授權並同意後安裝。";
        }
        catch (Exception ex) { host.Notice("離線材料包無法使用：" + ex.Message); }
    }

    private async void Install(object sender, RoutedEventArgs e)
    {
        if (plan.Count == 0 || IsInstalling || scanning) return;
        if (Consent.IsChecked != true) { host.Notice("請先閱讀補件計畫並勾選下載與授權同意。"); return; }
        // Linked to the host lifetime, so closing the app also stops the install.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(host.Lifetime.Token);
        InstallButton.IsEnabled = false;
        EnterStudioButton.IsEnabled = false;
        Consent.IsEnabled = false;
        CancelButton.IsEnabled = true; CancelButton.Visibility = Visibility.Visible; Progress.Visibility = Visibility.Visible;
        NextAction.Text = "正在準備材料，完成後會自動重新檢查。";
        // Stored before awaiting so IsInstalling is true throughout. InstallCoreAsync handles its
        // own failures, so the await below does not throw from them.
        installation = InstallCoreAsync(cancellation.Token);
        await installation;
        cancellation.Dispose(); cancellation = null;
        CancelButton.IsEnabled = false; CancelButton.Visibility = Visibility.Collapsed; Progress.Visibility = Visibility.Collapsed;
        // A rescan follows every outcome (success, stop or failure) to refresh the plan and
        // readiness.
        await ScanAsync();
        if (CanStartCreating) host.OpenCreate(false);
    }

    private async Task InstallCoreAsync(CancellationToken token)
    {
        try
        {
            // Consent covers exactly the ids in the current plan.
            var consent = new InstallConsent(true, true, plan.Select(p => p.Id).ToArray());
            // Progress<T> posts reports to the context it was created on, here the UI thread, so
            // the controls can be updated directly.
            var progress = new Progress<InstallProgress>(p =>
            {
                ProgressText.Text = p.Message + $" ({p.ReceivedBytes:N0} / {p.TotalBytes:N0} bytes)";
                // An unknown total (zero or less) switches the bar to indeterminate.
                Progress.IsIndeterminate = p.TotalBytes <= 0;
                // For example, 25 of 200 bytes gives 12.5.
                if (p.TotalBytes > 0) Progress.Value = p.ReceivedBytes * 100d / p.TotalBytes;
            });
            if (offlineBundle is null) await service.InstallAsync(consent, progress, token);
            else await service.InstallOfflineAsync(offlineBundle, consent, progress, token);
            host.Notice("補件操作完成，正在重新檢查環境。");
        }
        catch (OperationCanceledException) { ProgressText.Text = "已停止；下次安裝會依保存的進度接續。"; }
        catch (Exception ex) { ProgressText.Text = "安裝未完成：" + ex.Message + "。排除問題後可重新檢查並重試。"; }
        finally { Progress.IsIndeterminate = false; }
    }

    /// <summary>
    /// Does nothing when no install is running.
    /// </summary>
    public void Cancel() => cancellation?.Cancel();
    /// <summary>
    /// Completes at once when no install has started or the last one has finished.
    /// </summary>
    public Task WaitForStopAsync() => installation;
    private void CancelClick(object sender, RoutedEventArgs e) => Cancel();
}
