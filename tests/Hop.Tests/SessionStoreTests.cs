using VoiceChat.Client;
using Xunit;

namespace Hop.Tests;

// set_session: a signed-in user stays signed in across restarts.
public class SessionStoreTests
{
    [Fact]
    public void TokenSurvivesARestartUntilCleared()
    {
        new SessionStore().Set("tok\"en");
        Assert.Equal("window.__hopSession = \"tok\\u0022en\";", new SessionStore().BootstrapScript());

        new SessionStore().Set(null);
        Assert.Equal("window.__hopSession = null;", new SessionStore().BootstrapScript());
    }
}
