namespace MiriLix.Desktop.Views;

/// <summary>
/// A small modeless window for a long batch: the latest message, a busy bar and a stop button that
/// cancels Token. Closing it, or the owner's lifetime ending, also cancels; the caller closes it
/// when the work ends.
/// </summary>
internal sealed class WorkProgressWindow : Window
{
    private readonly CancellationTokenSource source;
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 40 };

    public CancellationToken Token => source.Token;

    public WorkProgressWindow(MainWindow owner, string title)
    {
        source = CancellationTokenSource.CreateLinkedTokenSource(owner.Lifetime.Token);
        Owner = owner; Title = title; Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var panel = new StackPanel { Margin = new Thickness(16) }; Content = panel;
        panel.Children.Add(message);
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 8, Margin = new Thickness(0, 10, 0, 12) });
        var stop = new Button { Content = "停止", HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(stop);
        stop.Click += (_, _) => { stop.IsEnabled = false; Stop(); };
        Closing += (_, _) => source.Cancel();
    }

    public void Report(string text) => message.Text = text;

    private void Stop()
    {
        source.Cancel();
        message.Text = "正在停止；已完成的鏡頭都會保留。";
    }
}
