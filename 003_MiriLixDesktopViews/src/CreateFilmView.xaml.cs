/*
 * Drives the simple film-creation page, where the user sets a target length, adds reference images
 * and story details, then starts a film pipeline run or resumes or cancels an unfinished one.
 * Imports and the start action share one project through ProjectId, which EnsureProject creates on
 * the first import or start, so the images and the run land in the same project. The readiness
 * notes and the resume card are rebuilt only when the public Refresh is called. Preset buttons and
 * the seconds box both write model.TargetSeconds, and MarkPresets keeps the highlighted preset in
 * step with it.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using MiriLix.Core;
using MiriLix.Core.Cloud;
using MiriLix.Desktop.ViewModels;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace MiriLix.Desktop.Views;

public partial class CreateFilmView : UserControl
{
    readonly CreateFilmViewModel model = new();
    readonly MainWindow host;

    public CreateFilmView(MainWindow host)
    {
        this.host = host;
        InitializeComponent();
        DataContext = model;
        MaterialList.ItemsSource = model.Materials;
        // Seed the box from the model's starting length so the two agree before any input.
        SecondsBox.Text = model.TargetSeconds.ToString(CultureInfo.InvariantCulture);
        foreach (var preset in model.Presets)
        {
            var button = new Button
            {
                Content = $"{preset} 秒",
                Margin = new Thickness(0, 0, 8, 8),
                Tag = preset
            };
            // A preset click writes both the model and the box, so the typed value and the stored
            // value never drift apart, then updates the highlight.
            button.Click += (_, _) =>
            {
                model.TargetSeconds = preset;
                SecondsBox.Text = preset.ToString(CultureInfo.InvariantCulture);
                MarkPresets();
            };
            PresetPanel.Children.Add(button);
        }
        // Highlight whichever preset matches the starting length, if any.
        MarkPresets();
    }

    public void Refresh()
    {
        var ai = host.AiSettings.Load();
        var needed = new List<string>();
        // Any mode other than the three known strings, including the automatic setting, falls into
        // the last note.
        needed.Add(ai.Mode switch
        {
            "openai" => "AI 生成：OpenAI 雲端服務。每個階段開始前會列出要傳送的內容並請你同意；費用以供應商帳單為準。",
            "gemini" => "AI 生成：Gemini 雲端服務。每個階段開始前會列出要傳送的內容並請你同意；費用以供應商帳單為準。",
            "local" => "AI 生成：本機模型，不對外傳送素材。本機拆鏡目前只能讀文字；帶圖片請改用雲端，或先文字拆鏡再於定妝指定。地端多參考圖鎖臉仍是未驗證候選。",
            _ => "AI 生成：目前是「自動」建議，不會自行改走付費雲端。有 NVIDIA 時建議本機，否則建議到 AI 設定選擇 OpenAI 或 Gemini 並保存 key。"
        });
        needed.Add(host.FfmpegPath == null ? "成片輸出：尚未準備 FFmpeg，最後一步會停下。請先到環境與 AI 設定完成安裝。" : "成片輸出：FFmpeg 已就緒。");
        needed.Add(host.Store.MediaProbePath == null ? "素材檢查：尚未準備 ffprobe，無法匯入圖片素材。" : "素材檢查：ffprobe 已就緒。");
        needed.Add(host.FontPath == null ? "字幕與片頭尾：找不到中文字型，這次會輸出不含片頭尾與燒字幕的影片，字幕另存為 .srt。" : "字幕與片頭尾：中文字型已就緒。");
        ReadyText.Text = string.Join("\n", needed);
        // The warning style is used only when the encoder or the probe is missing; a missing font
        // only reduces the output, so it keeps the notice style.
        ReadyCard.Style = (Style)FindResource(host.FfmpegPath == null || host.Store.MediaProbePath == null ? "WarningCard" : "NoticeCard");
        // Takes the first project, in list order, whose ActivePipelineRun is non-null; OfType
        // drops the nulls, so only one unfinished run is offered even if several exist.
        var interrupted = host.Store.ListProjects()
            .Select(p => host.Store.ActivePipelineRun(p.Id))
            .OfType<PipelineRun>()
            .FirstOrDefault();
        ResumeCard.Visibility = interrupted == null ? Visibility.Collapsed : Visibility.Visible;
        if (interrupted != null)
        {
            // The run id kept in Tag is what ResumeRun and CancelRun read back.
            ResumeCard.Tag = interrupted.Id;
            // Only "blocked" and "running" get their own labels; every other state is shown as
            // paused.
            ResumeText.Text = $"有一次製作尚未完成：{FilmPipeline.StageLabel(interrupted.Stage)}（{interrupted.State switch { "blocked" => "有項目未完成", "running" => "進行中", _ => "已暫停" }}）。{interrupted.Detail}";
        }
    }

    void MarkPresets()
    {
        // The matching preset gets the Primary style and the rest get the default Button style
        // looked up by type; for example, if the box reads 45 and no preset is 45, no button is
        // highlighted.
        foreach (var button in PresetPanel.Children.OfType<Button>())
            button.Style = (Style)FindResource(button.Tag is int seconds && seconds == model.TargetSeconds ? "Primary" : typeof(Button));
    }

    void SecondsChanged(object sender, TextChangedEventArgs e)
    {
        // Text that isn't a plain integer leaves TargetSeconds unchanged, but the highlight is
        // still re-evaluated.
        if (int.TryParse(SecondsBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            model.TargetSeconds = seconds;
        MarkPresets();
    }

    void DragOverMaterials(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as a copy; marking the event handled keeps this effect
        // from being overridden.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void DropMaterials(object sender, DragEventArgs e)
    {
        // Drop data that isn't a string array is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await ImportAsync(paths);
    }

    async void PickMaterials(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "選擇參考圖片",
            Multiselect = true,
            Filter = "圖片 (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp"
        };
        if (picker.ShowDialog() == true) await ImportAsync(picker.FileNames);
    }

    async Task ImportAsync(IReadOnlyList<string> paths)
    {
        // Checked before EnsureProject, so a refused import leaves no empty project behind.
        if (host.Store.MediaProbePath == null)
        {
            host.Notice("請先到環境與 AI 設定準備影音元件，才能匯入圖片。");
            return;
        }
        await host.RunAsync(() =>
        {
            var project = EnsureProject();
            foreach (var path in paths)
            {
                // The limit is checked before File.Exists on each pass, so once the list holds
                // PlanMaterials.Max rows the next path throws even if it doesn't exist; rows added
                // earlier in this call stay in the list.
                if (model.Materials.Count >= PlanMaterials.Max)
                {
                    // The list is full, so the drop hint is hidden before the rest is refused.
                    DropHint.Visibility = Visibility.Collapsed;
                    throw new StudioException("INPUT_INVALID", $"一次自動準備最多帶入 {PlanMaterials.Max} 張參考圖。其餘圖片可在角色定妝步驟指定。");
                }
                // Paths that no longer exist are skipped without a message.
                if (!File.Exists(path)) continue;
                var asset = host.Store.ImportAsset(project.Id, path);
                model.Materials.Add(new MaterialRow(asset.Id, asset.Path) { Name = Path.GetFileNameWithoutExtension(path) });
            }
            // Reached only when every path was handled without the limit being hit.
            DropHint.Visibility = model.Materials.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            return Task.CompletedTask;
        }, "已加入素材。請確認每張圖的用途與名稱。");
    }

    void RemoveMaterial(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the asset id of its row.
        if (sender is not Button { Tag: string assetId }) return;
        var row = model.Materials.FirstOrDefault(m => m.AssetId == assetId);
        // Only the row leaves the list; no store call is made, so the imported asset stays in the
        // project.
        if (row != null) model.Materials.Remove(row);
        DropHint.Visibility = model.Materials.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    Project EnsureProject()
    {
        // Reuse a project created by an earlier import; creating a second project would split the run in two.
        if (ProjectId != null)
        {
            // If the saved id no longer matches any project, this falls through, creates a new
            // project and replaces ProjectId.
            var existing = host.Store.ListProjects().FirstOrDefault(p => p.Id == ProjectId);
            if (existing != null) return existing;
        }
        // A blank or whitespace title gives the project a default name.
        var created = host.Store.CreateProject(string.IsNullOrWhiteSpace(model.Title) ? "未命名影片" : model.Title.Trim());
        ProjectId = created.Id;
        return created;
    }

    public void ResetForNewFilm()
    {
        // Clearing the id makes the next import or start create a fresh project.
        ProjectId = null;
        model.Reset();
        DropHint.Visibility = Visibility.Visible;
        SecondsBox.Text = model.TargetSeconds.ToString(CultureInfo.InvariantCulture);
        MarkPresets();
    }
    string? ProjectId { get; set; }

    async void StartFilm(object sender, RoutedEventArgs e)
    {
        string? runId = null;
        await host.RunAsync(() =>
        {
            // Validation runs before EnsureProject, so a rejected form creates no project.
            model.Validate();
            var project = EnsureProject();
            host.Store.SaveProjectSettings(project.Id, model.Settings);
            // The length goes in as milliseconds, so 30 seconds becomes 30000; without a font the
            // render options carry no title, ending text or burned captions.
            var request = new FilmRequest(
                project.Id,
                "",
                model.Story.Trim(),
                model.TargetSeconds * 1000,
                model.PlanMaterialList(),
                model.SuggestedOutputPath(),
                host.FontPath == null
                    ? new RenderOptions("", "", false, null)
                    : new RenderOptions(model.Title.Trim(), "感謝觀賞", true, host.FontPath),
                model.Route,
                true,
                model.ReviewStoryboard);
            // runId stays null if anything before Start fails, so the run view opens only for a
            // run that actually started.
            runId = host.NewPipeline().Start(request).Id;
            return Task.CompletedTask;
        });
        // The run starts once this action has ended; while it runs the host refuses a second one.
        if (runId != null) host.OpenRun(runId, true);
    }

    void ResumeRun(object sender, RoutedEventArgs e)
    {
        if (ResumeCard.Tag is string runId)
        {
            host.OpenRun(runId, false);
        }
    }

    async void CancelRun(object sender, RoutedEventArgs e)
    {
        if (ResumeCard.Tag is not string runId) return;
        if (MessageBox.Show(host, "取消那次製作嗎？已完成的素材與分鏡都會保留，只是不再繼續。",
            "取消製作", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await host.RunAsync(() =>
        {
            host.NewPipeline().Cancel(runId);
            // Refresh after cancelling so the resume card shows the next unfinished run, or hides
            // if none is left.
            Refresh();
            return Task.CompletedTask;
        }, "已取消那次製作；素材保留。");
    }

    void OpenExpert(object sender, RoutedEventArgs e) => host.OpenStudio();
}
