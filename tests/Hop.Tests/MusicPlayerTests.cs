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

    // music_preload
    [Fact]
    public void LinkIsCachedUnderItsIdInsideTheCacheFolder()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hop", "music");
        var cached = Path.Combine(Directory.CreateDirectory(dir).FullName, "dQw4w9WgXcQ.m4a");
        File.WriteAllText(cached, "m4a");
        File.SetLastAccessTimeUtc(cached, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        using var music = new MusicPlayer();
        music.Preload("https://youtu.be/dQw4w9WgXcQ/../../../../elsewhere");

        // A cache hit touches the id's own file; the link's raw text would point outside the folder.
        Assert.True(File.GetLastAccessTimeUtc(cached).Year > 2000);
    }
}
