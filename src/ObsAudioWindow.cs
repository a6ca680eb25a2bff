/*
 * Creates an invisible native window that OBS can pick as an application audio source, and keeps
 * UI preferences in a JSON file. Create registers two window classes that share one default window
 * procedure, builds a hidden owner, then a 1x1 layered popup owned by it, makes it fully
 * transparent and shows it without activating; Dispose destroys the popup and then the owner.
 * PrefsStore loads only whitelisted keys of bounded length when constructed, serves them one at a
 * time or as a script that sets window.__hopPrefs, and rewrites the whole file on every Set.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace VoiceChat.Client;

/// <summary>
/// A tiny off-screen layered window that gives the process a capturable window
/// for OBS's Application Audio Capture source.
///
/// It is a 1x1 layered popup parked far off-screen, owned by a hidden owner
/// window so it gets no taskbar button, never activated, and drawn fully
/// transparent.
///
/// Lifecycle
/// ---------
/// Create() registers the window classes and shows the window; Dispose()
/// destroys both windows.
/// </summary>
public sealed class ObsAudioWindow : IDisposable
{
    /// <summary>The window title OBS shows in its source dropdown.</summary>
    public const string Title = "Hop (ses)";

    private const string ClassName = "HopAudioCaptureWindow";
    private const string OwnerClassName = "HopAudioCaptureOwner";

    // Static, so it lives as long as the window classes: they are registered once per
    // process, and the native side holds only a function pointer to this delegate.
    private static readonly WndProc _proc = DefWindowProc;
    private nint _owner;
    private nint _window;

    // Styles and flags are named rather than passed as magic numbers.
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint LWA_ALPHA = 0x00000002;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string title, int style,
        int x, int y, int w, int h, nint parent, nint menu, nint hInstance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint hWnd, uint key, byte alpha, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);   // NULL -> exe base

    public void Create()
    {
        var hInstance = GetModuleHandle(null);
        Register(ClassName, hInstance);
        Register(OwnerClassName, hInstance);
        // The owner has zero size and is never shown; making it the popup's owner is what keeps
        // the popup off the taskbar.
        _owner = CreateWindowEx(0, OwnerClassName, "", WS_POPUP, 0, 0, 0, 0, 0, 0, hInstance, 0);
        // WS_EX_TRANSPARENT together with WS_EX_LAYERED lets mouse input pass through the window
        // to whatever lies beneath.
        _window = CreateWindowEx(WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE, ClassName, Title, WS_POPUP,
            -31900, -31900, 1, 1, _owner, 0, hInstance, 0);
        // The owner may already exist even if this fails; Dispose still cleans it up because it
        // checks each handle on its own.
        if (_window == 0) return;
        // Alpha 0 under LWA_ALPHA draws nothing; the colour key argument is ignored because
        // LWA_COLORKEY is not set.
        SetLayeredWindowAttributes(_window, 0, 0, LWA_ALPHA);
        ShowWindow(_window, SW_SHOWNOACTIVATE);
    }

    private void Register(string name, nint hInstance)
    {
        var wc = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = hInstance,
            lpszClassName = name,
        };
        // A second registration in the same process fails because the class already exists; the
        // result is ignored, so CreateWindowEx reuses the class registered earlier.
        RegisterClassEx(ref wc);
    }

    public void Dispose()
    {
        // Handles are zeroed after destruction, so calling Dispose twice does nothing the second
        // time.
        if (_window != 0)
        {
            DestroyWindow(_window);
            _window = 0;
        }
        if (_owner != 0)
        {
            DestroyWindow(_owner);
            _owner = 0;
        }
    }

    /// <summary>
    /// Field order and types mirror the Win32 WNDCLASSEXW layout; CharSet.Unicode marshals the
    /// strings as wide-character pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// Its signature matches a window procedure, so the DefWindowProc import can be bound to it
    /// directly as _proc.
    /// </summary>
    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);
}

public sealed class PrefsStore
{
    private const int MaxValueLength = 65536;
    /// <summary>
    /// Keys outside this set are dropped on load and refused by Set, so the file only ever holds
    /// these entries.
    /// </summary>
    private static readonly HashSet<string> AllowedKeys =
    [
        "hop_voice_settings", "hop_streamer", "hop_show_activity", "hop_user_volumes",
        "hop_ptt_mode", "hop_last_channels", "hop_screen_audio", "hop_audio_engine",
        "hop_sb_volume", "hop_keybinds", "hop_music_volume", "hop_theme",
        "hop_mic_overlay", "hop_mic_overlay_pos",
    ];
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hop", "prefs.json");
    private readonly Dictionary<string, string> _values = [];
    private readonly object _lock = new();

    public PrefsStore()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // Any read or parse error is swallowed by the catch below, leaving the store empty.
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
            if (loaded is null) return;
            foreach (var (key, value) in loaded)
                if (AllowedKeys.Contains(key) && value is not null && value.Length <= MaxValueLength)
                    _values[key] = value;
        }
        catch { }
    }

    public string? Get(string key)
    {
        lock (_lock) return _values.TryGetValue(key, out var value) ? value : null;
    }

    public string BootstrapScript()
    {
        // JSON output is a valid JavaScript object literal, so the page receives window.__hopPrefs
        // = {"hop_theme":"..."}; with every value still a string.
        lock (_lock)
            return "window.__hopPrefs = " +
                System.Text.Json.JsonSerializer.Serialize(_values) + ";";
    }

    public void Set(string key, string? value)
    {
        // For a null value the lifted comparison is false, so null passes this check and removes
        // the key below.
        if (key is null || !AllowedKeys.Contains(key) || value?.Length > MaxValueLength) return;
        lock (_lock)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            // The lock is held across the write, so two Set calls never write the temp file at the
            // same time.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The file is written to a .tmp first and then moved over the old one, so a crash
                // mid-write leaves the previous prefs.json intact; if the write fails, the
                // in-memory value is still updated.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_values));
                File.Move(tmp, _path, overwrite: true);
            }
            catch { }
        }
    }
}
