/*
 * Runs one AI generation job for a project, either planning, preparation or work on a single shot,
 * from a form built for the chosen profile. LoadFormAsync turns the profile's input form into
 * controls, and stores one closure per parameter in `parameters` plus one asset picker per input
 * in `inputs`. GenerateAsync reads those closures, builds a request and, for cloud profiles, asks
 * for consent. It then waits with progress and either applies preparation data, offers a
 * storyboard import or previews the created assets. `formVersion` discards stale form loads,
 * `running` and `cancellation` tie the close button to the wait, and AcceptCreatedAsync approves
 * the last created asset for the shot.
 */
using MiriLix.Core;
using MiriLix.Core.Cloud;
using MiriLix.Core.Engines;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;

namespace MiriLix.Desktop.Views;

internal sealed class GenerationWindow : Window {
    private readonly bool preparation;
    private readonly MainWindow host;
    private readonly GenerationService service;
    private readonly Project project;
    private readonly Episode episode;
    private readonly Shot? shot;
    private readonly string script;
    private readonly ComboBox profiles = new();
    private readonly StackPanel fields = new();
    private readonly TextBlock status = new();
    private readonly ProgressBar waiting = new() { IsIndeterminate = true, Height = 8, Margin = new(0, 4, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button generate = new();
    private readonly Button accept = new();
    private readonly Button cancel = new();
    private readonly Image previewImage = new() { Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 320 };
    private readonly MediaElement previewMedia = new() { UnloadedBehavior = MediaState.Stop, LoadedBehavior = MediaState.Manual, MaxHeight = 320, Volume = 1 };
    private readonly Grid preview = new() { Margin = new(0, 10, 0, 0), Visibility = Visibility.Collapsed, MaxHeight = 360 };
    /// <summary>
    /// Each closure reads its control only when called, so field values are parsed and checked at
    /// generate time, not while typing. Keys are the form's parameter names.
    /// </summary>
    private readonly Dictionary<string, Func<JsonNode?>> parameters = [];
    /// <summary>
    /// Input role name to a picker of approved assets; GenerateAsync requires every picker to have
    /// a selection.
    /// </summary>
    private readonly Dictionary<string, ComboBox> inputs = [];
    private CancellationTokenSource? cancellation;
    private bool running;
    /// <summary>
    /// Bumped by each form load; a load that finds a newer value after an await stops touching the
    /// form.
    /// </summary>
    private int formVersion;
    /// <summary>
    /// Set only by AddTargetDuration, so it exists just for a preparation form with a "script"
    /// parameter; it returns milliseconds or throws on bad input.
    /// </summary>
    private Func<int>? targetDuration;
    public string? PreparedEpisodeId { get; private set; }
    public IReadOnlyList<string> CreatedAssetIds { get; private set; } = [];
    public bool AppliedSelection { get; private set; }

    /// <summary>
    /// One window for planning, preparation and per-shot generation: the offered profiles on top,
    /// the selected profile's fields, then status, preview and the buttons. Only available
    /// capabilities are listed; choosing one reloads the form.
    /// </summary>
    public GenerationWindow(MainWindow host, GenerationService service, Project project, Episode episode, Shot? shot, string script, IReadOnlyList<EngineCapability> capabilities, bool preparation) {
        this.host = host; this.service = service; this.project = project; this.episode = episode; this.shot = shot; this.script = script; this.preparation = preparation;
        Owner = host;
        Title = preparation ? "自動準備角色、場景與分鏡" : shot is null ? "AI 規劃分鏡" : $"AI 生成：鏡 {shot.Number}";
        Width = 760; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)FindResource("Canvas");
        profiles.ItemsSource = capabilities.Where(c => c.Available).ToArray();
        profiles.DisplayMemberPath = nameof(EngineCapability.Name);
        // SelectionChanged is wired only further down, so this selection triggers no load; the
        // first load comes from the Loaded handler.
        profiles.SelectedIndex = 0;
        generate.Content = "開始生成"; generate.Style = (Style)FindResource("Primary");
        accept.Content = "核可並選用到本鏡頭"; accept.Style = (Style)FindResource("Primary"); accept.Visibility = Visibility.Collapsed;
        cancel.Content = "關閉";
        status.TextWrapping = TextWrapping.Wrap; status.Margin = new(0, 10, 0, 0);
        // The image and the media element share one grid cell; ShowCreated shows whichever matches
        // the asset kind.
        preview.Children.Add(previewImage); preview.Children.Add(previewMedia);
        // Docked children fill in order: profiles on top, buttons at the bottom, status and
        // preview just above the buttons, and the last child, the field scroller, takes the rest.
        var dock = new DockPanel { Margin = new(24) }; Content = dock;
        var top = new StackPanel { Margin = new(0, 0, 0, 12) };
        top.Children.Add(new TextBlock { Text = "生成方案", FontWeight = FontWeights.SemiBold });
        top.Children.Add(profiles);
        DockPanel.SetDock(top, Dock.Top); dock.Children.Add(top);
        var actions = new WrapPanel { Margin = new(0, 12, 0, 0) };
        actions.Children.Add(generate); actions.Children.Add(accept); actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Bottom); dock.Children.Add(actions);
        var result = new StackPanel();
        result.Children.Add(status); result.Children.Add(waiting); result.Children.Add(preview);
        DockPanel.SetDock(result, Dock.Bottom); dock.Children.Add(result);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = fields });
        profiles.SelectionChanged += async (_, _) => await LoadFormAsync();
        generate.Click += async (_, _) => await GenerateAsync();
        accept.Click += async (_, _) => await AcceptCreatedAsync();
        // While a generation runs the button stops the wait; otherwise it closes the window.
        cancel.Click += (_, _) => { if (running) cancellation?.Cancel(); else Close(); };
        // Closing mid-run stops the wait too, and the preview lets go of its file.
        Closing += (_, _) => { if (running) cancellation?.Cancel(); };
        // Stops playback and clears both preview sources once the window is gone.
        Closed += (_, _) => HidePreview();
        Loaded += async (_, _) => await LoadFormAsync();
    }

    private async Task LoadFormAsync() {
        // Capture this load's number before any await so later checks can tell if another load
        // began.
        var version = ++formVersion;
        generate.IsEnabled = false;
        // Clear controls, closures and pickers first so nothing from the previous profile leaks
        // into a request.
        fields.Children.Clear();
        parameters.Clear();
        inputs.Clear();
        targetDuration = null;
        // An empty profile list leaves no selection, and the generate button stays disabled.
        if (profiles.SelectedItem is not EngineCapability selected) {
            status.Text = "尚無通過實測與信任驗證的方案，AI 生成不可用。";
            return;
        }
        try {
            // Composition builds no fields: GenerateAsync asks the service for this request, so
            // only the bound references are listed here.
            if (selected.Operation == "image.compose") {
                if (shot is null) { status.Text = "帶定妝圖生圖需要先選擇鏡頭。"; return; }
                var references = ShotComposition.Bound(host.Store, shot);
                fields.Children.Add(new TextBlock { Text = references.Count == 0
                    ? "這一鏡沒有綁定角色或場景。請先在製作總覽指定角色與場景，才能帶定妝圖生圖。"
                    : "將自動帶入下列定妝圖與場景圖，並套用全片一致的風格與種子：\n" + string.Join("\n", references.Select(r => $"· {(r.Kind == "scene" ? "場景" : "角色")} {r.Name}（版本 {r.Revision}）{(r.AssetIds.Length == 0 ? "— 尚未定妝，請先完成定妝" : "")}")),
                    TextWrapping = TextWrapping.Wrap });
                status.Text = references.Count == 0 ? "請先綁定角色或場景。" : "完成後會顯示預覽。沒問題請核可並選用到本鏡頭；現有素材不會覆寫。";
                // Generation needs at least one reference, each with an asset; for example, two
                // references where one has no AssetIds keep the button disabled.
                generate.IsEnabled = references.Count > 0 && references.All(r => r.AssetIds.Length > 0);
                return;
            }
            // Loading uses the host lifetime token, not the generation cancel source, so the
            // cancel button does not stop a form load.
            var form = shot is null ? await service.GetInputFormAsync(selected.ProfileId, host.Lifetime.Token)
                : await service.GetShotInputFormAsync(selected.ProfileId, project.Id, episode.Id, shot.Id, host.Lifetime.Token);
            // A newer profile choice has started its own load; this result is dropped.
            if (version != formVersion) return;
            foreach (var parameter in form.Parameters) {
                // In preparation the saved script is sent unchanged and not shown for editing; the
                // target length picker takes its place.
                if (preparation && parameter.Key == "script") {
                    parameters[parameter.Key] = () => JsonValue.Create(script);
                    fields.Children.Add(new TextBlock { Text = "依目前已保存的腳本，自動整理角色、場景、分鏡、台詞／字幕與配音建議。完成後直接填入製作總覽，皆可再修改。已有分鏡時另建草稿集數。", TextWrapping = TextWrapping.Wrap });
                    AddTargetDuration();
                    continue;
                }
                // A malformed definition aborts the whole form; the catch below reports it in the
                // status line.
                if (parameter.Value is not JsonObject definition) throw new InvalidDataException("生成欄位格式錯誤。");
                var label = definition["label"]?.ToString() ?? Friendly(parameter.Key);
                fields.Children.Add(new TextBlock { Text = label });
                var type = definition["type"]?.ToString() ?? "string";
                var initial = definition["default"]?.ToString() ?? "";
                // Any "script" parameter is prefilled with the script passed in, overriding the
                // form default.
                if (parameter.Key == "script") initial = script;
                if (definition["enum"] is JsonArray choices) {
                    // Choices are kept as JSON text, so a string shows with its quotes and a
                    // number without; parsing it back keeps the original JSON type.
                    var values = choices.Select(c => c?.ToJsonString() ?? "null").ToArray();
                    // The default is matched by unquoted text against each choice; with no match
                    // the first choice is taken.
                    var box = new ComboBox { ItemsSource = values, SelectedItem = choices.FirstOrDefault(c => c?.ToString() == initial)?.ToJsonString() };
                    if (box.SelectedIndex < 0) box.SelectedIndex = 0;
                    fields.Children.Add(box);
                    parameters[parameter.Key] = () => JsonNode.Parse(box.SelectedItem?.ToString() ?? throw new InvalidOperationException("請選擇 " + label));
                } else if (type == "boolean") {
                    // The default counts as checked only when its text is exactly "true".
                    var box = new CheckBox { IsChecked = initial == "true" };
                    fields.Children.Add(box);
                    parameters[parameter.Key] = () => JsonValue.Create(box.IsChecked == true);
                } else {
                    // Only plain strings accept line breaks and get a taller box; length is capped
                    // by max_length, or 20 000 characters without it.
                    var box = new TextBox { Text = initial, AcceptsReturn = type == "string", TextWrapping = TextWrapping.Wrap, MinHeight = type == "string" ? 65 : 0, MaxLength = definition["max_length"]?.GetValue<int>() ?? 20_000 };
                    fields.Children.Add(box);
                    parameters[parameter.Key] = () => {
                        if (type == "string") return JsonValue.Create(box.Text);
                        if (type == "integer") {
                            // Invariant culture keeps parsing the same on every locale; for
                            // example "12" becomes 12, while "12.5" fails the integer check.
                            if (!long.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) throw new InvalidOperationException(label + " 必須為整數。");
                            CheckRange(integer, definition, label);
                            return JsonValue.Create(integer);
                        }
                        // Non-finite results are rejected too, so "1e400", which overflows to
                        // infinity, fails here; "1e3" passes as 1000.
                        if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw new InvalidOperationException(label + " 必須為數值。");
                        CheckRange(number, definition, label);
                        return JsonValue.Create(number);
                    };
                }
            }
            if (shot is not null && selected.Operation == "audio.tts") {
                fields.Children.Add(new TextBlock { Text = "配音建議：" + host.Store.GetVoiceDirection(shot.Id) + "\n請選擇實際提供的聲線；此建議不會自動改變聲音模型。", TextWrapping = TextWrapping.Wrap });
            }
            if (shot is not null && selected.Operation == "video.i2v") {
                // DurationMs is shown in seconds with one decimal, e.g. 4500 becomes 4.5.
                fields.Children.Add(new TextBlock { Text = $"本鏡預計 {shot.DurationMs / 1000.0:N1} 秒。請確認生成秒數足夠；超過方案上限時，先將鏡頭拆短或調整時長。", TextWrapping = TextWrapping.Wrap });
            }
            // Read once per load and filtered per input below.
            var assets = host.Store.ListAssets(project.Id);
            // Profiles with optional inputs return before any picker is made, so their request
            // carries no asset inputs.
            if (CloudProfiles.OptionalInputs(selected.Operation)) {
                fields.Children.Add(new TextBlock { Text = "要讓自動準備看圖，請從一頁輸入拖入素材並標記用途；這個視窗只送文字。", TextWrapping = TextWrapping.Wrap });
                status.Text = "此步只準備文字資料；圖片、配音及影片另行生成。";
                generate.IsEnabled = true;
                return;
            }
            foreach (var pair in form.Inputs) {
                fields.Children.Add(new TextBlock { Text = Friendly(pair.Key) + "（已核可素材）" });
                // Only approved assets whose kind equals the input's expected stage are offered.
                var box = new ComboBox { DisplayMemberPath = nameof(Asset.Path), ItemsSource = assets.Where(a => a.Approved && a.Kind == pair.Value).ToArray() };
                fields.Children.Add(box);
                inputs[pair.Key] = box;
                if (shot is not null) {
                    // Preselect the shot's current selection for this stage, but only if it was
                    // made for the shot's present revision; otherwise nothing is preselected.
                    var selection = host.Store.ListSelections(shot.Id).FirstOrDefault(s => s.Stage == pair.Value && s.RevisionId == shot.RevisionId);
                    box.SelectedItem = box.Items.Cast<Asset>().FirstOrDefault(a => a.Id == selection?.AssetId);
                }
            }
            status.Text = preparation
                ? "此步只準備文字資料；圖片、配音及影片另行生成。"
                : selected.Operation == "script.plan"
                    ? "輸出分鏡後會先保留原始結果，再由你確認匯入。"
                    : "完成後會顯示預覽。沒問題請核可並選用到本鏡頭；現有素材不會覆寫。";
            generate.IsEnabled = true;
        } catch (Exception exception) {
            // A failure of a load that a newer profile choice has replaced is dropped.
            if (version == formVersion) status.Text = "方案無法使用：" + exception.Message;
        }
    }

    /// <summary>
    /// Adds the target length choice for preparation: four presets plus a custom entry, 30 s
    /// selected by default.
    /// </summary>
    private void AddTargetDuration() {
        fields.Children.Add(new TextBlock { Text = "目標影片長度", Margin = new(0, 12, 0, 0) });
        var presets = new[] { 15, 30, 60, 90 };
        var box = new ComboBox { ItemsSource = presets.Select(seconds => $"{seconds} 秒").Append("自訂秒數").ToArray(), SelectedIndex = 1 };
        var custom = new TextBox { Text = "45", MaxLength = 5, Visibility = Visibility.Collapsed };
        // The custom box appears only when the last item, just after the presets, is chosen.
        box.SelectionChanged += (_, _) => custom.Visibility = box.SelectedIndex == presets.Length ? Visibility.Visible : Visibility.Collapsed;
        fields.Children.Add(box);
        fields.Children.Add(custom);
        const int low = 5, high = 1800;
        // DurationTolerance:P0 renders as "15%", for example ±4.5 s on a 30 s target.
        fields.Children.Add(new TextBlock { Text = $"鏡數依此長度決定；總長須落在目標的 ±{CreativePreparation.DurationTolerance:P0}，超出範圍會請你重新準備而不套用任何資料。可填 {low} 到 {high} 秒。", TextWrapping = TextWrapping.Wrap });
        targetDuration = () => {
            // Any index outside the presets means custom text; for example "45" gives 45 and then
            // 45 000 ms.
            var seconds = box.SelectedIndex < 0 || box.SelectedIndex >= presets.Length
                ? int.TryParse(custom.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : throw new InvalidOperationException("自訂長度請填秒數整數。")
                : presets[box.SelectedIndex];
            // Bounds are inclusive, so 5 and 1800 pass while 4 fails.
            if (seconds < low || seconds > high) throw new InvalidOperationException($"目標影片長度需介於 {low} 到 {high} 秒。");
            return seconds * 1000;
        };
    }

    /// <summary>
    /// Checks optional inclusive bounds from the field definition; integers arrive widened to
    /// double. A missing bound is not checked.
    /// </summary>
    private static void CheckRange(double value, JsonObject definition, string label) {
        if (definition["minimum"] is JsonNode lower && value < lower.GetValue<double>()) throw new InvalidOperationException(label + " 超出允許範圍。");
        if (definition["maximum"] is JsonNode upper && value > upper.GetValue<double>()) throw new InvalidOperationException(label + " 超出允許範圍。");
    }

    /// <summary>
    /// Shows what will be sent and returns true only when the user presses the agree button;
    /// closing the dialog any other way returns false.
    /// </summary>
    private bool ConfirmCloud(GenerationRequest request) {
        var (provider, operation) = CloudProfiles.Parse(request.ProfileId);
        var assets = host.Store.ListAssets(project.Id).ToDictionary(a => a.Id);
        var body = string.Join("\n\n", request.Parameters.Select(p => $"{Friendly(p.Key)}：{p.Value}"));
        // Image and image-to-video requests also list the bound character and scene references
        // with their descriptions.
        if (operation.StartsWith("image.") || operation == "video.i2v") body += string.Concat((request.References?.Characters ?? []).Concat(request.References?.Scene is null ? [] : [request.References.Scene]).Select(r => $"\n{r.Kind} {r.Name}（版本 {r.Revision}）：{r.Description}"));
        if (provider == "openai" && operation == "video.i2v") body += "\n參考圖將在本機等比例縮放並補黑邊至影片尺寸後傳送，原圖保留。";
        if (operation == "image.inpaint") body += "\n黑白遮罩將在本機轉換為透明區域重繪格式後傳送，原遮罩保留。";
        // Each input lists file name, size and hash, looked up by asset id in the project's
        // assets.
        var materials = string.Join("\n", request.Inputs.Select(i => $"{i.Role}：{Path.GetFileName(assets[i.AssetId].Path)}；{assets[i.AssetId].Bytes:N0} bytes；SHA256 {i.Sha256}"));
        var dialog = new Window { Owner = this, Title = "確認雲端傳送與費用", Width = 700, Height = 650, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new(24) };
        dialog.Content = panel;
        var confirm = new Button { Content = "同意本次傳送與可能費用，開始生成" };
        DockPanel.SetDock(confirm, Dock.Bottom);
        panel.Children.Add(confirm);
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        confirm.Click += (_, _) => dialog.DialogResult = true;
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = $"服務：{provider}\n功能：{CloudProfiles.Label(operation)}\n模型：{request.ProfileFingerprint}\n\n將傳送以下文字及選取素材。費用未知，以供應商帳單為準；一次提交，不自動重試。API key 不等於模型有權限；影片可能受人物／內容限制。雲端取消等待不保證停止運算或計費。同步內容不啟用對話儲存，仍依服務資料政策處理。\n\n{body}\n\n素材：\n{(materials == "" ? "無" : materials)}", TextWrapping = TextWrapping.Wrap } });
        return dialog.ShowDialog() == true;
    }

    private async Task GenerateAsync() {
        // Ignore clicks while a run is in progress or when no profile is selected.
        if (profiles.SelectedItem is not EngineCapability selected || running) return;
        await host.RunAsync(async () => {
            var values = new JsonObject();
            // Run every field closure now; a parsing or range error throws here, before any
            // running state is set, so the window stays idle.
            foreach (var pair in parameters) values[pair.Key] = pair.Value();
            if (preparation) {
                values["prepare"] = true;
                values["creative_context"] = System.Text.Json.JsonSerializer.Serialize(host.Store.GetProjectSettings(project.Id));
                // Calling the closure validates the chosen length and may throw.
                if (targetDuration is not null) values["target_duration_ms"] = JsonValue.Create(targetDuration());
            }
            // This local shadows the field; each picker must have an asset, and its id and hash go
            // into the request.
            var inputs = this.inputs.Select(pair => {
                var asset = pair.Value.SelectedItem as Asset ?? throw new InvalidOperationException("請選擇 " + Friendly(pair.Key));
                return new EngineInput(pair.Key, asset.Id, asset.Sha256);
            }).ToArray();
            // Linked to the host lifetime, so either closing the host or the cancel button ends
            // the wait; disposed when the delegate returns.
            using var source = CancellationTokenSource.CreateLinkedTokenSource(host.Lifetime.Token);
            cancellation = source;
            running = true;
            generate.IsEnabled = false;
            // A previous result switched the button to the default style; restore the primary look
            // for the new run.
            generate.Style = (Style)FindResource("Primary");
            profiles.IsEnabled = false;
            accept.Visibility = Visibility.Collapsed;
            cancel.Content = "取消／停止";
            HidePreview();
            try {
                // Composition requests come from the service with the bound references; other
                // operations get a request built here with a new GUID.
                var prepared = selected.Operation == "image.compose" && shot is not null
                    ? await service.ShotImageRequestAsync(selected.ProfileId, project.Id, episode.Id, shot.Id, host.Lifetime.Token)
                    : new GenerationRequest(project.Id, episode.Id, selected.Operation == "script.plan" ? null : shot?.Id, selected.Operation == "script.plan" ? null : shot?.RevisionId, selected.ProfileId, values, inputs, Guid.NewGuid().ToString("N"));
                // Cloud requests are prepared, shown for consent and then accepted; declining
                // returns early and the finally block resets the window.
                if (CloudProfiles.IsCloud(prepared.ProfileId)) {
                    prepared = service.PrepareCloud(prepared);
                    if (!ConfirmCloud(prepared)) return;
                    prepared = service.AcceptCloud(prepared);
                }
                SetWaiting(true, CloudProfiles.IsCloud(prepared.ProfileId) ? "正在等候雲端回傳，請稍候。可按「取消／停止」結束等待。" : "正在等候本機模型，請稍候。可按「取消／停止」結束等待。");
                // Progress created on the UI thread posts reports back to it, so status updates
                // are safe; 42.6 percent shows as "43%".
                var result = await service.GenerateAsync(prepared, new Progress<EngineProgress>(p => SetWaiting(true, p.Message + (p.Percent is null ? "" : $" {p.Percent:N0}%"), p.Percent)), source.Token);
                SetWaiting(false);
                // Preparation output is applied straight away, and the finally block closes the
                // window once PreparedEpisodeId is set.
                if (preparation && result.StoryboardPath is not null) {
                    var preparedEpisode = host.Store.ApplyPreparation(result.TaskId, await File.ReadAllTextAsync(result.StoryboardPath, source.Token));
                    PreparedEpisodeId = preparedEpisode.Id;
                    status.Text = "資料已填入製作總覽，可逐項調整。";
                    return;
                } else if (result.StoryboardPath is not null && MessageBox.Show(this, "AI 分鏡已生成並保留原始結果。要匯入為本集新增鏡頭嗎？", "匯入分鏡", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                    host.Store.ImportStoryboard(episode.Id, await File.ReadAllTextAsync(result.StoryboardPath, source.Token));
                }
                if (result.StoryboardPath is null) {
                    // The created assets are previewed; with a shot, the last one is approved and
                    // selected only when the user accepts it.
                    CreatedAssetIds = result.AssetIds.ToArray();
                    ShowCreated(result.AssetIds);
                } else status.Text = "分鏡任務已完成，原有鏡頭保留。可關閉視窗。";
            } catch (Exception exception) {
                // Show the error, then rethrow so the host's runner also sees the failure.
                status.Text = exception.Message;
                throw;
            } finally {
                // Runs on success, error, cancel and a declined consent, so the buttons and cursor
                // always return to idle.
                SetWaiting(false);
                running = false;
                cancellation = null;
                profiles.IsEnabled = true;
                generate.IsEnabled = true;
                cancel.Content = "關閉";
                if (PreparedEpisodeId is not null) Close();
            }
        });
    }

    private void SetWaiting(bool on, string? message = null, double? percent = null) {
        waiting.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Cursor = on ? Cursors.Wait : null;
        if (message is not null) status.Text = message;
        // Turning off resets the bar to indeterminate at zero for the next run.
        if (!on) { waiting.IsIndeterminate = true; waiting.Value = 0; return; }
        // A percent switches the bar to determinate; a report without one goes back to the moving
        // bar.
        if (percent is double value) { waiting.IsIndeterminate = false; waiting.Value = value; }
        else waiting.IsIndeterminate = true;
    }

    private void HidePreview() {
        // Stop before clearing Source so playback ends and the file is released.
        previewMedia.Stop();
        previewMedia.Source = null;
        previewImage.Source = null;
        preview.Visibility = Visibility.Collapsed;
    }

    private void ShowCreated(IReadOnlyList<string> ids) {
        CreatedAssetIds = ids.ToArray();
        HidePreview();
        // Takes the last created id that still resolves to a stored asset; the kind of that asset
        // picks the word shown in the status.
        var asset = CreatedAssetIds.Select(id => host.Store.ListAssets(project.Id).FirstOrDefault(a => a.Id == id)).LastOrDefault(a => a is not null);
        status.Text = shot is null
            ? $"已建立 {ids.Count} 份候選{(asset?.Kind == "image" ? "圖片" : asset?.Kind == "video" ? "影片" : asset?.Kind == "audio" ? "配音" : "素材")}。請關閉視窗，到製作總覽按「預覽與選用素材」。"
            : $"已建立 {ids.Count} 份候選{(asset?.Kind == "image" ? "圖片" : asset?.Kind == "video" ? "影片" : asset?.Kind == "audio" ? "配音" : "素材")}。預覽沒問題請按「核可並選用到本鏡頭」；不滿意可再生成一份。";
        generate.Content = "再生成一份";
        // Looks up the default Button style, marking the button as secondary now that a result
        // exists.
        generate.Style = (Style)FindResource(typeof(Button));
        // Acceptance is offered only for a shot and only when an asset was found.
        if (shot is not null && asset is not null) { accept.Visibility = Visibility.Visible; accept.IsEnabled = true; }
        if (asset is null) return;
        try {
            // The asset is checked before display; a failure only appends a note to the status and
            // leaves the preview hidden.
            host.Store.VerifyAsset(asset);
            preview.Visibility = Visibility.Visible;
            if (asset.Kind == "image") {
                previewImage.Visibility = Visibility.Visible;
                previewMedia.Visibility = Visibility.Collapsed;
                System.Windows.Media.Imaging.BitmapImage image = new();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the bitmap keeps no handle on the
                // file; Freeze makes it read-only.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(asset.Path);
                image.EndInit();
                image.Freeze();
                previewImage.Source = image;
            } else {
                previewImage.Visibility = Visibility.Collapsed;
                previewMedia.Visibility = Visibility.Visible;
                // Anything other than an image is played in the media element; playback is manual,
                // so Play is needed.
                previewMedia.Source = new Uri(asset.Path);
                previewMedia.Play();
            }
        } catch (Exception exception) {
            status.Text += " 預覽失敗：" + exception.Message;
        }
    }

    private async Task AcceptCreatedAsync() {
        // With no shot or no results the button simply closes.
        if (shot is null || CreatedAssetIds.Count == 0) { Close(); return; }
        await host.RunAsync(() => {
            // Only the last created asset is accepted, matching the one that ShowCreated
            // previewed.
            var asset = host.Store.ListAssets(project.Id).FirstOrDefault(a => a.Id == CreatedAssetIds[^1]) ?? throw new InvalidOperationException("找不到剛生成的素材。");
            // The asset is approved first, then selected for the shot under its own kind.
            host.Store.ApproveAsset(asset.Id, true);
            host.Store.SelectAsset(shot.Id, asset.Kind, asset.Id);
            // Set last inside the delegate, so it is true only when both store calls succeeded.
            AppliedSelection = true;
            return Task.CompletedTask;
        }, "已核可並選用到本鏡頭。可繼續製作該鏡的影片或配音。");
        if (AppliedSelection) Close();
    }

    /// <summary>
    /// Maps known parameter and input keys to labels; unknown keys are shown as they are.
    /// </summary>
    private static string Friendly(string name) => name switch {
        "script" => "劇本",
        "prepare" => "自動準備角色、場景與分鏡",
        "creative_context" => "作品設定",
        "target_duration_ms" => "目標影片長度（毫秒）",
        "prompt" or "positive_prompt" => "畫面描述",
        "negative_prompt" => "避免出現的內容",
        "reference_image" or "image" => "參考圖片",
        "mask" => "遮罩圖片",
        "video" => "畫面影片",
        "audio" => "配音音訊",
        "text" => "配音台詞",
        "speaker" => "說話者",
        "speed" => "語速",
        "seed" => "種子",
        "steps" => "生成步數",
        "guidance" => "描述引導強度",
        _ => name
    };
}
