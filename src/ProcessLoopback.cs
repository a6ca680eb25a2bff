using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace VoiceChat.Client;

// The sound of one process tree, or of everything but one, from Windows' process-loopback
// audio client (Windows 10 build 20348 and later).
public static class ProcessLoopback
{
    private const string VirtualDevice = @"VAD\Process_Loopback";
    private const int ActivationTypeProcessLoopback = 1;
    /// <summary>100 ms of device buffer, in 100-ns units.</summary>
    private const long BufferDuration = 100 * TimeSpan.TicksPerMillisecond;

    public static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);

    /// <summary>Only that process tree, or everything but that process tree.</summary>
    public enum Mode { Include, Exclude }

    /// <summary>
    /// Hands on 48 kHz 16-bit stereo PCM, the format that /play takes, as (buffer, byte count,
    /// silent) until the token is cancelled. A failure throws.
    /// </summary>
    public static void Capture(int pid, Mode mode, Action<byte[], int, bool> onData, CancellationToken token)
    {
        using var client = new AudioClient(Activate(pid, mode, token));
        var format = new WaveFormat(48000, 16, 2);
        client.Initialize(AudioClientShareMode.Shared,
            AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
            BufferDuration, 0, format, Guid.Empty);
        using var ready = new AutoResetEvent(false);
        client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
        var capture = client.AudioCaptureClient;
        var buffer = Array.Empty<byte>();
        client.Start();
        try
        {
            while (!token.IsCancellationRequested)
            {
                WaitHandle.WaitAny([ready, token.WaitHandle], 100);
                while (!token.IsCancellationRequested && capture.GetNextPacketSize() > 0)
                {
                    var data = capture.GetBuffer(out int frames, out var flags);
                    int len = frames * format.BlockAlign;
                    if (buffer.Length < len) buffer = new byte[len];
                    Marshal.Copy(data, buffer, 0, len);
                    // The packet is released before it is handed on, since the send may block.
                    capture.ReleaseBuffer(frames);
                    onData(buffer, len, flags.HasFlag(AudioClientBufferFlags.Silent));
                }
            }
        }
        finally { client.Stop(); }
    }

    private static IAudioClient Activate(int pid, Mode mode, CancellationToken token)
    {
        var parameters = new ActivationParams
        {
            ActivationType = ActivationTypeProcessLoopback,
            TargetProcessId = (uint)pid,
            ProcessLoopbackMode = mode == Mode.Include ? 0 : 1,
        };
        int size = Marshal.SizeOf<ActivationParams>();
        IntPtr blob = Marshal.AllocHGlobal(size);
        IntPtr variant = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariant>());
        try
        {
            Marshal.StructureToPtr(parameters, blob, false);
            Marshal.StructureToPtr(new PropVariant
            {
                vt = (short)VarEnum.VT_BLOB,
                blobVal = new Blob { Length = size, Data = blob },
            }, variant, false);
            // The call copies the parameters, so freeing them need not wait for the completion.
            var completion = new Completion();
            ActivateAudioInterfaceAsync(VirtualDevice, typeof(IAudioClient).GUID, variant, completion, out var operation);
            completion.Done.Wait(token);
            operation.GetActivateResult(out int hr, out object activated);
            Marshal.ThrowExceptionForHR(hr);
            return (IAudioClient)activated;
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>AUDIOCLIENT_ACTIVATION_PARAMS with its PROCESS_LOOPBACK_PARAMS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    // The completion may come on any thread, so the handler is agile. NAudio keeps IAgileObject
    // to itself.
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new();
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) => Done.Set();
    }

    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAgileObject
    {
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);
}
