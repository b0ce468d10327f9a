/*
 * Shows a modal disclosure for one cloud batch, listing its stage, provider, operation, model,
 * item count and the full text of every item. Ask returns true only when the agree button is
 * pressed; cancel or closing the window gives false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriLix.Core;
using MiriLix.Core.Cloud;

namespace MiriLix.Desktop.Views;

/// <summary>One batch-level disclosure for an explicitly started operation.</summary>
public static class CloudConsentDialog
{
    public static bool Ask(Window owner, CloudBatch batch)
    {
        // FindResource throws if a key is missing, so the owner must resolve Canvas, Heading,
        // Primary and Quiet.
        var dialog = new Window { Owner = owner, Title = "確認雲端傳送與費用", Width = 760, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)owner.FindResource("Canvas") };
        var dock = new DockPanel { Margin = new Thickness(24), LastChildFill = true }; dialog.Content = dock;
        var title = new TextBlock { Text = "「" + FilmPipeline.StageLabel(batch.Stage) + "」需要使用雲端 AI", Style = (Style)owner.FindResource("Heading") }; DockPanel.SetDock(title, Dock.Top); dock.Children.Add(title);
        // Any provider other than "openai" is shown as Gemini.
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12), Text = $"服務：{(batch.Provider == "openai" ? "OpenAI" : "Gemini")}\n功能：{CloudProfiles.Label(batch.Operation)}\n模型：{batch.Model}\n項目數：{batch.Items.Count}\n\n同意後，以下內容會上傳到該服務。費用未知，以供應商帳單為準；一次確認、逐項提交，失敗不自動重試。取消等待不保證對方停止運算或停止計費。" }; DockPanel.SetDock(body, Dock.Top); dock.Children.Add(body);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var agree = new Button { Content = $"同意傳送這 {batch.Items.Count} 項並可能產生費用", Style = (Style)owner.FindResource("Primary") }; agree.Click += (_, _) => { dialog.DialogResult = true; };
        var cancel = new Button { Content = "不要傳送", Style = (Style)owner.FindResource("Quiet") }; cancel.Click += (_, _) => { dialog.DialogResult = false; };
        // The bottom-docked actions must be added before the scroll viewer, because LastChildFill
        // gives the last child all remaining space.
        actions.Children.Add(agree); actions.Children.Add(cancel); DockPanel.SetDock(actions, Dock.Bottom); dock.Children.Add(actions);
        // Items are separated by blank lines; for example, three items produce three paragraphs.
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = string.Join("\n\n", batch.Items), TextWrapping = TextWrapping.Wrap } });
        return dialog.ShowDialog() == true;
    }
}
