using System.Diagnostics;

namespace VoiceChat.Client;

// Tells the page which game the user plays and whether OBS runs, by looking at the running
// processes every few seconds.
public sealed class GameDetector : IDisposable
{
    public sealed class Game
    {
        public string Name { get; init; } = "";
        public DateTime StartedAt { get; init; }
    }

    /// <summary>
    /// A game is an executable inside one of these library folders; its name is the folder right
    /// below, e.g. …\steamapps\common\Some Game\bin\game.exe gives "Some Game".
    /// </summary>
    private static readonly string[][] Libraries = [["steamapps", "common"], ["GOG Galaxy", "Games"], ["XboxGames"]];
    private static readonly string[] StreamingApps = ["obs64", "obs32", "obs"];

    private readonly object _lock = new();
    private Timer? _timer;
    private int _pid;

    public Game? Current { get; private set; }
    public bool StreamingAppRunning { get; private set; }

    /// <summary>Raised on the timer's thread with the new game, or null.</summary>
    public event Action<Game?>? Changed;
    public event Action<bool>? StreamingChanged;

    public void Start() => _timer ??= new Timer(_ => Scan(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));

    private void Scan()
    {
        // A scan that outlasts the period is not run twice at once.
        if (!Monitor.TryEnter(_lock)) return;
        try
        {
            var processes = Process.GetProcesses();
            bool streaming;
            Game? game = null;
            int pid = 0;
            try
            {
                streaming = processes.Any(p => StreamingApps.Contains(Name(p), StringComparer.OrdinalIgnoreCase));
                // The current game stays while its process runs; only then is the next one looked for.
                if (Current != null && processes.Any(p => p.Id == _pid)) { game = Current; pid = _pid; }
                else
                    foreach (var p in processes)
                        if (Find(p) is { } found) { game = found; pid = p.Id; break; }
            }
            finally { foreach (var p in processes) p.Dispose(); }

            if (game != Current)
            {
                Current = game;
                _pid = pid;
                Changed?.Invoke(game);
            }
            if (streaming != StreamingAppRunning)
            {
                StreamingAppRunning = streaming;
                StreamingChanged?.Invoke(streaming);
            }
        }
        catch { }
        finally { Monitor.Exit(_lock); }
    }

    private static string? Name(Process p)
    {
        try { return p.ProcessName; }
        catch { return null; }
    }

    // A process whose path can't be read (access denied, already gone) is skipped.
    private static Game? Find(Process p)
    {
        try
        {
            var path = p.MainModule?.FileName;
            if (path == null) return null;
            // Matched on folder names, not on one separator.
            var parts = path.Split('\\', '/');
            foreach (var library in Libraries)
                for (int i = 0; i + library.Length < parts.Length - 1; i++)
                    if (parts.Skip(i).Take(library.Length).SequenceEqual(library, StringComparer.OrdinalIgnoreCase))
                        return new Game { Name = parts[i + library.Length], StartedAt = p.StartTime };
        }
        catch { }
        return null;
    }

    public void Dispose() => _timer?.Dispose();
}
