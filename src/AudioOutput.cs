/*
 * Keeps a one-second ring buffer of 48 kHz 16-bit stereo PCM. Write fills it from any thread, and
 * a background render thread drains it into a WASAPI shared-mode client. The thread starts on the
 * first Write and exits after 5 s without data; the next Write starts a new one. Ring state is
 * guarded by _lock. _restart is set by SetDevice or by endpoint notifications, and it makes Render
 * return so that Run opens a new session on the current device.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace VoiceChat.Client;

// Plays 16-bit stereo PCM through the chosen output over WASAPI shared mode.
internal sealed class AudioOutput : IDisposable, IMMNotificationClient
{
    private const int Rate = 48000, Channels = 2, BytesPerFrame = 4;
    /// <summary>
    /// 48 frames per ms, each 4 bytes: 2 channels of 2 bytes.
    /// </summary>
    private const int FramesPerMs = Rate / 1000;
    private const int PrefillMs = 40;
    private const int MaxMs = 160, TrimToMs = 60;
    private const int TargetPaddingMs = 20;
    private static readonly Guid SessionId = Guid.Empty;
    private static readonly byte[] Silence = new byte[Rate * BytesPerFrame];
    private const int IdleStopMs = 5000;

    /// <summary>
    /// One second is 48000 frames × 4 = 192000 bytes. _read is the oldest byte's index and _count
    /// the number of bytes stored.
    /// </summary>
    private readonly byte[] _ring = new byte[Rate * BytesPerFrame];
    private int _read, _count;
    private bool _buffering = true;
    private readonly object _lock = new();
    private readonly MMDeviceEnumerator _devices = new();
    private readonly AutoResetEvent _wake = new(false);
    private long _lastData;

    public AudioOutput()
    {
        try { _devices.RegisterEndpointNotificationCallback(this); } catch { }
    }

    private string? _label;
    private volatile bool _restart;
    private Thread? _thread;
    private volatile bool _disposed;

    // Switch output device; the render loop reopens on its own thread.
    public void SetDevice(string? label)
    {
        label = string.IsNullOrWhiteSpace(label) ? null : label;
        // A label equal to the current one, including null to null, is a no-op and does not reopen
        // the device.
        if (label == _label) return;
        _label = label;
        _restart = true;
    }

    public void Write(byte[] data, int len)
    {
        // Drops a trailing partial frame; for example, 1027 bytes become 1024.
        len -= len % BytesPerFrame;
        if (len <= 0) return;
        lock (_lock)
        {
            // Keep the newest audio: newest-wins beats adding delay.
            int off = Math.Max(0, len - _ring.Length);
            for (int i = off; i < len; i++)
            {
                _ring[(_read + _count) % _ring.Length] = data[i];
                if (_count < _ring.Length) _count++;
                else _read = (_read + 1) % _ring.Length;
            }
            _lastData = Environment.TickCount64;
            // The thread is started under the lock, so two concurrent writers cannot start two
            // render threads.
            if (_thread == null && !_disposed)
            {
                _thread = new Thread(Run) { IsBackground = true, Name = "Hop ses çıkışı" };
                _thread.Start();
            }
        }
        _wake.Set();
    }

    private void Run()
    {
        while (!_disposed)
        {
            // False from Render means idle and ends the thread. Exceptions such as a device
            // failure are swallowed, and the session is retried after the wait.
            try { if (!Render()) break; }
            catch { }
            // No sender for a while: let the device go until more audio shows up.
            lock (_lock)
            {
                // This idle check covers a Render that ended through an exception or a restart.
                if (Environment.TickCount64 - _lastData > IdleStopMs)
                {
                    _thread = null;
                    break;
                }
            }
            // Waits up to 500 ms, or until Write or Dispose signals.
            _wake.WaitOne(500);
        }
    }

    // One WASAPI session. Returns false when playback went idle, true when it
    // ended for a device change or disposal.
    private bool Render()
    {
        // Cleared before the device is opened, so a change that arrives during setup still forces
        // another restart.
        _restart = false;
        using var dev = FindDevice(_label);
        using var client = dev.AudioClient;
        var format = new WaveFormat(Rate, 16, Channels);
        client.Initialize(
            AudioClientShareMode.Shared,
            AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
            30 * TimeSpan.TicksPerMillisecond, 0, format, SessionId);
        var render = client.AudioRenderClient;
        int bufFrames = client.BufferSize;
        client.Start();
        try
        {
            while (!_disposed && !_restart)
            {
                Thread.Sleep(2);
                // Keeps at most 20 ms (960 frames) queued in the device, or less if its buffer is
                // smaller. For example, padding 700 leaves avail 260 frames.
                int avail = Math.Min(bufFrames, TargetPaddingMs * FramesPerMs) - client.CurrentPadding;
                if (avail <= 0) continue;

                lock (_lock)
                {
                    // The loop exits only when the ring is empty and no data has come for 5 s.
                    // Clearing _thread under the lock lets the next Write start a fresh thread.
                    if (_count == 0 && Environment.TickCount64 - _lastData > IdleStopMs)
                    {
                        _thread = null;
                        return false;
                    }
                    // Above 160 ms (30720 bytes) the oldest audio is dropped, leaving 60 ms (11520
                    // bytes).
                    if (_count > MaxMs * FramesPerMs * BytesPerFrame)
                    {   // backlog: newest wins
                        int drop = _count - TrimToMs * FramesPerMs * BytesPerFrame;
                        _read = (_read + drop) % _ring.Length;
                        _count -= drop;
                    }
                    // Playback starts once 40 ms (7680 bytes) has built up.
                    if (_buffering && _count >= PrefillMs * FramesPerMs * BytesPerFrame) _buffering = false;

                    var ptr = render.GetBuffer(avail);
                    // While buffering, the whole request is filled with silence.
                    int fill = _buffering ? 0 : Math.Min(avail, _count / BytesPerFrame);
                    if (fill > 0)
                    {
                        int bytes = fill * BytesPerFrame;
                        // The copy may wrap around: first up to the end of the ring, then the rest
                        // from index 0.
                        int first = Math.Min(bytes, _ring.Length - _read);
                        Marshal.Copy(_ring, _read, ptr, first);
                        if (bytes > first) Marshal.Copy(_ring, 0, ptr + first, bytes - first);
                        _read = (_read + bytes) % _ring.Length;
                        _count -= bytes;
                    }
                    if (fill < avail)
                    {
                        Marshal.Copy(Silence, 0, ptr + fill * BytesPerFrame, (avail - fill) * BytesPerFrame);
                        // An underrun switches back to buffering, so after a gap playback again
                        // waits for 40 ms.
                        if (!_buffering) _buffering = true;   // underrun: refill
                    }
                    render.ReleaseBuffer(avail, AudioClientBufferFlags.None);
                }
            }
        }
        finally { try { client.Stop(); } catch { } }
        return true;
    }

    /// <summary>
    /// Matches friendly names case-insensitively among active render endpoints and disposes each
    /// non-match. With a null label or no match it returns the default multimedia render device.
    /// The caller disposes the result.
    /// </summary>
    internal static NAudio.CoreAudioApi.MMDevice FindDevice(string? label)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (label != null)
        {
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                if (string.Equals(d.FriendlyName, label, StringComparison.OrdinalIgnoreCase)) return d;
                d.Dispose();
            }
        }
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }

    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Follows default-device changes only while no device is named.
        if (flow == DataFlow.Render && role == Role.Multimedia && _label == null) _restart = true;
    }
    /// <summary>
    /// With a named device, any endpoint state change reopens the session, which falls back to the
    /// default or returns to the named device.
    /// </summary>
    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) { if (_label != null) _restart = true; }
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) { }
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) { }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    public void Dispose()
    {
        // Ends both Run and Render loops; the join waits up to 1 s.
        _disposed = true;
        _wake.Set();
        try { _devices.UnregisterEndpointNotificationCallback(this); } catch { }
        _thread?.Join(1000);
    }
}
