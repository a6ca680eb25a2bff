using System.Collections.Concurrent;
using System.Diagnostics;
using VoiceChat.Client;
using Xunit;

namespace Hop.Tests;

// Game and OBS detection: real processes started from a copy of /bin/sleep.
public class GameDetectorTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _root = Directory.CreateTempSubdirectory("hop-games-").FullName;
    private readonly GameDetector _games = new();
    private Process? _process;

    private Process StartCopy(string folder, string name)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, folder)).FullName;
        var exe = Path.Combine(dir, name);
        // A copy of sleep runs under whatever folder and file name the test picks, which is all
        // the detector is given to recognise.
        File.Copy("/bin/sleep", exe);
        // Kept in _process so Dispose can kill it if an assertion fails first. The 60-second sleep
        // outlasts the 20-second event wait.
        return _process = Process.Start(exe, "60");
    }

    private static T Next<T>(BlockingCollection<T> events)
    {
        Assert.True(events.TryTake(out var item, Wait), "no event in time");
        return item;
    }

    [Fact]
    public void GameIsReportedWhileItsProcessRuns()
    {
        var changes = new BlockingCollection<GameDetector.Game?>();
        // Subscribed before Start so the first report is not missed.
        _games.Changed += changes.Add;
        var process = StartCopy(Path.Combine("steamapps", "common", "Some Game", "bin"), "game");
        _games.Start();

        var game = Next(changes);
        Assert.Equal("Some Game", game?.Name);
        // StartedAt must be the process's own start time.
        Assert.Equal(process.StartTime, game!.StartedAt);
        Assert.Same(game, _games.Current);

        process.Kill();
        Assert.Null(Next(changes));
        Assert.Null(_games.Current);
    }

    [Fact]
    public void ObsIsReportedWhileItRuns()
    {
        var changes = new BlockingCollection<bool>();
        _games.StreamingChanged += changes.Add;
        var process = StartCopy("obs", "obs64");
        _games.Start();

        Assert.True(Next(changes));
        Assert.True(_games.StreamingAppRunning);
        process.Kill();
        Assert.False(Next(changes));
    }

    public void Dispose()
    {
        _games.Dispose();
        if (_process is { HasExited: false }) _process.Kill();
        // Wait for exit before deleting, or the running copy may still hold its file.
        _process?.WaitForExit();
        Directory.Delete(_root, true);
    }
}
