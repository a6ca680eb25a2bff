using System.Threading;
using System.Windows;

namespace VoiceChat.Client;

public partial class App : Application
{
    // Single-instance lock + show signal. Launching Hop again while it is already
    // running signals the running instance to surface itself and exits. This runs
    // before any window is created, so a second instance never opens a second
    // WebView2 profile or a second stream.
    private const string MutexName = "Local\\Hop.VoiceChat.Client.SingleInstance";
    private const string ShowEventName = "Local\\Hop.VoiceChat.Client.Show";

    private Mutex? _mutex;
    private EventWaitHandle? _showEvent;
    private volatile bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        // When another copy already owns the mutex, owns is false: this copy signals the running
        // one and exits before creating any window.
        _mutex = new Mutex(true, MutexName, out var owns);
        if (!owns)
        {
            try
            {
                // OpenExisting throws if the event does not exist yet. The exception is swallowed,
                // so this copy still exits without surfacing anything.
                using var signal = EventWaitHandle.OpenExisting(ShowEventName);
                signal.Set();
            }
            catch
            {
            }
            // This copy never owned the mutex, so it is disposed without ReleaseMutex.
            _mutex.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }

        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var listener = new Thread(() =>
        {
            // The event is AutoReset, so each Set wakes exactly one wait. The loop ends once
            // OnExit has set _exiting.
            while (_showEvent.WaitOne() && !_exiting)
            {
                // This runs on the listener thread, so the window is touched only through the UI
                // dispatcher.
                Dispatcher.BeginInvoke(() =>
                {
                    if (MainWindow is MainWindow window) window.ShowFromTray();
                });
            }
        })
        { IsBackground = true, Name = "Hop tek örnek dinleyicisi" };
        listener.Start();

        base.OnStartup(e);

        // Self-heal the autostart path: if this copy launched, the `Run` value
        // must point at this executable.
        Autostart.RefreshPath();

        MainWindow = new MainWindow();
        if (Autostart.StartedHidden)
        {
            MainWindow.WindowState = WindowState.Minimized;
            MainWindow.ShowInTaskbar = false;
        }
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This must be set before the Set below, or the woken listener would post one more
        // ShowFromTray during shutdown.
        _exiting = true;
        _showEvent?.Set();
        _showEvent?.Dispose();
        if (_mutex != null)
        {
            // Release ownership before disposing so the mutex is not left abandoned.
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
        }
        base.OnExit(e);
    }
}
