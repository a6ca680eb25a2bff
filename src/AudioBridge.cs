/*
 * Accepts loopback TCP connections and hand-parses one HTTP GET per connection. It checks the
 * Origin header and a `t` query value against the per-instance random token, then completes the
 * WebSocket handshake itself. Each connection runs on its own task: `/play` passes received frames
 * to the shared AudioOutput, and `/capture` streams process-loopback audio back as binary
 * messages. Call Start before reading Port or Url. Dispose cancels the shared token, which ends
 * the accept loop and, through linked tokens, every open play and capture loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace VoiceChat.Client;

// Local-only audio bridge. Serves `ws://127.0.0.1:<port>/play` for PCM playback
// and `/capture` for screen-share sound. Loopback-bound, origin- and token-gated.
public sealed class AudioBridge : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Start reads the chosen one back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();
    private readonly AudioOutput _output = new();
    private readonly string _origin;
    /// <summary>
    /// Token source of the current `/play` connection; a newer connection replaces it and cancels
    /// it.
    /// </summary>
    private CancellationTokenSource? _player;

    public int Port { get; private set; }
    public string Url => $"ws://127.0.0.1:{Port}";
    /// <summary>
    /// 16 random bytes become a 32-character hex string, new for each bridge instance.
    /// </summary>
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public AudioBridge(string origin = "http://localhost") => _origin = origin;

    public void Start()
    {
        _listener.Start();
        // Port stays 0 until this runs.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Fire-and-forget: the loop runs until _cts is cancelled or the accept call throws.
        _ = AcceptLoop();
    }

    public void SetOutputDevice(string label) => _output.SetDevice(label);

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Any accept failure, including cancellation or the listener being stopped, ends the
            // loop for good.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; }
            // Each connection runs on the thread pool, so a slow handshake does not hold up
            // further accepts.
            _ = Task.Run(() => Handle(client));
        }
    }

    private async Task Handle(TcpClient client)
    {
        using var conn = client;
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            var req = await ReadRequest(stream);
            if (req == null) return;
            var (path, query, headers) = req.Value;

            // Rejects the request if Origin is missing or is not exactly the configured origin (a
            // case-sensitive compare), if the token is missing or different, or if there is no
            // WebSocket key. FixedTimeEquals returns false when the lengths differ.
            if (!headers.TryGetValue("Origin", out var origin) || origin != _origin ||
                !query.TryGetValue("t", out var tok) ||
                !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(tok), Encoding.ASCII.GetBytes(Token)) ||
                !headers.TryGetValue("Sec-WebSocket-Key", out var key))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }

            // The accept value is base64 of the SHA-1 of the client key joined with the fixed GUID
            // that the WebSocket protocol defines.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));

            // A zero KeepAliveInterval turns off pings. Any path other than `/play` or `/capture`
            // still gets upgraded, and the socket is then simply disposed.
            using var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero });
            if (path == "/play")
                await PlayLoop(ws);
            else if (path == "/capture")
                await CaptureLoop(ws, query);
        }
        catch { }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line is consumed, because the WebSocket
    /// reads the rest of this stream. Returns null on EOF or on any method other than GET. At the 8
    /// KiB cap it parses whatever it has read.
    /// </summary>
    private static async Task<(string Path, Dictionary<string, string> Query, Dictionary<string, string> Headers)?> ReadRequest(NetworkStream stream)
    {
        var buf = new List<byte>(1024);
        var one = new byte[1];
        while (buf.Count < 8 * 1024)
        {
            if (await stream.ReadAsync(one.AsMemory()) == 0) return null;
            buf.Add(one[0]);
            int n = buf.Count;
            // Stops at the first CRLF CRLF, which ends the headers.
            if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n') break;
        }
        var lines = Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 3 || first[0] != "GET") return null;
        string target = first[1], path = target, rawQ = "";
        int qi = target.IndexOf('?');
        // For example, target "/capture?t=AB&hwnd=12" gives path "/capture" and rawQ
        // "t=AB&hwnd=12".
        if (qi >= 0) { path = target[..qi]; rawQ = target[(qi + 1)..]; }
        var query = new Dictionary<string, string>();
        if (qi >= 0)
            foreach (var part in rawQ.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                // A repeated key keeps its last value, and a key with no '=' maps to "".
                query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in lines.Skip(1))
        {
            int i = h.IndexOf(':');
            // Header names match case-insensitively and the last duplicate wins. Lines with no
            // colon, or with a colon first, are skipped.
            if (i > 0) headers[h[..i].Trim()] = h[(i + 1)..].Trim();
        }
        return (path, query, headers);
    }

    // PCM frames from the page -> the speakers, newest-wins.
    private async Task PlayLoop(WebSocket ws)
    {
        var mine = new CancellationTokenSource();
        // Swaps in this connection's source and cancels the previous player's, so only the newest
        // `/play` connection feeds the output.
        Interlocked.Exchange(ref _player, mine)?.Cancel();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(mine.Token, _cts.Token);
        try
        {
            var buf = new byte[64 * 1024];
            int len = 0;
            while (ws.State == WebSocketState.Open)
            {
                // Receives into the tail of buf, so the fragments of one message build up in
                // order.
                var r = await ws.ReceiveAsync(buf.AsMemory(len), linked.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                len += r.Count;
                // Flushes at the end of each message, or when the 64 KiB buffer is full, so longer
                // messages reach the output in 64 KiB pieces.
                if (r.EndOfMessage || len >= buf.Length)
                {
                    _output.Write(buf, len);
                    len = 0;
                }
            }
        }
        finally { Interlocked.CompareExchange(ref _player, null, mine); }
    }

    // The shared display's own audio, sent to the page as binary frames.
    private async Task CaptureLoop(WebSocket ws, Dictionary<string, string> query)
    {
        // Without process loopback support, the page gets a close carrying "unsupported" instead
        // of a silent stream.
        if (!ProcessLoopback.Supported)
        {
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unsupported", CancellationToken.None);
            return;
        }

        // By default capture everything except this process tree. When a window is
        // named and belongs to another process (not ours, not a WebView2), capture
        // only that process.
        int pid = Environment.ProcessId;
        var mode = ProcessLoopback.Mode.Exclude;
        // hwnd must parse as a nonzero integer; otherwise the default applies, which excludes this
        // process's tree.
        if (query.TryGetValue("hwnd", out var hwnd) && long.TryParse(hwnd, out var h) && h != 0)
        {
            GetWindowThreadProcessId((IntPtr)h, out var owner);
            // A window owned by this process or by a WebView2 process keeps exclude mode.
            if (owner != 0 && owner != (uint)Environment.ProcessId && !IsWebView((int)owner))
            {
                pid = (int)owner;
                mode = ProcessLoopback.Mode.Include;
            }
        }

        // Every exit path ends the WebSocket, not only a failure: when the capture
        // thread stops first, the page would otherwise keep reading a dead socket.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);

        // Watch for the close frame; it ends the capture too.
        var reader = Task.Run(async () =>
        {
            // Incoming payloads are thrown away; only a close frame, an error or cancellation
            // matters here.
            var tmp = new byte[256];
            try
            {
                while (ws.State == WebSocketState.Open &&
                       (await ws.ReceiveAsync(tmp, stop.Token)).MessageType != WebSocketMessageType.Close) { }
            }
            catch { }
            // However the read ends, cancelling stop also ends the capture.
            stop.Cancel();
        });

        var thread = new Thread(() =>
        {
            try
            {
                // The callback runs on the capture thread and sends each non-silent buffer
                // synchronously, so capture waits for each send to finish. Silent buffers and
                // writes after the socket leaves Open are dropped.
                ProcessLoopback.Capture(pid, mode, (data, len, silent) =>
                {
                    if (silent || ws.State != WebSocketState.Open) return;
                    ws.SendAsync(data.AsMemory(0, len), WebSocketMessageType.Binary, true, stop.Token)
                      .AsTask().GetAwaiter().GetResult();
                }, stop.Token);
            }
            catch { }
            // The handler disposes stop once its 2 s wait is over, so a late return finds it gone.
            try { stop.Cancel(); } catch (ObjectDisposedException) { }
        })
        { IsBackground = true, Name = "Hop ekran sesi yakalama" };
        thread.Start();

        // The reader ends on a close frame, an error, or stop being cancelled by the capture
        // thread. After that, the capture thread gets up to 2 s to return.
        await reader;
        thread.Join(2000);
        // If the capture side stopped first, the socket is still open and is closed normally here.
        if (ws.State == WebSocketState.Open)
        {
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        }
    }

    /// <summary>
    /// Win32 lookup of the process that owns a window handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    // WebView2 processes play the call audio; capturing them would echo it back.
    private static bool IsWebView(int pid)
    {
        try
        {
            // GetProcessById throws once the process is gone; that case counts as not a WebView.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return process.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public void Dispose()
    {
        // Cancelling _cts ends the accept loop and every loop whose token is linked to it.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        _output.Dispose();
    }
}
