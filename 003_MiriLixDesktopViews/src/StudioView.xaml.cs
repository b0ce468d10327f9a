/*
 * A WPF control that drives a video studio workflow over host.Store: picking a project and
 * episode, editing versioned scripts and shots, managing assets, showing a per-shot overview,
 * starting AI generation and rendering the film. Data moves one way through a chain of Refresh
 * methods: the project list feeds episodes, episodes feed revisions, shots, assets and tasks, and
 * shots feed the editor (LoadShot) and the overview cards. activeProject, activeEpisode and
 * activeShot hold the last accepted selection so a declined change can be put back. savedScript
 * and savedShot are snapshots that unsaved-change checks compare against. The refreshing and
 * changingShot flags stop selection handlers from running while the code sets selections itself.
 * Most store writes run inside host.RunAsync with a message, then refresh the affected lists.
 */
using System.Linq;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriLix.Core;
using MiriLix.Core.Engines;
using MiriLix.Core.Cloud;
using MiriLix.Core.Diagnostics;
using WpfMessageBox = System.Windows.MessageBox;
using RenderOptions = MiriLix.Core.RenderOptions;

namespace MiriLix.Desktop.Views;

public partial class StudioView : UserControl {
    /// <summary>
    /// Owning window; it supplies the store, the generation service, RunAsync, Notice, IsBusy, the
    /// lifetime token and tool paths.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// refreshing mutes ProjectChanged and EpisodeChanged, and changingShot mutes ShotChanged and
    /// FilterAssetsByShot, while code sets ItemsSource or SelectedItem itself, so no discard prompt
    /// or reload runs in the middle of a refresh.
    /// </summary>
    private bool refreshing, changingShot;
    /// <summary>
    /// Shot that the editor fields were last loaded from. ShotChanged reselects it when the user
    /// keeps unsaved edits.
    /// </summary>
    private Shot? activeShot;
    /// <summary>
    /// Last project the user accepted. ProjectChanged restores it when CanLeave is declined.
    /// </summary>
    private Project? activeProject;
    /// <summary>
    /// Last episode the user accepted. EpisodeChanged restores it when CanLeave is declined.
    /// </summary>
    private Episode? activeEpisode;
    /// <summary>
    /// Set only while Render is running, so CancelRender has something to cancel. It is cleared in
    /// Render's finally block.
    /// </summary>
    private CancellationTokenSource? renderCancellation;
    /// <summary>
    /// Snapshots of the script text and of CurrentShotText at the last load or save. Edits count as
    /// unsaved when the current value differs from these.
    /// </summary>
    private string savedScript = "", savedShot = "";
    /// <summary>
    /// Shot targeted by AdjustOverviewShot. RefreshOverview clears it if the shot disappears and
    /// then falls back to the first shot.
    /// </summary>
    private string? overviewShotId;
    /// <summary>
    /// Capabilities from SetGenerationCapabilities. OpenGeneration and PrepareCreation split them
    /// by whether the operation is "script.plan".
    /// </summary>
    private IReadOnlyList<EngineCapability> generationCapabilities = Array.Empty<EngineCapability>();
    /// <summary>
    /// Fingerprint of every editor field, joined with the U+001F unit separator so adjacent values
    /// cannot run together. Null items become empty strings. Character ids are sorted, so picking
    /// the same characters in a different order still matches savedShot. The route is compared by
    /// index, not by tag.
    /// </summary>
    private string CurrentShotText => string.Join("\u001F", new object?[] {
        Visual.Text, Dialogue.Text, VoiceDirection.Text, Duration.Text, Route.SelectedIndex,
        (ShotScene.SelectedItem as ReferenceChoice)?.Id,
        string.Join(",", ShotCharacters.SelectedItems.Cast<ReferenceChoice>().Select(r => r.Id).Order()),
        (ShotVoice.SelectedItem as VoiceProfile)?.Id });
    /// <summary>
    /// False when no shot is loaded, so an empty editor never blocks navigation.
    /// </summary>
    private bool ShotDirty => activeShot is not null && CurrentShotText != savedShot;
    /// <summary>
    /// Shortcut properties for the current list selections. Each yields null when nothing is
    /// selected.
    /// </summary>
    private Project? Project => Projects.SelectedItem as Project;
    private Episode? Episode => Episodes.SelectedItem as Episode;
    private Shot? Shot => Shots.SelectedItem as Shot;
    private Asset? Asset => Assets.SelectedItem as Asset;
    public StudioView(MainWindow host) { InitializeComponent(); this.host = host; }
    /// <summary>
    /// Returns true without asking when both the script and the shot match their snapshots.
    /// Otherwise a Yes answer means the user agrees to lose the edits. It only asks; callers must
    /// call DiscardPendingChanges themselves.
    /// </summary>
    public bool CanLeave() => (Script.Text == savedScript && !ShotDirty) || WpfMessageBox.Show(host, "劇本或分鏡有尚未保存的修改。要捨棄這些修改嗎？", "尚未保存", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    /// <summary>
    /// Checks only the shot editor, not the script. Used by actions that replace shot contents but
    /// leave the script alone.
    /// </summary>
    private bool CanChangeShot() => !ShotDirty || WpfMessageBox.Show(host, "分鏡有尚未保存的修改。要捨棄後繼續嗎？", "尚未保存分鏡", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    /// <summary>
    /// Puts the saved script back into the editor and reloads the shot from the store. LoadShot
    /// also resets savedShot, so both dirty checks read clean afterwards.
    /// </summary>
    public void DiscardPendingChanges() { Script.Text = savedScript; LoadShot(); }
    /// <summary>
    /// Keeps the previously selected project if it still exists, otherwise picks the first one. The
    /// refreshing flag keeps ProjectChanged quiet during the swap. Episodes are reloaded only when
    /// the selected episode no longer belongs to the selected project, so a plain refresh of the
    /// same project keeps its episode list.
    /// </summary>
    public void RefreshProjects() { var selected = Project?.Id; refreshing = true; Projects.ItemsSource = host.Store.ListProjects(); Projects.SelectedItem = Projects.Items.Cast<Project>().FirstOrDefault(p => p.Id == selected) ?? Projects.Items.Cast<Project>().FirstOrDefault(); refreshing = false; activeProject = Project; if (Episode is null || Episode.ProjectId != Project?.Id) RefreshEpisodes(); }
    /// <summary>
    /// When the list has episodes, selecting index 0 leaves loading to the selection-change path.
    /// The direct RefreshEpisode call covers an empty list, where nothing gets selected and the
    /// panels still need clearing.
    /// </summary>
    private void RefreshEpisodes() { Episodes.ItemsSource = Project is null ? Array.Empty<Episode>() : host.Store.ListEpisodes(Project.Id); Episodes.SelectedIndex = 0; if (Episode is null) RefreshEpisode(); }
    /// <summary>
    /// Loads the first revision returned by ListScripts into the editor and records it as
    /// savedScript, so the freshly loaded text counts as unchanged. The overview and output tabs
    /// are enabled only when an episode is selected.
    /// </summary>
    private void RefreshEpisode() { Revisions.ItemsSource = Episode is null ? Array.Empty<ScriptRevision>() : host.Store.ListScripts(Episode.Id); Revisions.SelectedIndex = 0; Script.Text = (Revisions.SelectedItem as ScriptRevision)?.Text ?? ""; savedScript = Script.Text; RefreshShots(); RefreshAssets(); RefreshTaskList(); Tabs.IsEnabled = true; OverviewTab.IsEnabled = OutputTab.IsEnabled = Episode is not null; }
    private void RefreshShots() {
        // The shot id is read before ItemsSource is replaced, because replacing it drops the
        // selection. changingShot stays set while both shot lists are repopulated.
        var id = Shot?.Id; changingShot = true; var shots = Episode is null ? Array.Empty<Shot>() : host.Store.ListShots(Episode.Id);
        // The editor list reselects the same shot or none, while the asset-filter list falls back
        // to the first shot. LoadShot is called directly because ShotChanged was muted during the
        // swap.
        Shots.ItemsSource = shots; Shots.SelectedItem = shots.FirstOrDefault(s => s.Id == id); SelectionShot.ItemsSource = shots; SelectionShot.SelectedItem = shots.FirstOrDefault(s => s.Id == id) ?? shots.FirstOrDefault(); changingShot = false; LoadShot(); RefreshOverview();
        // Uses the same filter rule as RefreshAssets and FilterAssetsByShot: assets of the filter
        // shot when there is one, otherwise all project assets.
        if (Project is not null) Assets.ItemsSource = SelectionShot.SelectedItem is Shot target ? host.Store.ListShotAssets(target.Id) : host.Store.ListAssets(Project.Id);
    }
    private void RefreshAssets() {
        // With no project, the asset list is emptied but the overview is still rebuilt, so stale
        // cards are cleared.
        if (Project is null) { Assets.ItemsSource = Array.Empty<Asset>(); RefreshOverview(); return; }
        Assets.ItemsSource = SelectionShot.SelectedItem is Shot target ? host.Store.ListShotAssets(target.Id) : host.Store.ListAssets(Project.Id);
        RefreshOverview();
    }
    private void RefreshTaskList() => Tasks.ItemsSource = Project is null ? Array.Empty<StudioTask>() : host.Store.ListTasks(Project.Id);
    private void ProjectChanged(object sender, SelectionChangedEventArgs e) {
        if (refreshing) return;
        // On refusal, the previous project is reselected under the refreshing flag, so this
        // handler does not run again for the revert.
        if (!CanLeave()) { refreshing = true; Projects.SelectedItem = activeProject; refreshing = false; return; }
        // Pending edits are dropped first, so the episode reload that follows does not compare
        // against stale snapshots.
        DiscardPendingChanges(); activeProject = Project; RefreshEpisodes();
    }
    private void EpisodeChanged(object sender, SelectionChangedEventArgs e) {
        if (refreshing) return;
        // Same revert pattern as ProjectChanged, using activeEpisode.
        if (!CanLeave()) { refreshing = true; Episodes.SelectedItem = activeEpisode; refreshing = false; return; }
        DiscardPendingChanges(); activeEpisode = Episode; RefreshEpisode();
    }
    private async void NewProject(object sender, RoutedEventArgs e) {
        // Unsaved work is checked before the name prompt. A cancelled prompt returns null and
        // nothing is created.
        if (!CanLeave()) return; var title = TextPrompt.Ask(host, "新增專案", "專案名稱"); if (title is null) return;
        // savedScript is set to the current text so the user is not asked again when the new
        // project is selected, since CanLeave already got consent.
        await host.RunAsync(() => { var p = host.Store.CreateProject(title); savedScript = Script.Text; RefreshProjects(); Projects.SelectedItem = Projects.Items.Cast<Project>().First(x => x.Id == p.Id); return Task.CompletedTask; }, "已建立專案。");
    }
    /// <summary>
    /// Same flow as NewProject, but it needs a selected project and adds the episode to it.
    /// </summary>
    private async void NewEpisode(object sender, RoutedEventArgs e) { if (Project is null || !CanLeave()) return; var title = TextPrompt.Ask(host, "新增集數", "集數名稱"); if (title is null) return; await host.RunAsync(() => { var ep = host.Store.CreateEpisode(Project.Id, title); savedScript = Script.Text; RefreshEpisodes(); Episodes.SelectedItem = Episodes.Items.Cast<Episode>().First(x => x.Id == ep.Id); return Task.CompletedTask; }, "已新增集數。"); }

    private async void DeleteProject(object sender, RoutedEventArgs e) {
        var project = Project; if (project is null) return;
        if (!CanLeave()) return;
        // Archiving moves the project to the recycle area instead of deleting it. Only a Yes
        // answer continues.
        if (WpfMessageBox.Show(host, $"將專案「{project.Title}」及底下所有集數移入回收區？\n劇本、分鏡與素材保留，可從「專案／集數回收區」還原。", "刪除專案", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Media is stopped because the player may still hold a file from the archived project.
        await host.RunAsync(() => { host.Store.ArchiveProject(project.Id); DiscardPendingChanges(); StopMedia(); RefreshProjects(); return Task.CompletedTask; }, "專案已移入回收區，可還原。");
    }
    private async void DeleteEpisode(object sender, RoutedEventArgs e) {
        var episode = Episode; if (episode is null) return;
        if (!CanLeave()) return;
        if (WpfMessageBox.Show(host, $"將集數「{episode.Title}」移入回收區？\n劇本與分鏡保留，專案共用素材不受影響，可隨時還原。", "刪除集數", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await host.RunAsync(() => { host.Store.ArchiveEpisode(episode.Id); DiscardPendingChanges(); StopMedia(); RefreshEpisodes(); return Task.CompletedTask; }, "集數已移入回收區，可還原。");
    }
    private void OpenProjectRecycle(object sender, RoutedEventArgs e) {
        if (!CanLeave()) return;
        DiscardPendingChanges();
        // The recycle dialog is modal. Both lists are reloaded afterwards because a restore can
        // bring back projects or episodes.
        new ProjectRecycleWindow(host).ShowDialog();
        RefreshProjects(); RefreshEpisodes();
    }
    private async void SaveScript(object sender, RoutedEventArgs e) {
        // Only the shot is checked for unsaved edits, because the script edits are exactly what is
        // being saved. EnsureScriptEpisodeAsync may first create a project and episode to hold the
        // script.
        if (host.IsBusy || !CanChangeShot() || !await EnsureScriptEpisodeAsync()) return;
        // Each save adds a new revision. savedScript is updated before RefreshEpisode reloads the
        // editor from the revision list.
        await host.RunAsync(() => { host.Store.SaveScript(Episode!.Id, Script.Text); savedScript = Script.Text; RefreshEpisode(); return Task.CompletedTask; }, "劇本已保存為新版本。");
    }

    /// <summary>
    /// Returns true at once when a project and episode are selected. Otherwise it creates a project
    /// with an episode named "第一集" and saves the pasted text as that episode's first script.
    /// created stays false unless the action reaches its end, so a cancelled name prompt or a
    /// failed store call returns false.
    /// </summary>
    private async Task<bool> EnsureScriptEpisodeAsync() {
        if (Project is not null && Episode is not null) return true;
        if (string.IsNullOrWhiteSpace(Script.Text)) { host.Notice("請先貼上腳本。"); return false; }
        // The text is captured before the modal prompt, so what gets saved is what was pasted when
        // the button was pressed.
        var draft = Script.Text;
        var title = TextPrompt.Ask(host, "為影片命名", "影片名稱");
        if (title is null) return false;
        bool created = false;
        await host.RunAsync(() => {
            var project = host.Store.CreateProject(title);
            var episode = host.Store.CreateEpisode(project.Id, "第一集");
            host.Store.SaveScript(episode.Id, draft);
            // Matching savedScript to the editor keeps the following project selection from
            // prompting about the text that was just saved.
            savedScript = Script.Text;
            RefreshProjects();
            Projects.SelectedItem = Projects.Items.Cast<Project>().First(p => p.Id == project.Id);
            created = true;
            return Task.CompletedTask;
        }, null);
        return created;
    }
    /// <summary>
    /// The old text goes into the editor, but savedScript is left alone. The loaded revision
    /// therefore counts as unsaved until it is saved as a new version.
    /// </summary>
    private void LoadRevision(object sender, RoutedEventArgs e) { if (Revisions.SelectedItem is ScriptRevision r && CanLeave()) { Script.Text = r.Text; host.Notice("已載入歷史劇本；儲存時會建立新版本。"); } }
    private void ShotChanged(object sender, SelectionChangedEventArgs e) {
        if (changingShot) return;
        // The previous shot is reselected under changingShot, so this handler does not prompt a
        // second time.
        if (!CanChangeShot()) { changingShot = true; Shots.SelectedItem = activeShot; changingShot = false; return; }
        LoadShot();
    }
    private void LoadShot() {
        // Voice direction is kept apart from the shot record and read from the store by shot id.
        activeShot = Shot; VoiceDirection.Text = Shot is null ? "" : host.Store.GetVoiceDirection(Shot.Id);
        // With no shot, the duration field shows 4000 ms, the same default NewShot uses.
        Visual.Text = Shot?.Visual ?? ""; Dialogue.Text = Shot?.Dialogue ?? ""; Duration.Text = (Shot?.DurationMs ?? 4000).ToString();
        // The route item is matched by its Tag, defaulting to "still_motion". If no tag matches,
        // the selection becomes null.
        Route.SelectedItem = Route.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == (Shot?.Route ?? "still_motion"));
        LoadReferences();
        // The snapshot is taken only after the reference pickers are filled, because
        // CurrentShotText includes them. This makes a freshly loaded shot read as clean.
        savedShot = CurrentShotText;
        if (Shot is null) { SelectionSummary.Text = "選擇鏡頭以修改；每次保存建立新版本。"; return; }
        var selected = host.Store.ListSelections(Shot.Id);
        // Lists each chosen stage and asset id. It adds a warning when any selection belongs to a
        // revision other than the shot's current one.
        SelectionSummary.Text = "已選用素材：" + string.Join("、", selected.Select(s => s.Stage + " / " + s.AssetId)) + (selected.Any(s => s.RevisionId != Shot.RevisionId) ? "\n注意：選用素材來自舊版分鏡。請重新檢查並選用，輸出不會自動套用過期版本。" : "");
    }
    private void LoadReferences() {
        // Without a project there are no references to offer, so all three pickers are cleared.
        if (Project is null) { ShotScene.ItemsSource = null; ShotCharacters.ItemsSource = null; ShotVoice.ItemsSource = null; return; }
        // Each option shows the reference name and its revision, for example "Hero · v3".
        List<ReferenceChoice> Choices(string kind) => host.Store.ListReferences(Project.Id, kind).Select(r => new ReferenceChoice(r.Id, $"{r.Name} · v{r.Revision}")).ToList();
        var scenes = Choices("scene"); string? oldScene = Shot?.SceneRevisionId;
        // A saved scene revision missing from the current list is added back as a placeholder.
        // Without it the picker would show null, and a save (ReplaceReferences is true) would
        // erase the link.
        if (oldScene is not null && scenes.All(r => r.Id != oldScene)) scenes.Add(new(oldScene, "已保存的歷史場景版本（保留）"));
        ShotScene.ItemsSource = scenes; ShotScene.SelectedItem = scenes.FirstOrDefault(r => r.Id == Shot?.SceneRevisionId);
        // Saved character revisions that are no longer listed are kept in the same way, so saving
        // does not silently drop them.
        var characters = Choices("character"); foreach (var id in Shot?.CharacterRevisionIds ?? Array.Empty<string>()) if (characters.All(r => r.Id != id)) characters.Add(new(id, "已保存的歷史角色版本（保留）"));
        ShotCharacters.ItemsSource = characters; foreach (var r in characters.Where(r => (Shot?.CharacterRevisionIds ?? Array.Empty<string>()).Contains(r.Id))) ShotCharacters.SelectedItems.Add(r);
        // An unknown or null VoiceProfileId leaves the voice picker empty.
        var voices = host.Store.ListVoices(Project.Id); ShotVoice.ItemsSource = voices; ShotVoice.SelectedItem = voices.FirstOrDefault(v => v.Id == Shot?.VoiceProfileId);
    }
    /// <summary>
    /// Only clears the pickers. The shot becomes dirty and the change is stored on the next save.
    /// </summary>
    private void ClearReferences(object sender, RoutedEventArgs e) { ShotScene.SelectedItem = null; ShotCharacters.SelectedItems.Clear(); ShotVoice.SelectedItem = null; }
    private ShotInput ShotValues() {
        var visual = Visual.Text; var dialogue = Dialogue.Text;
        // Only whole numbers pass. For example "4.5" or an empty field throws, and SaveShot runs
        // this inside RunAsync.
        if (!int.TryParse(Duration.Text, out var duration)) throw new InvalidOperationException("鏡頭時長必須是整數毫秒。");
        var route = (Route.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "still_motion";
        var scene = (ShotScene.SelectedItem as ReferenceChoice)?.Id;
        var chars = ShotCharacters.SelectedItems.Cast<ReferenceChoice>().Select(r => r.Id).ToArray();
        var voice = (ShotVoice.SelectedItem as VoiceProfile)?.Id;
        // ReplaceReferences is always true here, so saving writes the scene, character and voice
        // choices even when they are null.
        return new ShotInput(visual, dialogue, duration, route, scene, chars, voice, ReplaceReferences: true);
    }
    /// <summary>
    /// The unsaved check runs inside the action, after the episode check. The new shot gets
    /// placeholder text "新鏡頭", 4000 ms and the still_motion route, and is then selected.
    /// </summary>
    private async void NewShot(object sender, RoutedEventArgs e) { await host.RunAsync(() => { if (Episode is null) throw new InvalidOperationException("請先選擇集數。"); if (!CanChangeShot()) return Task.CompletedTask; var s = host.Store.AddShot(Episode.Id, new ShotInput("新鏡頭", "", 4000, "still_motion")); RefreshShots(); Shots.SelectedItem = Shots.Items.Cast<Shot>().First(x => x.Id == s.Id); return Task.CompletedTask; }, null); }
    /// <summary>
    /// The shot revision and the voice direction are written separately. savedShot is updated
    /// before RefreshShots reloads the editor from the stored shot.
    /// </summary>
    private async void SaveShot(object sender, RoutedEventArgs e) => await host.RunAsync(() => { if (Shot is null) throw new InvalidOperationException("請先選擇鏡頭。"); host.Store.ReviseShot(Shot.Id, ShotValues()); host.Store.SaveVoiceDirection(Shot.Id, VoiceDirection.Text); savedShot = CurrentShotText; RefreshShots(); return Task.CompletedTask; }, "分鏡已保存新版本，舊素材保留。");
    private async void DuplicateShot(object sender, RoutedEventArgs e) => await ChangeShot(s => host.Store.DuplicateShot(s.Id));
    private async void MoveShotUp(object sender, RoutedEventArgs e) => await ChangeShot(s => host.Store.ReorderShot(s.Id, -1));
    private async void MoveShotDown(object sender, RoutedEventArgs e) => await ChangeShot(s => host.Store.ReorderShot(s.Id, 1));
    private async void ArchiveShot(object sender, RoutedEventArgs e) { if (Shot is null || System.Windows.MessageBox.Show(host, "封存這個鏡頭？素材與歷史版本保留，成片不再包含此鏡頭。", "封存鏡頭", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; await ChangeShot(s => host.Store.ArchiveShot(s.Id)); }
    /// <summary>
    /// Shared path for duplicate, reorder and archive. Once the user agrees to drop edits,
    /// savedShot is set to the current editor state so nothing reads as dirty, and RefreshShots
    /// then reloads the editor from the store.
    /// </summary>
    private Task ChangeShot(Action<Shot> action) => host.RunAsync(() => { if (Shot is null) throw new InvalidOperationException("請先選擇鏡頭。"); if (!CanChangeShot()) return Task.CompletedTask; action(Shot); savedShot = CurrentShotText; RefreshShots(); return Task.CompletedTask; }, null);
    /// <summary>
    /// The whole JSON file is read with the window's lifetime token and handed to the store, which
    /// replaces the shot list from it.
    /// </summary>
    private async void ImportStoryboard(object sender, RoutedEventArgs e) { if (Episode is null || !CanChangeShot()) return; var picker = new OpenFileDialog { Filter = "分鏡 JSON|*.json" }; if (picker.ShowDialog(host) != true) return; await host.RunAsync(async () => { var text = await File.ReadAllTextAsync(picker.FileName, host.Lifetime.Token); host.Store.ImportStoryboard(Episode.Id, text); RefreshShots(); }, "分鏡已匯入。"); }
    private async void ExportStoryboard(object sender, RoutedEventArgs e) { if (Episode is null) return; var picker = new SaveFileDialog { Filter = "分鏡 JSON|*.json", FileName = "storyboard.json" }; if (picker.ShowDialog(host) != true) return; await host.RunAsync(() => { host.Store.ExportStoryboard(Episode.Id, picker.FileName); return Task.CompletedTask; }, "分鏡已匯出。"); }
    /// <summary>
    /// projectId is captured so a selection change during the awaits cannot send later files to
    /// another project. Each file is imported on the thread pool, and cancellation is checked
    /// between files.
    /// </summary>
    private async void ImportAsset(object sender, RoutedEventArgs e) { if (Project is null) return; var picker = new OpenFileDialog { Filter = "圖片與影音|*.png;*.jpg;*.jpeg;*.webp;*.mp4;*.mov;*.wav;*.mp3;*.m4a|所有檔案|*.*", Multiselect = true }; if (picker.ShowDialog(host) != true) return; var projectId = Project.Id; await host.RunAsync(async () => { foreach (var file in picker.FileNames) { host.Lifetime.Token.ThrowIfCancellationRequested(); await Task.Run(() => host.Store.ImportAsset(projectId, file), host.Lifetime.Token); } RefreshAssets(); }, "素材已複製到專案；請預覽後核可。"); }
    private async void ApproveAsset(object sender, RoutedEventArgs e) => await SetApproval(true);
    private async void RejectAsset(object sender, RoutedEventArgs e) => await SetApproval(false);
    /// <summary>
    /// The approval flag is written and the asset list is reloaded so the new state shows.
    /// </summary>
    private Task SetApproval(bool approved) => host.RunAsync(() => { if (Asset is null) throw new InvalidOperationException("請先選擇素材。"); host.Store.ApproveAsset(Asset.Id, approved); RefreshAssets(); return Task.CompletedTask; }, null);
    /// <summary>
    /// The asset kind must match the chosen stage tag. Selecting an asset also approves it, and the
    /// editor is reloaded so its selection summary updates, so unsaved shot edits are confirmed first.
    /// </summary>
    private async void SelectAsset(object sender, RoutedEventArgs e) => await host.RunAsync(() => { if (Asset is null || SelectionShot.SelectedItem is not Shot shot) throw new InvalidOperationException("請選擇素材和鏡頭。"); if (Asset.Kind != ((ComboBoxItem)Stage.SelectedItem).Tag!.ToString()) throw new InvalidOperationException("素材類型與選用用途不同，請選擇正確的圖片、影片或配音。"); if (!CanChangeShot()) return Task.CompletedTask; host.Store.ApproveAsset(Asset.Id, true); host.Store.SelectAsset(shot.Id, ((ComboBoxItem)Stage.SelectedItem).Tag!.ToString()!, Asset.Id); RefreshAssets(); LoadShot(); host.Notice("已核可並選用素材；回到製作總覽可繼續下一個鏡頭。"); return Task.CompletedTask; }, null);
    private async void ExportAsset(object sender, RoutedEventArgs e) {
        // The asset is verified before the dialog opens, and a failed check is shown as an action's
        // error. The dialog asks before an existing file is replaced, so the copy may overwrite it.
        if (Asset is null) return; var verified = false; await host.RunAsync(() => { host.Store.VerifyAsset(Asset); verified = true; return Task.CompletedTask; });
        // The path is captured before the dialog opens, so a selection change while the dialog is
        // open does not change which file is copied.
        if (!verified) return; var source = Asset.Path; var picker = new SaveFileDialog { FileName = Path.GetFileName(source) };
        if (picker.ShowDialog(host) != true) return; await host.RunAsync(() => { File.Copy(source, picker.FileName, true); return Task.CompletedTask; }, "素材已匯出。");
    }
    /// <summary>
    /// Stage is preset from the asset kind: image maps to 0, video to 1, anything else to 2. Images
    /// use OnLoad caching and Freeze, so the file is read fully at load and the preview is not tied
    /// to the file afterwards. Other kinds go to the media player. Verification or decoding errors
    /// become a notice instead of an exception.
    /// </summary>
    private void AssetChanged(object sender, SelectionChangedEventArgs e) { StopMedia(); ImagePreview.Source = null; MaskButton.IsEnabled = Asset?.Kind == "image"; if (Asset is not null) Stage.SelectedIndex = Asset.Kind == "image" ? 0 : Asset.Kind == "video" ? 1 : 2; if (Asset is null) return; try { host.Store.VerifyAsset(Asset); if (Asset.Kind == "image") { var bitmap = new System.Windows.Media.Imaging.BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(Asset.Path); bitmap.EndInit(); bitmap.Freeze(); ImagePreview.Source = bitmap; } else Media.Source = new Uri(Asset.Path); } catch (Exception ex) { host.Notice("無法預覽此格式：" + ex.Message); } }
    /// <summary>
    /// The library window can change references, so the shot pickers and overview cards are
    /// reloaded when it closes.
    /// </summary>
    private void EditLibrary(object sender, RoutedEventArgs e) { if (Project is null) { host.Notice("請先選擇作品。"); return; } if (!CanChangeShot()) return; new LibraryWindow(host, Project).ShowDialog(); LoadShot(); RefreshOverview(); }
    private async void EditMask(object sender, RoutedEventArgs e) {
        var source = Asset; if (source is null || source.Kind != "image") return;
        try {
            host.Store.VerifyAsset(source);
            var editor = new MaskWindow(host, source.Path); if (editor.ShowDialog() != true) return;
            // A Guid-based name avoids clashing with other mask files in the temp folder. The
            // finally block deletes the temp file whether or not the import works.
            var temporary = Path.Combine(Path.GetTempPath(), "MiriLix-mask-" + Guid.NewGuid().ToString("N") + ".png");
            try {
                editor.SaveMask(temporary);
                await host.RunAsync(() => { host.Store.ImportAsset(source.ProjectId, temporary); RefreshAssets(); return Task.CompletedTask; }, "遮罩已保存為獨立 PNG 素材，原圖保留；尚未執行 AI 重繪。");
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        } catch (Exception ex) { host.Notice("無法建立遮罩：" + ex.Message); }
    }
    /// <summary>
    /// Enables buttons based on which available operations exist. Planning and preparing need
    /// "script.plan". Per-shot generation needs any other operation. The overview button needs
    /// image generate or compose. FixAi is shown only when preparing is impossible.
    /// </summary>
    public void SetGenerationCapabilities(IReadOnlyList<EngineCapability> capabilities) {
        generationCapabilities = capabilities;
        PlanButton.IsEnabled = generationCapabilities.Any(c => c.Available && c.Operation == "script.plan");
        PrepareButton.IsEnabled = PlanButton.IsEnabled;
        GenerateShotButton.IsEnabled = generationCapabilities.Any(c => c.Available && c.Operation != "script.plan");
        OverviewGenerateButton.IsEnabled = generationCapabilities.Any(c => c.Available && (c.Operation == "image.generate" || c.Operation == "image.compose"));
        FixAiButton.Visibility = PrepareButton.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        AiStatus.Text = PrepareButton.IsEnabled
            ? "下一步會自動保存腳本，整理角色、場景與分鏡；雲端使用會先確認傳送與費用。"
            : "請先設定可用的 AI，才能自動準備分鏡。你仍可輸入並儲存腳本。";
    }
    /// <summary>
    /// Builds one card per shot from the store on every call. It runs after most shot and asset
    /// changes and during batch generation.
    /// </summary>
    private void RefreshOverview() {
        var shots = Episode is null ? Array.Empty<Shot>() : host.Store.ListShots(Episode.Id);
        var accent = (Brush)FindResource("Accent");
        // Looks up each reference revision by id to show its display name.
        string ReferenceName(string id) => host.Store.GetReferenceRevision(id).Name;
        var cards = shots.Select(s => {
            var referenceNames = (s.CharacterRevisionIds ?? Array.Empty<string>()).Select(ReferenceName).ToList();
            if (s.SceneRevisionId is not null) referenceNames.Add(ReferenceName(s.SceneRevisionId));
            var selections = host.Store.ListSelections(s.Id);
            // Only selections for the shot's current revision count, mapped to one asset id per
            // stage.
            var selectedByStage = selections.Where(v => v.RevisionId == s.RevisionId).ToDictionary(v => v.Stage, v => v.AssetId);
            var candidates = host.Store.ListShotAssets(s.Id, "image"); var selectedId = selectedByStage.GetValueOrDefault("image");
            // The chosen image may not be in the shot's own asset list, so the project's full
            // asset list is searched as a fallback.
            var displayedCandidate = candidates.FirstOrDefault(a => a.Id == selectedId) ?? (selectedId is null ? null : host.Store.ListAssets(Project!.Id).FirstOrDefault(a => a.Id == selectedId));
            // Candidate thumbnails are decoded 56 px wide. The chosen one gets the Accent border,
            // and the others a transparent one.
            var imageCandidates = candidates.Select(a => new OverviewCandidate(s.Id, a.Id, LoadThumb(a.Path, 56), a.Id == selectedId, a.Id == selectedId ? accent : System.Windows.Media.Brushes.Transparent)).ToArray();
            var state = string.Join("\u3000", new[] {
                selectedByStage.ContainsKey("image") ? $"圖片 {candidates.Count} 份候選" : "待圖片",
                selectedByStage.ContainsKey("video") ? "已選影片" : "待影片",
                string.IsNullOrWhiteSpace(s.Dialogue) ? "無台詞" : selectedByStage.ContainsKey("audio") ? "已選配音" : "待配音"
            });
            // Flags shots that still have selections from earlier revisions.
            if (selections.Any(v => v.RevisionId != s.RevisionId)) state += "（含舊版待確認）";
            if (referenceNames.Count > 0) state += "\u3000" + string.Join("／", referenceNames);
            var selectedImage = displayedCandidate is null ? null : LoadThumb(displayedCandidate.Path, 240);
            var dialogue = string.IsNullOrWhiteSpace(s.Dialogue) ? "（無台詞）" : "台詞／字幕：" + s.Dialogue;
            // The title shows seconds to one decimal. For example, shot 3 at 4000 ms becomes "鏡 3
            // · 4.0 秒".
            return new OverviewCard(
                s.Id,
                $"鏡 {s.Number} · {s.DurationMs / 1000.0:N1} 秒",
                s.Visual,
                dialogue,
                state,
                selectedImage,
                imageCandidates,
                selectedImage is null ? Visibility.Collapsed : Visibility.Visible,
                selectedImage is null ? Visibility.Visible : Visibility.Collapsed);
        }).ToArray();
        OverviewCards.ItemsSource = cards;
        // A focused shot that no longer exists is cleared, and then the first shot, if any,
        // becomes the focus.
        if (overviewShotId is not null && shots.All(s => s.Id != overviewShotId)) overviewShotId = null;
        overviewShotId ??= shots.FirstOrDefault()?.Id;
        // Durations are summed as long so a large total cannot overflow int. For example, three
        // 4000 ms shots give "3 鏡 · 預計 12.0 秒".
        PreparationSummary.Text = shots.Count == 0 ? "尚未準備：到「1 · 腳本」貼上故事，按「下一步：準備分鏡」。"
            : $"{shots.Count} 鏡 · 預計 {shots.Sum(s => (long)s.DurationMs) / 1000.0:N1} 秒"
                + " · 已有圖的鏡頭會跳過整批生圖。";
    }
    /// <summary>
    /// Decodes at the requested pixel width to save memory. Any load failure returns null, and the
    /// card then shows its placeholder.
    /// </summary>
    private static System.Windows.Media.ImageSource? LoadThumb(string path, int width) { try { var b = new System.Windows.Media.Imaging.BitmapImage(); b.BeginInit(); b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; b.DecodePixelWidth = width; b.UriSource = new Uri(path); b.EndInit(); b.Freeze(); return b; } catch { return null; } }
    private void ToggleDetails(object sender, RoutedEventArgs e) {
        // The handler can run while the XAML is still loading, before the named tabs exist.
        if (ShotTab is null || AssetTab is null || OverviewTab is null) return;
        var detailed = DetailedSteps.IsChecked == true;
        // Hiding the selected tab would leave a collapsed page open, so the view moves to the
        // overview first.
        if (!detailed && (ReferenceEquals(Tabs.SelectedItem, ShotTab) || ReferenceEquals(Tabs.SelectedItem, AssetTab))) Tabs.SelectedItem = OverviewTab;
        ShotTab.Visibility = AssetTab.Visibility = detailed ? Visibility.Visible : Visibility.Collapsed;
    }
    private sealed record ReferenceChoice(string Id, string Name);
    public sealed record OverviewCandidate(string ShotId, string AssetId, System.Windows.Media.ImageSource? Image, bool Selected, System.Windows.Media.Brush Border);
    public sealed record OverviewCard(string Id, string Title, string Visual, string Dialogue, string Status, System.Windows.Media.ImageSource? SelectedImage, IReadOnlyList<OverviewCandidate> ImageCandidates, Visibility ImageVisibility, Visibility PlaceholderVisibility);
    /// <summary>
    /// Returns true only when the user accepted losing edits and the shot is in the list.
    /// Discarding first keeps ShotChanged from asking again when the selection moves.
    /// </summary>
    private bool FocusShot(string shotId) {
        if (!CanLeave()) return false;
        DiscardPendingChanges();
        overviewShotId = shotId;
        Shots.SelectedItem = Shots.Items.Cast<Shot>().FirstOrDefault(s => s.Id == shotId);
        return Shot?.Id == shotId;
    }
    private void AdjustOverviewShot(object sender, RoutedEventArgs e) {
        // Without a focused shot, the first card is used. With no cards at all, only a notice is
        // shown.
        if ((overviewShotId ?? OverviewCards.Items.Cast<OverviewCard>().FirstOrDefault()?.Id) is not { } shotId) { host.Notice("請先準備分鏡。"); return; }
        AdjustShot(shotId);
    }
    private void AdjustShotFromCard(object sender, RoutedEventArgs e) {
        if (sender is Button { Tag: string shotId }) AdjustShot(shotId);
    }
    private void AdjustShot(string shotId) {
        if (!FocusShot(shotId)) return;
        // Turning on detailed steps makes the shot tab visible before it is selected.
        DetailedSteps.IsChecked = true;
        Tabs.SelectedItem = ShotTab;
    }
    private async void PickShotCandidate(object sender, RoutedEventArgs e) {
        // Each candidate button carries its OverviewCandidate record in Tag.
        if (sender is not Button { Tag: OverviewCandidate candidate }) return;
        await host.RunAsync(() => {
            host.Store.AssignAssetToShot(candidate.ShotId, candidate.AssetId);
            RefreshOverview();
            RefreshAssets();
            return Task.CompletedTask;
        }, "已改選此鏡素材。舊候選保留，可再點回來。");
    }

    private async void GenerateAllShotImages(object sender, RoutedEventArgs e) {
        if (Project is null || Episode is null) {
            host.Notice("請先準備分鏡。");
            return;
        }
        // A shot counts as missing when none of its image selections belongs to its current
        // revision, so shots whose images came from an old revision are generated again.
        var missing = host.Store.ListShots(Episode.Id)
            .Where(s => !host.Store.ListSelections(s.Id).Any(v => v.Stage == "image" && v.RevisionId == s.RevisionId))
            .ToArray();
        if (missing.Length == 0) {
            host.Notice("全部鏡頭已有選用圖片。要換圖請按該鏡「重產此鏡圖片」。");
            return;
        }
        await GenerateShotImagesAsync(missing, skipExisting: true);
    }

    private async void RegenerateShotImage(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: string shotId }) return;
        if (Episode is null) return;
        var shot = host.Store.ListShots(Episode.Id).FirstOrDefault(s => s.Id == shotId);
        if (shot is null) return;
        // A single-item list with skipExisting false, so the shot is regenerated even though it
        // already has an image.
        await GenerateShotImagesAsync([shot], skipExisting: false);
    }

    private async Task GenerateShotImagesAsync(IReadOnlyList<Shot> shots, bool skipExisting) {
        if (Project is null || Episode is null || shots.Count == 0) return;
        if (host.IsBusy) { host.Notice("請等待目前任務完成。"); return; }
        // The batch is built from host.Store and the stored shots, not from the editors, so
        // unsaved text would not be used.
        if (Script.Text != savedScript || ShotDirty) { host.Notice("請先保存劇本與分鏡修改，再開始生成。"); return; }
        var projectId = Project.Id;
        var episodeId = Episode.Id;
        // The window title differs between batch and single-shot runs. Its token is passed to the
        // batch, and the finally block closes it.
        var progress = new WorkProgressWindow(host, skipExisting ? "為鏡頭產生圖片" : "重產此鏡圖片");
        progress.Show();
        try {
            await host.RunAsync(async () => {
                progress.Report("正在準備要送出的內容…");
                var requests = await ShotImageBatch.BuildAsync(host.Store, host.Generation, projectId, episodeId, shots, progress.Token);
                var ready = requests.Where(item => item.Ready).ToArray();
                // When no request is ready, the run stops with each request's problem listed.
                if (ready.Length == 0) throw new StudioException("PIPELINE_STEP_BLOCKED", string.Join("\n", requests.Select(item => item.Problem)));
                // The profile of the first ready request decides whether cloud consent is needed.
                // The dialog lists the consent item of every ready request, and declining cancels
                // the whole run.
                if (CloudProfiles.IsCloud(ready[0].Request.ProfileId)) {
                    var prepared = host.Generation!.PrepareCloud(ready[0].Request);
                    var (provider, operation) = CloudProfiles.Parse(prepared.ProfileId);
                    if (!CloudConsentDialog.Ask(progress, new CloudBatch(provider, operation, prepared.ProfileFingerprint ?? "", "shot_images", ready.Select(item => item.ConsentItem).ToArray())))
                        throw new OperationCanceledException();
                }
                // The Progress instance is created on the UI thread, so its callback runs there
                // and can rebuild the overview cards as each message arrives.
                var outcome = await ShotImageBatch.RunAsync(host.Store, host.Generation!, requests,
                    new Progress<string>(message => {
                        progress.Report(message);
                        RefreshOverview();
                    }), progress.Token);
                RefreshShots();
                RefreshAssets();
                RefreshTaskList();
                // Lists are refreshed before partial failures are raised, so images that did
                // succeed are already shown next to the error and the count of generated shots.
                if (outcome.Problems.Count > 0)
                    throw new StudioException("PIPELINE_STEP_BLOCKED", $"完成 {outcome.Generated} 鏡。\n" + string.Join("\n", outcome.Problems));
            }, shots.Count == 1
                ? "已重產並選用此鏡新圖。不滿意可點該鏡其他候選。"
                : "已為鏡頭產生並選用圖片。不滿意可在該鏡點選其他候選或重產。");
        } finally {
            progress.Close();
        }
    }

    private void ShowAssets(object sender, RoutedEventArgs e) {
        DetailedSteps.IsChecked = true;
        Tabs.SelectedItem = AssetTab;
    }

    /// <summary>
    /// Tasks opens the output tab and needs no detailed toggle. The other two first make the hidden
    /// tabs visible.
    /// </summary>
    public void RevealDetailedSteps(ErrorDestination destination) {
        switch (destination) {
            case ErrorDestination.Assets:
                DetailedSteps.IsChecked = true;
                Tabs.SelectedItem = AssetTab;
                break;
            case ErrorDestination.Shots:
                DetailedSteps.IsChecked = true;
                Tabs.SelectedItem = ShotTab;
                break;
            case ErrorDestination.Tasks:
                Tabs.SelectedItem = OutputTab;
                RefreshTaskList();
                break;
        }
    }

    private void FixAi(object sender, RoutedEventArgs e) => host.OpenSetup();
    private void BackToCreate(object sender, RoutedEventArgs e) => host.OpenCreate(false);
    private void ShowOutput(object sender, RoutedEventArgs e) => Tabs.SelectedItem = OutputTab;
    /// <summary>
    /// Creates a project with an empty "第一集" episode and switches to the script tab, where the
    /// script is pasted next.
    /// </summary>
    private async void NewFilm(object sender, RoutedEventArgs e) {
        if (!CanLeave()) return;
        var title = TextPrompt.Ask(host, "開始新影片", "影片名稱");
        if (title is null) return;
        await host.RunAsync(() => {
            // Dropping edits first keeps the following project selection from prompting again.
            DiscardPendingChanges();
            var project = host.Store.CreateProject(title);
            host.Store.CreateEpisode(project.Id, "第一集");
            RefreshProjects();
            Projects.SelectedItem = Projects.Items.Cast<Project>().First(p => p.Id == project.Id);
            Tabs.SelectedItem = ScriptTab;
            return Task.CompletedTask;
        }, "已建立影片，貼上腳本即可自動準備。");
    }
    /// <summary>
    /// RefreshEpisode is called after the selection so the chosen episode's data is loaded, then
    /// the overview is shown.
    /// </summary>
    private void SelectPreparedEpisode(string id) {
        DiscardPendingChanges(); RefreshEpisodes();
        Episodes.SelectedItem = Episodes.Items.Cast<Episode>().FirstOrDefault(e => e.Id == id);
        RefreshEpisode(); Tabs.SelectedItem = OverviewTab;
    }
    private async void PrepareCreation(object sender, RoutedEventArgs e) {
        // If no project exists yet, this may create one and save the script as the first revision.
        if (host.IsBusy || !CanChangeShot() || !await EnsureScriptEpisodeAsync()) return;
        if (string.IsNullOrWhiteSpace(Script.Text)) { host.Notice("請先貼上腳本。"); return; }
        await host.RunAsync(() => {
            if (Script.Text != savedScript) { host.Store.SaveScript(Episode!.Id, Script.Text); savedScript = Script.Text; }
            return Task.CompletedTask;
        }, null);
        // If the save above did not happen, savedScript still differs and the window is not opened
        // with an unsaved script.
        if (Script.Text != savedScript) return;
        // Opens in prepare mode: no shot, only "script.plan" capabilities, and the final flag set
        // to true.
        var window = new GenerationWindow(host, host.Generation, Project!, Episode!, null, Script.Text,
            generationCapabilities.Where(c => c.Operation == "script.plan").ToArray(), true);
        window.ShowDialog();
        // Set when the window produced a prepared episode, which is then selected and shown in the
        // overview.
        if (window.PreparedEpisodeId is { } episodeId) SelectPreparedEpisode(episodeId);
        RefreshTaskList();
    }
    private async void RecoverPreparation(object sender, RoutedEventArgs e) {
        if (Tasks.SelectedItem is not StudioTask task || !CanLeave()) return;
        await host.RunAsync(() => {
            // Rebuilds the episode from a stored preparation result by task id and selects it.
            var episode = host.Store.RestorePreparationResult(task.Id);
            SelectPreparedEpisode(episode.Id);
            return Task.CompletedTask;
        }, "已取回自動準備資料，沒有重新呼叫 AI。");
    }
    private void GeneratePlan(object sender, RoutedEventArgs e) => OpenGeneration(plan: true);
    private void GenerateShot(object sender, RoutedEventArgs e) => OpenGeneration(plan: false);
    /// <summary>
    /// Plan mode needs only a project and episode. Shot mode also needs a selected shot and gets
    /// every capability except "script.plan".
    /// </summary>
    private void OpenGeneration(bool plan) {
        if (Project is null || Episode is null || (!plan && Shot is null)) { host.Notice("請先選擇作品、集數及鏡頭。"); return; }
        if (host.IsBusy) { host.Notice("請等待目前任務完成。"); return; }
        if (Script.Text != savedScript || ShotDirty) { host.Notice("請先保存劇本與分鏡修改，再開始生成。"); return; }
        var window = new GenerationWindow(host, host.Generation, Project, Episode, plan ? null : Shot, Script.Text,
            generationCapabilities.Where(c => plan ? c.Operation == "script.plan" : c.Operation != "script.plan").ToArray(), false);
        // Lists are refreshed after the dialog whatever the result, since generation may have
        // added assets or tasks.
        window.ShowDialog(); RefreshShots(); RefreshAssets(); RefreshTaskList();
        if (window.AppliedSelection) {
            Tabs.SelectedItem = OverviewTab;
            host.Notice("已選用到該鏡頭。可在總覽對照或點該鏡其他候選。");
        }
    }
    public void UpdateCapabilities() {
        // Rendering needs both FFmpeg and the media probe. Titles and subtitles need a font.
        RenderButton.IsEnabled = host.FfmpegPath is not null && host.Store.MediaProbePath is not null;
        TextRenderOptions.IsEnabled = host.FontPath is not null;
        RenderStatus.Text = host.FfmpegPath is null ? "請先準備影音元件；可信 FFmpeg 尚未安裝，輸出不可用。" : "影音元件已就緒。";
    }
    /// <summary>
    /// Clearing Source after stopping detaches the current file from the player.
    /// </summary>
    public void StopMedia() { Media.Stop(); Media.Source = null; }
    /// <summary>
    /// Source is reset before playing, so the selected asset plays even after StopMedia cleared it.
    /// </summary>
    private void PlayMedia(object sender, RoutedEventArgs e) { if (Asset is not null && Asset.Kind != "image") { Media.Source = new Uri(Asset.Path); Media.Play(); } }
    private void StopMediaClick(object sender, RoutedEventArgs e) => Media.Stop();
    private void MediaFailed(object sender, ExceptionRoutedEventArgs e) => host.Notice("Windows 無法播放此媒體格式：" + e.ErrorException.Message);
    private void RefreshTasks(object sender, RoutedEventArgs e) => RefreshTaskList();

    private void CancelTask(object sender, RoutedEventArgs e) {
        try {
            if (Tasks.SelectedItem is not StudioTask task) throw new InvalidOperationException("請先選擇任務。");
            host.Store.RequestCancel(task.Id);
            RefreshTaskList();
            // Only a request is stored. The task's state changes once its process stops.
            host.Notice("已提交取消請求；狀態將在程序停止後確認。");
        } catch (Exception ex) { host.Notice(ex.Message); }
    }
    private async void ResumeTask(object sender, RoutedEventArgs e) => await ContinueTask(retry: false);
    private async void RetryTask(object sender, RoutedEventArgs e) => await ContinueTask(retry: true);
    /// <summary>
    /// Render tasks are sent to the render button. Other tasks are either retried or resumed from
    /// the queue with the lifetime token. The finally block reloads tasks and assets even when the
    /// run fails.
    /// </summary>
    private async Task ContinueTask(bool retry) {
        if (Tasks.SelectedItem is not StudioTask task) { host.Notice("請先選擇任務。"); return; }
        if (task.Operation == "render.ffmpeg") { host.Notice("影片輸出請使用下方輸出按鈕，建立新的成片檔案。"); return; }
        void Progress(EngineProgress p) => host.Notice(p.Message);
        await host.RunAsync(async () => {
            try {
                var progress = new Progress<EngineProgress>(Progress);
                var result = retry ? await host.Generation.RetryAsync(task.Id, progress, host.Lifetime.Token)
                    : await host.Generation.ResumeQueuedAsync(task.Id, progress, host.Lifetime.Token);
                // A recovered storyboard is offered for import only when an episode is selected
                // and the user agrees.
                if (result.StoryboardPath is not null && Episode is not null && WpfMessageBox.Show(host, "已恢復分鏡結果，要匯入原任務所屬集數嗎？", "匯入分鏡", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                    // The original request is read from the task input, so the import goes to the
                    // task's own episode, not the one on screen.
                    var request = JsonSerializer.Deserialize<GenerationRequest>(host.Store.GetTaskInput(task.Id))!;
                    // Prepare tasks apply the whole preparation and select the episode it returns.
                    // Others import the storyboard into the request's episode.
                    if (request.Parameters["prepare"]?.GetValue<bool>() == true)
                        SelectPreparedEpisode(host.Store.ApplyPreparation(result.TaskId, await File.ReadAllTextAsync(result.StoryboardPath, host.Lifetime.Token)).Id);
                    else { host.Store.ImportStoryboard(request.EpisodeId, await File.ReadAllTextAsync(result.StoryboardPath, host.Lifetime.Token)); RefreshShots(); }
                }
            } finally { RefreshTaskList(); RefreshAssets(); }
        }, "任務已完成，請檢查候選素材。");
    }
    /// <summary>
    /// The asset record is archived and its file is kept.
    /// </summary>
    private async void ArchiveAsset(object sender, RoutedEventArgs e) => await host.RunAsync(() => { if (Asset is null) throw new InvalidOperationException("請選擇素材。"); host.Store.ArchiveAsset(Asset.Id); RefreshAssets(); return Task.CompletedTask; }, "素材已移入回收區，檔案保留。");
    /// <summary>
    /// Assets are reloaded after the recycle window, since items may have been restored.
    /// </summary>
    private void OpenRecycle(object sender, RoutedEventArgs e) { if (Project is null) return; new RecycleWindow(host, Project).ShowDialog(); RefreshAssets(); }
    private async void Render(object sender, RoutedEventArgs e) {
        if (Episode is null) return;
        if (host.FfmpegPath is null) { host.Notice("尚未準備 FFmpeg。請到環境與安裝完成缺件檢查。"); return; }
        var picker = new SaveFileDialog { Filter = "MP4 影片|*.mp4", FileName = "film.mp4" };
        bool chosen;
        // Dialog failures are caught, and the status line, a notice and a message box all report
        // them.
        try { chosen = picker.ShowDialog(host) == true; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) {
            RenderStatus.Text = "輸出未完成：無法開啟存檔視窗。";
            host.Notice("無法開啟存檔視窗，請再試一次。");
            WpfMessageBox.Show(host, "無法開啟存檔視窗，請再試一次。", "操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!chosen) { RenderStatus.Text = "輸出未完成：請選擇輸出位置。"; return; }
        // The id is captured before awaiting, so the render targets the episode selected at the
        // time of the click.
        var episodeId = Episode.Id;
        await host.RunAsync(async () => {
            // Linked to the lifetime token, so closing the app or pressing Stop cancels the
            // render. The using block disposes it when the action ends.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(host.Lifetime.Token);
            renderCancellation = cancellation;
            StopRenderButton.Visibility = Visibility.Visible;
            RenderButton.IsEnabled = false;
            // A failure updates the status and is then rethrown so RunAsync can report it.
            try {
                RenderStatus.Text = "正在輸出，請稍候。可取消，不會覆寫原始素材。";
                await new RenderService(host.Store, host.FfmpegPath).RenderAsync(
                    episodeId, picker.FileName, cancellation.Token,
                    new RenderOptions(host.FontPath is null ? "" : OpeningTitle.Text, host.FontPath is null ? "" : ClosingTitle.Text, host.FontPath is not null && BurnSubtitles.IsChecked == true, host.FontPath));
                RenderStatus.Text = "已輸出：" + picker.FileName;
            } catch { RenderStatus.Text = "輸出未完成；請查看下方訊息。"; throw; }
            finally {
                // Restores the idle state and re-evaluates the render button with the same test as
                // UpdateCapabilities.
                renderCancellation = null;
                StopRenderButton.Visibility = Visibility.Collapsed;
                RenderButton.IsEnabled = host.FfmpegPath is not null && host.Store.MediaProbePath is not null;
                RefreshTaskList();
            }
        }, "成片已輸出。");
    }
    /// <summary>
    /// Skipped while RefreshShots is resetting the filter list, because that method sets the asset
    /// list itself.
    /// </summary>
    private void FilterAssetsByShot(object sender, SelectionChangedEventArgs e) {
        if (changingShot || Project is null) return;
        Assets.ItemsSource = SelectionShot.SelectedItem is Shot shot ? host.Store.ListShotAssets(shot.Id) : host.Store.ListAssets(Project.Id);
    }
    /// <summary>
    /// Does nothing when no render is running.
    /// </summary>
    private void CancelRender(object sender, RoutedEventArgs e) => renderCancellation?.Cancel();
}
