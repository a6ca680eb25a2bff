using Microsoft.Win32;

namespace VoiceChat.Client;

// Windows autostart via HKCU Run (no admin). Value = "<exe>" --autostart [--minimized].
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Hop";
    private const string StartArg = "--autostart";
    private const string MinimizedArg = "--minimized";

    // Whether this copy was started by Windows rather than by hand. An explicit
    // `Hop.exe --minimized` deliberately does not count.
    public static bool StartedHidden => Environment.GetCommandLineArgs().Contains(StartArg) && Environment.GetCommandLineArgs().Contains(MinimizedArg);

    public static object State()
    {
        var value = Read();
        // With no value stored, minimized reports true.
        return new
        {
            enabled = value != null,
            minimized = value == null || value.Contains(MinimizedArg),
        };
    }

    public static void Set(bool enabled, bool minimized)
    {
        // Registry failures are swallowed, so Set may silently do nothing.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
            // Passing false to DeleteValue means a missing value does not throw.
            if (!enabled) { key.DeleteValue(ValueName, false); return; }
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // The path is quoted so spaces survive, giving "<exe>" --autostart [--minimized].
            key.SetValue(ValueName, $"\"{exe}\" {StartArg}{(minimized ? " " + MinimizedArg : "")}");
        }
        catch { }
    }

    // If the user moved or renamed the folder, the stored path goes stale and
    // autostart would silently point at nothing. Retarget it on every launch so
    // autostart keeps working.
    public static void RefreshPath()
    {
        var value = Read();
        var exe = Environment.ProcessPath;
        // Disabled autostart is never turned on here.
        if (value == null || string.IsNullOrEmpty(exe)) return;
        // Only a differing path is rewritten; the minimized choice is kept.
        if (value.Contains('"' + exe + '"', StringComparison.OrdinalIgnoreCase)) return;
        Set(true, value.Contains(MinimizedArg));
    }

    private static string? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(ValueName) as string;
        }
        catch { return null; }
    }
}
