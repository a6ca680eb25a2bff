using System.IO;
using System.Text.Json;

namespace VoiceChat.Client;

// The page's session token, kept across restarts so a signed-in user stays signed in.
public sealed class SessionStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hop", "session.json");
    private readonly object _lock = new();
    private string? _token;

    public SessionStore()
    {
        // A missing or unreadable file means no token.
        try
        {
            if (File.Exists(_path)) _token = JsonSerializer.Deserialize<string>(File.ReadAllText(_path));
        }
        catch { }
    }

    public string BootstrapScript()
    {
        lock (_lock) return "window.__hopSession = " + JsonSerializer.Serialize(_token) + ";";
    }

    /// <summary>Null or empty forgets the token and deletes the file.</summary>
    public void Set(string? token)
    {
        lock (_lock)
        {
            _token = string.IsNullOrEmpty(token) ? null : token;
            try
            {
                if (_token is null)
                {
                    File.Delete(_path);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Written under a temp name and then renamed, as PrefsStore writes prefs.json.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_token));
                File.Move(tmp, _path, overwrite: true);
            }
            catch { }
        }
    }
}
