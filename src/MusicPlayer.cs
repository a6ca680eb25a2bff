using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using YoutubeExplode;
using YoutubeExplode.Common;
using YoutubeExplode.Exceptions;
using YoutubeExplode.Videos.Streams;

namespace VoiceChat.Client;

// YouTube search → m4a download → NAudio playback. Plays locally only.
//
// Failures are caught here and surfaced as status messages.
//
// Downloads are kept on disk, size-bounded, so a track that was played or
// preloaded once is served from the cache afterwards.
internal sealed class MusicPlayer : IDisposable
{
    private const long CacheLimitBytes = 600L << 20; // evict oldest beyond this

    private readonly YoutubeClient _yt = new();
    private readonly string _dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hop", "music");

    // Downloads keyed by video id. Preload and Play can race for the same
    // track; sharing one task means one HTTP download and no half-written file.
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _downloads = new();

    private readonly object _lock = new();
    private WasapiOut? _out;
    private MediaFoundationReader? _reader;
    private VolumeSampleProvider? _volumeNode;
    private string? _videoId;
    private string? _deviceLabel;
    private int _seq;          // newer Play() calls invalidate older ones
    private float _volume = 0.5f;

    public event Action<object>? Status;

    public MusicPlayer()
    {
        // Once at launch.
        _ = Task.Run(TrimCache);
    }

    // --- search ------------------------------------------------------------

    /// Resolves a youtu.be / watch link, or searches for a query.
    /// Returns up to six results; live streams are dropped because there is
    /// no file to preload and nothing to seek.
    public async Task<List<object>> Resolve(string query)
    {
        query = (query ?? "").Trim();
        // Empty input or input longer than 300 characters returns no results and makes no request.
        if (query.Length is 0 or > 300) return [];

        // A pasted link is an id, not a search.
        if (YoutubeExplode.Videos.VideoId.TryParse(query) is { } vid)
        {
            var video = await _yt.Videos.GetAsync(vid);
            // A live stream has no duration; a pasted live link is rejected with a message instead
            // of being silently dropped like search results are.
            if (video.Duration is null)
                throw new InvalidOperationException("Canlı yayınlar çalınamaz.");
            return [Result(video.Id, video.Title, video.Author.ChannelTitle, video.Duration)];
        }

        // At most eight search results are collected.
        var results = await _yt.Search.GetVideosAsync(query)
            .CollectAsync(8);

        return results
            .Where(v => v.Duration is not null)   // drop live streams
            .Take(6)
            .Select(v => Result(v.Id, v.Title, v.Author.ChannelTitle, v.Duration))
            .ToList();
    }

    private static object Result(YoutubeExplode.Videos.VideoId id, string title, string author, TimeSpan? duration) =>
        new { id = id.Value, title, author, durationMs = (long)(duration ?? default).TotalMilliseconds,
              thumb = $"https://i.ytimg.com/vi/{id.Value}/mqdefault.jpg" };

    // Only the parsed id names the cache file; a link's raw text would otherwise be written into
    // the cache path unfiltered.
    public void Preload(string videoId)
    {
        // Preload stays silent on an invalid id; Play also returns without any status.
        if (YoutubeExplode.Videos.VideoId.TryParse(videoId) is not { } id) return;
        _ = GetFile(id.Value).ContinueWith(t => t.Exception,
            TaskScheduler.Default); // observed, so a failed prefetch is not "unobserved"
    }

    // --- download ----------------------------------------------------------

    private Task<string> GetFile(string videoId)
    {
        // GetOrAdd can run the factory more than once under a race, but Lazy means only the
        // winning entry's Download ever starts.
        var lazy = _downloads.GetOrAdd(videoId, id => new(() => Download(id)));
        var task = lazy.Value;
        // Failures must not poison the cache entry forever. Remove only this
        // failed Lazy so a concurrent retry cannot remove the successful one.
        _ = task.ContinueWith(_ => _downloads.TryRemove(
                new KeyValuePair<string, Lazy<Task<string>>>(videoId, lazy)),
            TaskContinuationOptions.OnlyOnFaulted);
        return task;
    }

    private async Task<string> Download(string videoId)
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, $"{videoId}.m4a");
        // Only an empty file is rejected here; a non-empty file is taken as whole, which relies on
        // downloads being renamed into place.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);  // LRU touch
            return path;
        }

        var manifest = await _yt.Videos.Streams.GetManifestAsync(videoId);

        // Prefer m4a audio-only. Muxed mp4 is the fallback.
        IStreamInfo? info =
            manifest.GetAudioOnlyStreams().Where(s => s.Container == Container.Mp4)
                .TryGetWithHighestBitrate()
            ?? manifest.GetMuxedStreams().Where(s => s.Container == Container.Mp4)
                .TryGetWithHighestBitrate();
        if (info is null) throw new InvalidOperationException("Bu videonun sesi alınamadı.");

        // Write under a temp name and rename: a crash mid-download must not
        // leave a truncated file that the cache-hit path above would then
        // play as if it were whole.
        var tmp = path + ".part";
        await _yt.Videos.Streams.DownloadAsync(info, tmp);
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    // Size-bounded and touched on every hit so it holds what was listened to
    // most recently; everything past the limit is deleted.
    private void TrimCache()
    {
        try
        {
            if (!Directory.Exists(_dir)) return;
            // Newest access comes first, so the running total only passes the limit at older
            // files, and those are the ones deleted. With 600 MiB and files of 250, 250 and 250
            // MiB, only the third one goes.
            var files = new DirectoryInfo(_dir).GetFiles()
                .OrderByDescending(f => f.LastAccessTimeUtc)
                .ToList();
            // Leftover incomplete downloads are removed outright.
            foreach (var f in files.Where(f => f.Name.EndsWith(".part")))
                try { f.Delete(); } catch { }
            long total = 0;
            foreach (var f in files.Where(f => !f.Name.EndsWith(".part")))
            {
                total += f.Length;
                if (total <= CacheLimitBytes) continue;
                // The loop keeps adding sizes after a failed delete, so every file after the one
                // that passed the limit is also deleted.
                try { f.Delete(); } catch { /* in use by the player, will go next pass */ }
            }
        }
        catch { /* cache is best-effort; never worth surfacing */ }
    }

    // --- playback control ---------------------------------------------------

    /// Starts playing from `positionMs`. If the same video is already loaded
    /// only the position changes — no re-download, no gap.
    public async Task Play(string videoId, long positionMs)
    {
        if (YoutubeExplode.Videos.VideoId.TryParse(videoId) is not { } id) return;
        // Claim this request before any await.
        var seq = Interlocked.Increment(ref _seq);

        var clock = Stopwatch.StartNew();
        lock (_lock)
        {
            if (_videoId != videoId)  // switching tracks: drop the old one now
                StopLocked();
        }
        Status?.Invoke(new { videoId, status = "loading" });

        string path;
        try { path = await GetFile(id.Value); }
        catch (Exception ex) { if (seq == _seq) Status?.Invoke(new { videoId, status = "error", message = Friendly(ex) }); return; }
        // Every await can let a newer Play, Pause or Stop bump _seq; after one, this request must
        // drop out without touching the player or sending a status.
        if (seq != _seq) return;

        // The track kept advancing while the file was loading, so it has to
        // start that much further in.
        //
        // A position that is still negative means the track has not started
        // yet; wait for it (up to ten seconds) rather than seek before zero.
        long target = positionMs + clock.ElapsedMilliseconds;
        // Example: positionMs -3000 and a 1200 ms load give target -1800, so it waits 1800 ms,
        // checks _seq again and recomputes the target from the clock.
        if (target < 0) { await Task.Delay((int)Math.Min(-target, 10_000)); if (seq != _seq) return; target = positionMs + clock.ElapsedMilliseconds; }

        try
        {
            lock (_lock)
            {
                // Checked again under the lock, because a Pause or Stop could have landed between
                // the await and here.
                if (seq != _seq) return;
                if (_videoId == videoId && _reader is not null && _out is not null)
                {
                    Seek(Math.Max(0, target));            // already loaded: just move
                    // Seek stops and clears the output when the target is past the end, so _out
                    // has to be checked again before it is used.
                    if (_out is null) return;             // ended while waiting to start
                    if (_out.PlaybackState != PlaybackState.Playing) _out.Play();
                }
                else
                {
                    StopLocked();
                    var reader = new MediaFoundationReader(path);
                    // A target at or past the end means the track already finished while this
                    // request was waiting, so nothing is opened.
                    if (target >= reader.TotalTime.TotalMilliseconds)
                    {
                        reader.Dispose();   // ended while waiting to start
                        return;
                    }
                    reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Max(0, target));
                    var volumeNode = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = _volume };

                    var dev = AudioOutput.FindDevice(_deviceLabel);
                    WasapiOut? output = null;
                    try
                    {
                        output = new WasapiOut(dev, NAudio.CoreAudioApi.AudioClientShareMode.Shared,
                            useEventSync: true, latency: 100);
                        output.Init(volumeNode);
                        output.Play();
                        // Fields are assigned only after Init and Play succeed, so a failing
                        // device leaves the player empty rather than half-built.
                        _reader = reader; _volumeNode = volumeNode; _out = output; _videoId = videoId;
                    }
                    catch { output?.Dispose(); reader.Dispose(); throw; }
                    finally { dev?.Dispose(); }
                }
            }
            Status?.Invoke(new { videoId, status = "playing" });
        }
        catch (Exception ex) { Status?.Invoke(new { videoId, status = "error", message = Friendly(ex) }); }
    }

    /// Applied when a sync packet lands. Re-seeking on every packet would
    /// click audibly, so small drift is left alone.
    public void Sync(string videoId, long positionMs)
    {
        lock (_lock)
        {
            if (_videoId != videoId || _reader is null || _out?.PlaybackState != PlaybackState.Playing) return;
            if (Math.Abs(_reader.CurrentTime.TotalMilliseconds - positionMs) > DriftToleranceMs)
                Seek(positionMs);
        }
    }

    private void Seek(long positionMs)
    {
        if (_reader is null) return;
        // Seeking at or past the end releases the track, the same as Stop, instead of leaving the
        // output parked at the end.
        if (positionMs >= _reader.TotalTime.TotalMilliseconds) { StopLocked(); return; }
        _reader.CurrentTime = TimeSpan.FromMilliseconds(positionMs);
    }

    private const int DriftToleranceMs = 350;

    public void Pause()
    {
        // Pause keeps the loaded track, so a later Play of the same id only seeks and resumes.
        Interlocked.Increment(ref _seq); // cancel any in-flight Play() so it doesn't resume after Pause
        lock (_lock) _out?.Pause();
    }

    /// Distinct from Pause: the track is released, not just halted.
    public void Stop()
    {
        Interlocked.Increment(ref _seq);
        lock (_lock) StopLocked();
    }

    private void StopLocked()
    {
        try { _out?.Stop(); } catch { }
        _out?.Dispose(); _reader?.Dispose();
        _out = null; _reader = null; _volumeNode = null; _videoId = null;
    }

    public void SetVolume(float volume)
    {
        _volume = Math.Clamp(volume, 0f, 1f);
        // _volume is written outside the lock and is read under it when a new track starts, so a
        // new track always starts at the latest clamped value.
        lock (_lock) if (_volumeNode is not null) _volumeNode.Volume = _volume;  // takes effect now, not at next track
    }

    public void SetDevice(string? label)
    {
        // The label is stored even when nothing is playing, so the next Play opens the new device.
        if (label == _deviceLabel) return;
        _deviceLabel = label;
        lock (_lock)
        {
            if (_reader is null || _videoId is null || _out is null) return;
            // Rebind to the new device by restarting at the current position.
            var v = _videoId; var pos = (long)_reader.CurrentTime.TotalMilliseconds;
            var wasPlaying = _out.PlaybackState == PlaybackState.Playing;
            StopLocked();
            // Play runs without being awaited. It takes the same lock only after an await, so it
            // cannot deadlock on this lock.
            if (wasPlaying) _ = Play(v, pos);
        }
    }

    private static string Friendly(Exception ex) => ex switch
    {
        InvalidOperationException ioe => ioe.Message,          // already Turkish
        VideoUnplayableException => "Bu video çalınamıyor (yaş sınırı, bölge kısıtlaması veya özel video).",
        HttpRequestException => "YouTube'a ulaşılamadı.",
        _ => "Şarkı çalınamadı.",
    };

    public void Dispose() => Stop();
}
