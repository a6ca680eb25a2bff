namespace VoiceChat.Client;

// The page's voice shortcuts (push-to-talk, mute, deafen …) matched against the keys held
// down anywhere in Windows. A binding is active while all of its keys are held.
public sealed class Keybinds : IDisposable
{
    /// <summary>Keys are Windows virtual-key codes, the same numbers as the browser's keyCode.</summary>
    public sealed record Binding(string Action, int[] Keys);

    /// <summary>Raised with the action and true when a binding becomes active, false when it ends.</summary>
    public event Action<string, bool>? Triggered;

    private readonly HashSet<int> _down = [];
    private HashSet<string> _active = [];
    private List<Binding> _bindings = [];
    private GlobalKeyboardHook? _hook;
    private bool _paused;

    public void Attach(GlobalKeyboardHook hook)
    {
        _hook = hook;
        hook.KeyChanged += OnKey;
    }

    public void Set(IEnumerable<Binding> bindings)
    {
        _bindings = bindings.ToList();
        Update();
    }

    /// <summary>
    /// True while the page records a new shortcut: every active binding ends and keys trigger
    /// nothing until it is false again.
    /// </summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
        Update();
    }

    private void OnKey(int vk, bool down)
    {
        // Held keys are tracked while paused too, so none is left stuck down afterwards.
        if (down) _down.Add(vk);
        else _down.Remove(vk);
        Update();
    }

    // The hook reports left and right modifiers; the page stores the generic codes.
    private bool Held(int key) => _down.Contains(key) || key switch
    {
        16 => _down.Contains(160) || _down.Contains(161), // Shift
        17 => _down.Contains(162) || _down.Contains(163), // Ctrl
        18 => _down.Contains(164) || _down.Contains(165), // Alt
        _ => false,
    };

    // Only changes are raised, so key repeat while a binding is held raises nothing more.
    private void Update()
    {
        HashSet<string> now = _paused
            ? []
            : _bindings.Where(b => b.Keys.Length > 0 && b.Keys.All(Held)).Select(b => b.Action).ToHashSet();
        var was = _active;
        _active = now;
        foreach (var action in was.Except(now)) Triggered?.Invoke(action, false);
        foreach (var action in now.Except(was)) Triggered?.Invoke(action, true);
    }

    public void Dispose()
    {
        if (_hook != null) _hook.KeyChanged -= OnKey;
        _hook = null;
    }
}
