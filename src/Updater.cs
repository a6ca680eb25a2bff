using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VoiceChat.Client;

// Checks the update feed once, downloads a newer installer and starts it when the page asks.
// The feed is a JSON document such as {"version": "1.2.0", "url": "HopSetup-1.2.0.exe"}, the url
// absolute or relative to the feed; its address is the HOP_UPDATE_URL environment variable.
public sealed class Updater
{
    private readonly Action<string, object> _send;
    // SendToJs touches WebView2, which works only on the UI thread.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly string _dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hop", "update");
    private volatile string _state = "none";
    private volatile string? _version;
    private string? _file;

    public Updater(Action<string, object> send) => _send = send;

    public void Start() => _ = Task.Run(Check);

    private async Task Check()
    {
        // With no feed address nothing is asked and the state stays "none".
        var feed = Environment.GetEnvironmentVariable("HOP_UPDATE_URL");
        if (string.IsNullOrEmpty(feed)) return;
        try
        {
            using var http = new HttpClient();
            var feedUri = new Uri(feed);
            using var doc = JsonDocument.Parse(await http.GetStringAsync(feedUri));
            var version = doc.RootElement.GetProperty("version").GetString()!;
            var url = new Uri(feedUri, doc.RootElement.GetProperty("url").GetString());
            _version = version;
            if (Version.Parse(version) <= typeof(Updater).Assembly.GetName().Version) return;

            SetState("downloading");
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, Path.GetFileName(url.LocalPath));
            // Written under a temp name and renamed, so a broken download is never started.
            var tmp = path + ".part";
            await using (var file = File.Create(tmp))
            await using (var body = await http.GetStreamAsync(url))
                await body.CopyToAsync(file);
            File.Move(tmp, path, overwrite: true);
            _file = path;
            SetState("ready");
        }
        catch { SetState("error"); }
    }

    private void SetState(string state)
    {
        _state = state;
        SendState();
    }

    public void SendState()
    {
        var data = new { state = _state, version = _version };
        if (_context is null) _send("update_state", data);
        else _context.Post(_ => _send("update_state", data), null);
    }

    /// <summary>Starts the downloaded installer; true when the app should quit for it.</summary>
    public bool PrepareApply()
    {
        if (_state != "ready" || _file is null) return false;
        try
        {
            Process.Start(new ProcessStartInfo(_file) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
