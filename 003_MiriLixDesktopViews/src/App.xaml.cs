using System.IO;

namespace MiriLix.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Held for the program's whole life; the installer takes it with WaitOne(0) before an update,
    /// so it refuses to replace files while the studio runs.
    /// </summary>
    private readonly Mutex running = new(false, @"Local\MiriLixStudio.Native.Desktop");
    private bool ownsRunning;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // An abandoned mutex still passes ownership to this thread. When another process holds it,
        // another studio is running or the installer is replacing files: the studio says so and ends.
        try { ownsRunning = running.WaitOne(0); } catch (AbandonedMutexException) { ownsRunning = true; }
        if (!ownsRunning)
        {
            MessageBox.Show("MiriLix Studio 已在執行，或正在安裝更新。請使用已開啟的視窗，或等更新完成後再開啟。", "MiriLix Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(0);
            return;
        }
        try
        {
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
        catch (Exception exception)
        {
            // A bad or network data folder throws InvalidDataException from MainWindow's
            // constructor; the saved setting is kept and the program ends after saying why.
            MessageBox.Show(exception.Message, exception is InvalidDataException ? "資料位置無法使用" : "MiriLix Studio 無法啟動", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (ownsRunning) running.ReleaseMutex();
        running.Dispose();
        base.OnExit(e);
    }
}
