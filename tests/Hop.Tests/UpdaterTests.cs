using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using VoiceChat.Client;
using Xunit;

namespace Hop.Tests;

// get_update and apply_update, against a feed served on 127.0.0.1. HOP_UPDATE_URL is read only
// by these tests, which run one after another.
public class UpdaterTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer bytes");
    private readonly HttpListener _server = new();
    private readonly string _address = $"http://127.0.0.1:{FreePort()}/";
    private readonly BlockingCollection<string> _served = new();
    private readonly BlockingCollection<(string State, string? Version)> _states = new();
    private string _feed = "";

    public UpdaterTests()
    {
        _server.Prefixes.Add(_address);
        _server.Start();
        _ = Task.Run(Serve);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is released again for HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch { return; }
            var path = context.Request.Url!.AbsolutePath;
            var body = path == "/feed.json" ? Encoding.UTF8.GetBytes(_feed) : Installer;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            // Added only after the response is closed, so a taken path means it was fully sent.
            _served.Add(path);
        }
    }

    private Updater Start(string feedAddress)
    {
        // The variable is process-wide, and it is set before the Updater is created.
        Environment.SetEnvironmentVariable("HOP_UPDATE_URL", feedAddress);
        var updater = new Updater((action, data) =>
        {
            // Every callback must be an update_state.
            Assert.Equal("update_state", action);
            var json = JsonSerializer.SerializeToElement(data);
            _states.Add((json.GetProperty("state").GetString()!, json.GetProperty("version").GetString()));
        });
        updater.Start();
        return updater;
    }

    private (string State, string? Version) NextState()
    {
        Assert.True(_states.TryTake(out var state, TimeSpan.FromSeconds(20)), "no update_state in time");
        return state;
    }

    [Fact]
    public void NewerVersionIsDownloadedUntilReady()
    {
        // A bare file name must resolve against the feed address. Any path other than the feed
        // gets the installer bytes.
        _feed = """{"version": "99.0.0", "url": "HopSetup-99.0.0.exe"}""";
        Start(_address + "feed.json");

        Assert.Equal(("downloading", "99.0.0"), NextState());
        Assert.Equal(("ready", "99.0.0"), NextState());
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Hop", "update", "HopSetup-99.0.0.exe");
        // The installer lands under LocalApplicationData/Hop/update, keeping the file name from
        // the url.
        Assert.Equal(Installer, File.ReadAllBytes(file));
    }

    [Fact]
    public void OlderVersionLeavesNothingToApply()
    {
        _feed = """{"version": "0.1", "url": "HopSetup-0.1.exe"}""";
        var updater = Start(_address + "feed.json");

        Assert.True(_served.TryTake(out var path, TimeSpan.FromSeconds(20)));
        Assert.Equal("/feed.json", path);
        // Gives the updater time to finish with the feed before its state is asked for.
        Thread.Sleep(500);
        updater.SendState();
        Assert.Equal("none", NextState().State);
        Assert.False(updater.PrepareApply());
        // Nothing was fetched after the feed, so no installer was downloaded.
        Assert.Empty(_served);
    }

    [Fact]
    public void UnreachableFeedGivesError()
    {
        // A freshly freed port has no listener, so the connection fails and the state is an error
        // with no version.
        Start($"http://127.0.0.1:{FreePort()}/feed.json");
        Assert.Equal(("error", null), NextState());
    }

    public void Dispose()
    {
        // Cleared so no later test inherits this feed address.
        Environment.SetEnvironmentVariable("HOP_UPDATE_URL", null);
        _server.Close();
    }
}
