using System.Collections.ObjectModel;
using System.ComponentModel;
using MiriLix.Core;

namespace MiriLix.Desktop.ViewModels;

/// <summary>
/// One pipeline run as the run and result pages show it, read back from the store on each Refresh;
/// Apply updates the live text and the shot rows between refreshes.
/// </summary>
public sealed class FilmRunViewModel(StudioStore store, string runId) : INotifyPropertyChanged
{
    string detail = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    public string RunId { get; } = runId;
    public ObservableCollection<ShotRow> Shots { get; } = [];
    public ObservableCollection<SheetRow> Sheets { get; } = [];
    public ObservableCollection<string> Stages { get; } = [];
    public string Stage { get; private set; } = FilmPipeline.Prepare;
    public string State { get; private set; } = "paused";
    public string Detail { get => detail; private set { detail = value; PropertyChanged?.Invoke(this, new(nameof(Detail))); } }
    /// <summary>Every character or scene the episode's shots bind has a sheet picture.</summary>
    public bool SheetsReady { get; private set; }
    /// <summary>Paused at the sheet review the pipeline asks for, with every sheet ready.</summary>
    public bool AwaitingSheets { get; private set; }
    /// <summary>At the sheet stage with sheets still missing.</summary>
    public bool GeneratingSheets { get; private set; }
    public bool CanContinue { get; private set; }
    /// <summary>A submitted step's outcome is unknown; its original task must be queried, not resent.</summary>
    public bool NeedsQuery { get; private set; }
    public bool Finished { get; private set; }
    public string? OutputPath { get; private set; }
    public string RouteLabel { get; private set; } = "";
    public string DurationLabel { get; private set; } = "";

    public void Refresh()
    {
        var run = store.GetPipelineRun(RunId);
        var request = store.GetPipelineRequest(RunId);
        var steps = store.ListPipelineSteps(RunId);
        Stage = run.Stage; State = run.State;
        Detail = $"{FilmPipeline.StageLabel(Stage)} · {StateLabel(State)}" + (string.IsNullOrWhiteSpace(run.Detail) ? "" : "\n" + run.Detail);
        var shots = store.ListShots(run.EpisodeId);
        Shots.Clear();
        foreach (var shot in shots)
        {
            // The row shows the furthest stage that has a step for this shot.
            var last = FilmPipeline.Stages.Select(stage => steps.FirstOrDefault(s => s.Stage == stage && s.TargetId == shot.Id)).LastOrDefault(s => s is not null);
            Shots.Add(new ShotRow(shot.Id, shot.Number, ShotTitle(shot.Number, last)));
        }
        // Only subjects bound by this episode's shots need a sheet, as in the pipeline's own check.
        var bound = shots.SelectMany(s => (s.CharacterRevisionIds ?? []).Concat(s.SceneRevisionId is null ? [] : [s.SceneRevisionId])).ToHashSet(StringComparer.Ordinal);
        var subjects = store.ListSheetSubjects(run.ProjectId).Where(s => bound.Contains(s.RevisionId)).ToArray();
        Sheets.Clear();
        foreach (var subject in subjects)
            Sheets.Add(new SheetRow(subject.RevisionId, subject.Kind, $"{(subject.Kind == "scene" ? "場景" : "角色")} {subject.Name}{(subject.Ready ? "" : "（尚無定妝圖）")}"));
        SheetsReady = subjects.All(s => s.Ready);
        var atSheets = Stage == FilmPipeline.Sheets;
        AwaitingSheets = atSheets && State == "paused" && SheetsReady && steps.Any(s => s.Stage == FilmPipeline.Sheets);
        GeneratingSheets = atSheets && !SheetsReady && State is not ("succeeded" or "cancelled");
        NeedsQuery = State == "blocked" && steps.Any(s => s.State == "failed" && s.ErrorAction == "query");
        Finished = State == "succeeded";
        // Continuing while the sheets await approval would only pause at the same review again.
        CanContinue = State is "paused" or "blocked" && !AwaitingSheets;
        // A succeeded run's detail is the rendered file's path.
        OutputPath = Finished ? run.Detail : null;
        RouteLabel = request.Route == FilmPipeline.StillStoryboard ? "靜圖故事板（不是 AI 影片）" : "完整 AI 影片";
        // The render step ends with the probed length ("｜12.5 秒") when ffprobe was available.
        var rendered = steps.FirstOrDefault(s => s.Stage == FilmPipeline.Render && s.State == "succeeded")?.Detail.Split('｜').LastOrDefault(part => part.EndsWith(" 秒", StringComparison.Ordinal));
        DurationLabel = rendered is not null ? "全長 " + rendered : request.TargetDurationMs > 0 ? $"目標 {request.TargetDurationMs / 1000d:0.#} 秒" : "";
        Stages.Clear();
        foreach (var stage in FilmPipeline.Stages)
        {
            var mine = steps.Where(s => s.Stage == stage).ToArray();
            Stages.Add(FilmPipeline.StageLabel(stage) + "：" + (mine.Length == 0 ? "尚未執行" : string.Join("、", mine.GroupBy(s => s.State).Select(g => $"{StateLabel(g.Key)} {g.Count()}"))));
        }
    }

    /// <summary>
    /// A progress report from a running pipeline: the live text and, for a shot's step, its row. The
    /// storyboard step makes the shots mid-run, so a shot's step without a row reads the rows in.
    /// </summary>
    public void Apply(PipelineStep step)
    {
        if (step.Stage is FilmPipeline.ShotImages or FilmPipeline.ShotVideos or FilmPipeline.Voice && Shots.All(row => row.ShotId != step.TargetId)) Refresh();
        Detail = $"{FilmPipeline.StageLabel(step.Stage)} · {StateLabel(step.State)}" + (string.IsNullOrWhiteSpace(step.Detail) ? "" : "\n" + step.Detail);
        for (var i = 0; i < Shots.Count; i++)
            if (Shots[i].ShotId == step.TargetId) Shots[i] = Shots[i] with { Title = ShotTitle(Shots[i].Number, step) };
    }

    static string ShotTitle(int number, PipelineStep? step) =>
        $"鏡 {number}：" + (step is null ? "等待製作" : FilmPipeline.StageLabel(step.Stage) + " " + StateLabel(step.State));

    static string StateLabel(string state) => state switch
    {
        "succeeded" => "完成",
        "failed" => "未完成",
        "running" => "進行中",
        "pending" => "等待中",
        "skipped" => "略過",
        "paused" => "已暫停",
        "blocked" => "有項目未完成",
        "cancelled" => "已取消",
        _ => state,
    };
}

public sealed record ShotRow(string ShotId, int Number, string Title);

/// <summary>A character or scene that needs a sheet picture; Name is the line the list shows.</summary>
public sealed record SheetRow(string RevisionId, string Kind, string Name);
