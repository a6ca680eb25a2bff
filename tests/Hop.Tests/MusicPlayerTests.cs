using VoiceChat.Client;
using Xunit;

namespace Hop.Tests;

// music_resolve
public class MusicPlayerTests
{
    [Fact]
    public async Task BlankQueryAnswersNothingWithoutARequest()
    {
        using var music = new MusicPlayer();
        var songs = music.Resolve("   ");
        // Completed at once: no request was made.
        Assert.True(songs.IsCompletedSuccessfully);
        Assert.Empty(await songs);
    }
}
