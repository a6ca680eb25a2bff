using VoiceChat.Client;
using Xunit;

namespace Hop.Tests;

// Push-to-talk and voice shortcuts: the hook and Keybinds joined as MainWindow joins them.
public class KeybindsTests
{
    /// <summary>
    /// Bindings use the generic Ctrl code while the hook reports left Ctrl, so a binding must match
    /// either side.
    /// </summary>
    private const int Ctrl = 17, LeftCtrl = 162, M = 77, D = 68;

    private readonly GlobalKeyboardHook _hook = new();
    private readonly Keybinds _keybinds = new();
    private readonly List<string> _fired = [];

    public KeybindsTests()
    {
        _keybinds.Attach(_hook);
        _keybinds.Triggered += (action, active) => _fired.Add(action + (active ? " on" : " off"));
    }

    [Fact]
    public void TwoKeyBindingFiresOnceWhileBothKeysAreHeld()
    {
        _keybinds.Set([new Keybinds.Binding("ptt", [Ctrl, M])]);

        _hook.OnKey(LeftCtrl, true);
        _hook.OnKey(M, true);
        // Key repeats of a held key must not fire again.
        _hook.OnKey(M, true); // key repeat
        _hook.OnKey(LeftCtrl, true);
        _hook.OnKey(M, false);
        // Releasing one key ends the binding. Pressing it again while Ctrl is still down starts it
        // anew.
        _hook.OnKey(M, true);
        _hook.OnKey(LeftCtrl, false);

        Assert.Equal(["ptt on", "ptt off", "ptt on", "ptt off"], _fired);
    }

    [Fact]
    public void EmptyBindingNeverFires()
    {
        _keybinds.Set([new Keybinds.Binding("mute", [])]);
        _hook.OnKey(M, true);
        _hook.OnKey(M, false);
        Assert.Empty(_fired);
    }

    [Fact]
    public void PausingReleasesAndSilences()
    {
        _keybinds.Set([new Keybinds.Binding("ptt", [M])]);
        _hook.OnKey(M, true);
        // Pausing mid-press sends "off" at once. Presses during the pause are dropped until
        // unpaused.
        _keybinds.SetPaused(true);
        _hook.OnKey(M, false);
        _hook.OnKey(M, true);
        _hook.OnKey(M, false);
        _keybinds.SetPaused(false);
        _hook.OnKey(M, true);

        Assert.Equal(["ptt on", "ptt off", "ptt on"], _fired);
    }

    [Fact]
    public void ReplacingTheBindingsReleasesTheDroppedOne()
    {
        _keybinds.Set([new Keybinds.Binding("ptt", [M]), new Keybinds.Binding("deafen", [D])]);
        _hook.OnKey(M, true);
        _hook.OnKey(D, true);
        // An active binding that is dropped gets its "off". The kept one does not fire again.
        _keybinds.Set([new Keybinds.Binding("deafen", [D])]);

        Assert.Equal(["ptt on", "deafen on", "ptt off"], _fired);
    }
}
