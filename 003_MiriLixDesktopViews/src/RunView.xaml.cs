/*
 * Drives one production run through a FilmRunViewModel and turns its state into which panels,
 * labels and buttons are shown. Long work goes through RunPipelineAsync, which allows one
 * operation at a time and keeps its cancellation source in the stopper field so Stop and CancelRun
 * can reach it. Each pipeline built here reports its steps back into the model and the host's
 * notices. After each operation, Refresh re-reads the model and recomputes every visibility and
 * label.
 */
using System.Windows;
using System.Windows.Controls;
using MiriLix.Core;
using MiriLix.Desktop.ViewModels;
using Microsoft.Win32;

namespace MiriLix.Desktop.Views;

/// <summary>
/// The simple path for one production run: progress, character sheet approval,
/// per-shot redo, pausing, continuing and cancelling.
/// </summary>
public partial class RunView : UserControl
{
    private readonly MainWindow host;
    private readonly FilmRunViewModel model;
    /// <summary>
    /// Non-null only while RunPipelineAsync is awaiting an action, so it serves as the busy flag
    /// and decides whether the Stop button shows.
    /// </summary>
    private CancellationTokenSource? stopper;

    public RunView(MainWindow host, string runId)
    {
        this.host = host;
        model = new FilmRunViewModel(host.Store, runId);
        InitializeComponent();
        DataContext = model;
        ShotList.ItemsSource = model.Shots;
        SheetList.ItemsSource = model.Sheets;
        // Runs once at construction so the buttons match the stored run before anything is
        // started.
        Refresh();
    }

    public string RunId => model.RunId;

    public void Refresh()
    {
        model.Refresh();
        // The sheet panel stays open while sheets are still generating, not only while they await
        // approval.
        SheetPanel.Visibility = model.AwaitingSheets || model.GeneratingSheets ? Visibility.Visible : Visibility.Collapsed;
        SheetHeading.Text = model.AwaitingSheets ? "請確認角色定妝圖" : "角色定妝生成中";
        SheetHelp.Text = model.AwaitingSheets
            ? "這些圖會在每一鏡當成參考圖送回去。可以換一張或上傳自己的圖；全部通過後繼續。"
            : "定妝圖還沒全部產生。請按繼續生成，或改為上傳圖片。通過按鈕要等全部有圖才能用。";
        ApproveButton.IsEnabled = model.SheetsReady;
        ContinueButton.Visibility = model.CanContinue ? Visibility.Visible : Visibility.Collapsed;
        // Label choice, for example: generating sheets gives the continue-sheets text; stage
        // "prepare" with state "blocked" gives the recheck text; "prepare" otherwise gives start;
        // any other stage gives continue-from-here.
        ContinueButton.Content = model.GeneratingSheets
                              ? "繼續生成定妝"
                              : model.Stage == "prepare"
                                    ? model.State == "blocked" ? "重新檢查結果" : "開始製作"
                                    : "從這裡繼續";
        QueryButton.Visibility = model.NeedsQuery ? Visibility.Visible : Visibility.Collapsed;
        ResultButton.Visibility = model.Finished ? Visibility.Visible : Visibility.Collapsed;
        StopButton.Visibility = stopper != null ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = model.Finished || model.State == "cancelled" ? Visibility.Collapsed : Visibility.Visible;
    }

    private FilmPipeline Pipeline()
    {
        var pipeline = host.NewPipeline();
        // Progress<T> posts each report to the synchronization context captured when it is
        // created, so the model updates run there.
        pipeline.Progress = new Progress<PipelineStep>(step =>
        {
            model.Apply(step);
            host.Notice(step.Detail);
        });
        return pipeline;
    }

    public void StartIfPaused()
    {
        // Calls the async void handler directly, so this returns before the run finishes.
        if (model.CanContinue) Continue(this, new RoutedEventArgs());
    }

    private async void QueryOriginal(object sender, RoutedEventArgs e)
    {
        await RunPipelineAsync(async (pipeline, token) =>
        {
            var result = await pipeline.QueryOriginalAsync(model.RunId, token);
            if (result.State == "succeeded") host.OpenResult(model.RunId);
        });
    }

    private async void RedoShot(object sender, RoutedEventArgs e)
    {
        // Shot buttons carry their shot id in Tag; a sender without a string Tag does nothing.
        if (sender is not Button { Tag: string shotId }) return;
        await RunPipelineAsync((pipeline, token) => pipeline.RedoShotImageAsync(model.RunId, shotId, token));
    }

    private async void Continue(object sender, RoutedEventArgs e)
    {
        await RunPipelineAsync(async (pipeline, token) =>
        {
            var result = await pipeline.ContinueAsync(model.RunId, token);
            if (result.State == "succeeded") host.OpenResult(model.RunId);
        });
    }

    private async Task RunPipelineAsync(Func<FilmPipeline, CancellationToken, Task> action)
    {
        // A second request while one is running is refused with a notice rather than queued.
        if (stopper != null)
        {
            host.Notice("製作正在進行中。要停下請按暫停。");
            return;
        }
        // Linking to the host's lifetime token means the run is also cancelled when that token is
        // cancelled; the using disposes the source only after the awaited work ends.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(host.Lifetime.Token);
        stopper = cancel;
        StopButton.Visibility = Visibility.Visible;
        try
        {
            await host.RunAsync(() => action(Pipeline(), cancel.Token), null, FilmPipeline.StageLabel(model.Stage), true);
        }
        finally
        {
            // Cleared in finally so a failed or cancelled action still frees the view for the next
            // run.
            stopper = null;
            Refresh();
        }
    }

    private void Stop(object sender, RoutedEventArgs e)
    {
        // Only signals the token; the running step must observe it and stop by itself.
        stopper?.Cancel();
        host.Notice("正在停止；已完成的步驟都會保留。");
    }

    private async void ApproveSheets(object sender, RoutedEventArgs e)
    {
        await host.RunAsync(() =>
        {
            Pipeline().ApproveSheets(model.RunId);
            return Task.CompletedTask;
        }, "角色定妝已確認。");
        Refresh();
        // After approval the run goes straight on when the model allows it, through the same
        // guarded Continue path.
        if (model.CanContinue) Continue(sender, e);
    }

    private async void RegenerateSheet(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string revisionId }) return;
        await RunPipelineAsync((pipeline, token) => pipeline.RegenerateSheetAsync(model.RunId, revisionId, token));
    }

    private async void UploadSheet(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string revisionId }) return;
        var picker = new OpenFileDialog
        {
            Title = "選擇定妝圖",
            Filter = "圖片 (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp"
        };
        // ShowDialog returns null or false when the picker is closed without choosing a file.
        if (picker.ShowDialog() != true) return;
        await host.RunAsync(() =>
        {
            Pipeline().UseSheetPicture(model.RunId, revisionId, picker.FileName);
            return Task.CompletedTask;
        }, "已改用你上傳的定妝圖。");
        Refresh();
    }

    private async void CancelRun(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(host,
                "取消這次製作嗎？已完成的分鏡、素材與成片都會保留，只是不再繼續。",
                "取消製作", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Signals any running action to stop before the host is polled for idle.
        stopper?.Cancel();
        // The stopped step ends on its own; the host takes the cancel only once it is idle.
        while (host.IsBusy) await Task.Delay(100);
        await host.RunAsync(() =>
        {
            Pipeline().Cancel(model.RunId);
            return Task.CompletedTask;
        }, "已取消這次製作；素材保留。");
        Refresh();
    }

    private void OpenResult(object sender, RoutedEventArgs e) => host.OpenResult(model.RunId);

    private void OpenExpert(object sender, RoutedEventArgs e) => host.OpenStudio();
}
