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
        // An abandoned mutex still passes ownership to this thread. When another process holds it
        // (the installer launching the studio after an update), the studio starts without it.
        try { ownsRunning = running.WaitOne(0); } catch (AbandonedMutexException) { ownsRunning = true; }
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
