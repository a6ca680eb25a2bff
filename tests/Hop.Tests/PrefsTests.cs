using VoiceChat.Client;
using Xunit;

namespace Hop.Tests;

// set_pref: the page's stored settings, read back at the next start.
public class PrefsTests
{
    [Fact]
    public void SetValueIsReadBackByTheNextStart()
    {
        // A fresh store must see the value, so Set writes through to storage.
        new PrefsStore().Set("hop_theme", "light");

        var next = new PrefsStore();
        Assert.Equal("light", next.Get("hop_theme"));
        Assert.Contains("\"hop_theme\":\"light\"", next.BootstrapScript());
    }

    [Fact]
    public void UnknownKeysAndOverlongValuesAreIgnoredAndNullRemoves()
    {
        var prefs = new PrefsStore();
        prefs.Set("hop_streamer", "1");
        prefs.Set("not_a_pref", "x");
        // 65537 characters is over the limit, so the earlier "1" stays.
        prefs.Set("hop_streamer", new string('x', 65537));
        Assert.Equal("1", new PrefsStore().Get("hop_streamer"));
        Assert.DoesNotContain("not_a_pref", new PrefsStore().BootstrapScript());

        // Setting null removes the key from storage.
        prefs.Set("hop_streamer", null);
        Assert.Null(new PrefsStore().Get("hop_streamer"));
    }
}
