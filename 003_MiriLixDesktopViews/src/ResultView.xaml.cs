/*
 * Shows the outcome of one production run and plays its video. A `FilmRunViewModel` built from the
 * store and run id feeds the stage list. `Refresh` fills the summary, the output path, the
 * subtitle note and the player source from the model's output path. The `playing` flag mirrors
 * whether playback was last started; `TogglePlay`, `MediaEnded` and `StopMedia` keep it and the
 * button label in step. Each navigation handler calls `StopMedia` before handing control to the
 * host.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MiriLix.Desktop.ViewModels;
using Microsoft.Win32;

namespace MiriLix.Desktop.Views;

public partial class ResultView : UserControl
{
    private readonly MainWindow host;
    private readonly FilmRunViewModel model;
    /// <summary>
    /// True after `Play` was issued and not yet paused, stopped or ended; it decides whether the
    /// next press pauses or plays.
    /// </summary>
    private bool playing;

    public ResultView(MainWindow host, string runId)
    {
        this.host = host;
        model = new FilmRunViewModel(host.Store, runId);
        InitializeComponent();
        DataContext = model;
        StageList.ItemsSource = model.Stages;
        Refresh();
    }

    public string RunId
    {
        get { return model.RunId; }
    }

    public void Refresh()
    {
        model.Refresh();
        var output = model.OutputPath;
        // The route and duration labels get a trailing full stop only when present, so a blank
        // part simply drops out of the summary.
        var route = string.IsNullOrWhiteSpace(model.RouteLabel) ? "" : model.RouteLabel + "。";
        var runtime = string.IsNullOrWhiteSpace(model.DurationLabel) ? "" : model.DurationLabel + "。";
        Summary.Text = output is null
            ? "這次製作尚未輸出成片。回到製作進度就能從斷點繼續。"
            : $"{route}{runtime}{model.Shots.Count} 鏡、{model.Sheets.Count(s => s.Kind == "character")} 個角色。影片與字幕都存在這台電腦。";
        PathText.Text = output ?? "（尚無輸出檔案）";
        // Subtitles are looked for next to the video under the same name, for example `film.mp4`
        // gives `film.srt`.
        var srt = output is null ? null : Path.ChangeExtension(output, ".srt");
        SidecarText.Text = srt is not null && File.Exists(srt)
            ? "字幕另存為同名 .srt，可在剪輯軟體單獨使用；若這次燒了字幕，影片本身也已含字幕。"
            : "這次沒有輸出獨立字幕檔。";
        // The player gets a source only when the video file exists; otherwise the status line
        // explains why nothing plays.
        if (output is not null && File.Exists(output))
        {
            Player.Source = new Uri(output);
        }
        else
        {
            PlayStatus.Text = "找不到影片檔。可能已被移動或刪除。";
        }
    }

    public void StopMedia()
    {
        // Clears the source after stopping and resets the flag, so a later `TogglePlay` reports
        // that there is no video instead of playing.
        Player.Stop();
        Player.Source = null;
        playing = false;
    }

    private void TogglePlay(object sender, RoutedEventArgs e)
    {
        if (Player.Source is null)
        {
            host.Notice("沒有可播放的影片檔。");
            return;
        }
        if (playing)
        {
            Player.Pause();
        }
        else
        {
            Player.Play();
        }
        // The flag flips after the call, and the button then shows the next action: pause while
        // playing, play otherwise.
        playing = !playing;
        PlayButton.Content = playing ? "暫停" : "播放";
    }

    private void Restart(object sender, RoutedEventArgs e)
    {
        // Seek back to the start and play from the beginning.
        Player.Position = TimeSpan.Zero;
        // If paused or stopped, this goes through `TogglePlay` so the flag and button label are
        // updated too.
        if (!playing)
        {
            TogglePlay(sender, e);
        }
    }

    /// <summary>
    /// The `0.#` format keeps at most one decimal, for example 12.34 seconds shows as 12.3 and 12.0
    /// as 12.
    /// </summary>
    private void MediaOpened(object sender, RoutedEventArgs e)
    {
        // Duration is only knowable once the container header has been read.
        PlayStatus.Text = Player.NaturalDuration.HasTimeSpan
            ? $"全長 {Player.NaturalDuration.TimeSpan.TotalSeconds:0.#} 秒"
            : "";
    }

    private void MediaEnded(object sender, RoutedEventArgs e)
    {
        // Stopping rewinds to the start, and clearing the flag makes the next press play from the
        // beginning.
        Player.Stop();
        playing = false;
        PlayButton.Content = "播放";
    }

    private void MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        PlayStatus.Text = "這台電腦的播放元件無法播放這個檔案。檔案仍在，可用其他播放器開啟。";
    }

    private void OpenFolder(object sender, RoutedEventArgs e)
    {
        if (model.OutputPath is null || !File.Exists(model.OutputPath))
        {
            host.Notice("找不到影片檔。");
            return;
        }
        // `explorer.exe /select,` followed by the path opens the folder with the file highlighted;
        // `ArgumentList` quotes the path if it contains spaces.
        Process.Start(new ProcessStartInfo("explorer.exe")
        {
            ArgumentList = { "/select,", model.OutputPath },
            UseShellExecute = false,
        });
    }

    private async void SaveCopy(object sender, RoutedEventArgs e)
    {
        // The path is read once and checked before the dialog, and that same value is copied
        // later.
        var source = model.OutputPath;
        if (source is null || !File.Exists(source))
        {
            host.Notice("找不到影片檔。");
            return;
        }
        var picker = new SaveFileDialog
        {
            Title = "另存影片",
            FileName = Path.GetFileName(source),
            Filter = "MP4 影片 (*.mp4)|*.mp4",
        };
        if (picker.ShowDialog() != true)
        {
            return;
        }
        // The copy runs through `host.RunAsync` with its success message; a matching `.srt` is
        // copied beside the new file, for example `D:\out\my.mp4` also gets `D:\out\my.srt`.
        await host.RunAsync(() =>
        {
            // The dialog asks before an existing file is replaced, so the copy may overwrite it.
            File.Copy(source, picker.FileName, true);
            var srt = Path.ChangeExtension(source, ".srt");
            if (File.Exists(srt))
            {
                File.Copy(srt, Path.ChangeExtension(picker.FileName, ".srt"), true);
            }
            return Task.CompletedTask;
        }, "已另存一份；原檔保留。");
    }

    private void NewFilm(object sender, RoutedEventArgs e)
    {
        // Playback is stopped and the source cleared before the host switches views.
        StopMedia();
        host.OpenCreate(newFilm: true);
    }

    private void BackToRun(object sender, RoutedEventArgs e)
    {
        StopMedia();
        host.OpenRun(model.RunId, start: false);
    }

    private void OpenExpert(object sender, RoutedEventArgs e)
    {
        StopMedia();
        host.OpenStudio();
    }
}
