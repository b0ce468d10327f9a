/*
 * Builds, in code, a settings window for choosing local, OpenAI or Gemini execution, storing or
 * removing each cloud provider's API key, and editing each provider's model names. Keys go to
 * host.CloudKeys straight from the per-provider buttons and are never read back into the UI. The
 * mode and all eight model names are written to host.AiSettings only when the final save button is
 * pressed. Model text boxes share one list, filled in AddProvider call order, which both the
 * Gemini check and the save handler index into.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriLix.Core;
using MiriLix.Core.Cloud;

namespace MiriLix.Desktop.Views;

/// <summary>Settings UI. Secrets are write-only; model names are kept in local settings.</summary>
internal sealed class AiSettingsWindow : Window
{
    public AiSettingsWindow(MainWindow host, bool gpuDetected)
    {
        Owner = host;
        Title = "AI 執行方式與 API key"; Width = 900; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A damaged settings file opens the defaults, so saving here rebuilds it (AI_SETTINGS_INVALID).
        AiSettings saved; try { saved = host.AiSettings.Load(); } catch (StudioException) { saved = AiSettings.Default; }
        var panel = new StackPanel { Margin = new Thickness(24) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = "選擇本機或雲端 AI", FontSize = 24, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = gpuDetected ? "已偵測到 NVIDIA GPU，預設建議本機模型。仍可選擇 OpenAI 或 Gemini。偵測成功不代表模型相容性已通過。" : "未確認可用 NVIDIA GPU（也可能是偵測失敗）。可選雲端 AI，不必安裝本機模型；也可重新偵測或先手動編輯。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        string[] labels = ["本機模型（離線；不使用雲端 API）", "OpenAI API", "Gemini API"]; string[] values = ["local", "openai", "gemini"];
        // A saved mode of "auto" becomes the GPU-based recommendation. A mode missing from values
        // gives IndexOf -1, leaving the box unselected, and at save values[-1] throws and is shown
        // by that handler's catch.
        var mode = new ComboBox { ItemsSource = labels, SelectedIndex = Array.IndexOf(values, saved.Mode == "auto" ? AiSettings.RecommendedMode(gpuDetected) : saved.Mode) };
        panel.Children.Add(mode);
        panel.Children.Add(new TextBlock { Text = "儲存選擇不會呼叫 API。每次生成會再列出文字、素材、模型與費用同意；未知費用不代表免費。雲端需要網路與供應商額度，API key 不等於所有模型都有權限。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        // Indexes 0–3 hold OpenAI's four fields and 4–7 Gemini's, so swapping the AddProvider
        // calls would shift both the Gemini check and the saved settings.
        var modelFields = new List<TextBox>();
        void AddProvider(string provider, string title, params string[] defaults)
        {
            panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold });
            var keyState = new TextBlock { Text = host.CloudKeys.Has(provider) ? "API key 已儲存；尚未驗證權限" : "尚未設定 API key" }; panel.Children.Add(keyState);
            var password = new PasswordBox { MaxLength = 1200, MinHeight = 48, FontSize = 16, Padding = new Thickness(12, 10, 12, 10), VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 210)), Margin = new Thickness(0, 8, 0, 12) };
            panel.Children.Add(password);
            var actions = new WrapPanel(); panel.Children.Add(actions);
            // Clearing the box only after a successful save keeps the entered key out of the UI.
            // On failure the text stays and the error is shown.
            var save = new Button { Content = "儲存／更換 API key" }; actions.Children.Add(save); save.Click += (_, _) => { try { host.CloudKeys.Save(provider, password.Password); password.Clear(); keyState.Text = "API key 已儲存於 Windows 認證管理員；尚未驗證權限"; } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            var remove = new Button { Content = "移除 API key" }; actions.Children.Add(remove); remove.Click += (_, _) => { try { host.CloudKeys.Delete(provider); password.Clear(); keyState.Text = "API key 已移除"; } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            string[] names = ["拆鏡模型", "圖片／編輯模型", "配音模型", "圖片轉影片模型"];
            // names has four entries, so a provider passing more than four defaults would overrun
            // names[i].
            for (var i = 0; i < defaults.Length; i++) { panel.Children.Add(new TextBlock { Text = names[i] }); var item = new TextBox { Text = defaults[i], MaxLength = 120 }; panel.Children.Add(item); modelFields.Add(item); }
        }
        AddProvider("openai", "OpenAI", saved.OpenAiText, saved.OpenAiImage, saved.OpenAiSpeech, saved.OpenAiVideo);
        AddProvider("gemini", "Gemini", saved.GeminiText, saved.GeminiImage, saved.GeminiSpeech, saved.GeminiVideo);
        panel.Children.Add(new TextBlock { Text = "新的 Google AI Studio 金鑰對 gemini-2.5-flash 常在生成時回 HTTP 404，即使模型查詢成功。拆鏡請用 gemini-3.6-flash，或改 gemini-3.5-flash。改完須按「儲存執行方式與模型」，再開新的自動準備。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        var checkGemini = new Button { Content = "檢查 Gemini 金鑰與拆鏡模型（不生成）" }; panel.Children.Add(checkGemini);
        var checkResult = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Text = "使用已儲存的 Gemini key 與上方拆鏡模型，只查詢模型資料，不傳送劇本或素材。檢查结果文字可選取複製。" }; panel.Children.Add(checkResult);
        checkGemini.Click += async (_, _) => {
            // Disabling the button stops overlapping checks. The linked token cancels after 20
            // seconds or when the host lifetime ends, whichever comes first.
            checkGemini.IsEnabled = false; using var timeout = CancellationTokenSource.CreateLinkedTokenSource(host.Lifetime.Token); timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // modelFields[4] is the first Gemini field (拆鏡模型), read as currently typed rather than
            // as last saved.
            try { checkResult.Text = "正在查詢 Gemini 模型資料…"; checkResult.Text = await new GeminiDiagnostics(host.CloudKeys).CheckTextModelAsync(modelFields[4].Text.Trim(), timeout.Token); }
            catch (StudioException ex) { checkResult.Text = ex.Code + "：" + ex.Message; }
            finally { checkGemini.IsEnabled = true; }
        };
        panel.Children.Add(new TextBlock { Text = "AI 功能與替代流程", FontSize = 22, Margin = new Thickness(0, 20, 0, 10) });
        foreach (var profile in CloudProfiles.Alternatives) panel.Children.Add(new TextBlock { Text = $"{profile.Feature}\n{profile.Cloud}\n替代：{profile.Alternative}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) });
        var saveButton = new Button { Content = "儲存執行方式與模型" }; panel.Children.Add(saveButton);
        // Trimmed fields go in the order they were loaded: mode, OpenAI text, image, speech and
        // video, then the same four for Gemini. Setting DialogResult closes the window with a true
        // result.
        saveButton.Click += (_, _) => { try { var models = modelFields.Select(x => x.Text.Trim()).ToArray(); host.AiSettings.Save(new(values[mode.SelectedIndex], models[0], models[1], models[2], models[3], models[4], models[5], models[6], models[7])); DialogResult = true; } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
    }
}
