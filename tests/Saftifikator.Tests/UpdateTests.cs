/*
 * Runs UpdateService against serve.sh, started once per test-class instance on a free local port
 * with its own temp feed folder. The constructor picks the port, starts the server and waits until
 * it accepts connections, and Dispose kills the whole process tree. Each test calls Feed to
 * publish a version before checking.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Saftifikator.Core;
using Saftifikator.Core.Update;

namespace Saftifikator.Tests;

/// <summary>UpdateService against the update server stand-in (stubs/UpdateServer/serve.sh) serving a feed of its own.</summary>
public sealed class UpdateTests : IDisposable
{
    readonly string _feed = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "saft-feed-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Process _server;
    readonly string _url;

    public UpdateTests()
    {
        // Binding to port 0 lets the OS choose a free port, which is released just before serve.sh
        // binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://127.0.0.1:{port}/";
        _server = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(DeltaTests.Root, "stubs/UpdateServer/serve.sh")}\" {port} \"{_feed}\"") { RedirectStandardError = true })!;
        // Polls up to 50 times at 100 ms, about five seconds, for the server to accept a
        // connection. If it never does, the tests go on and fail on their own assertions.
        for (var i = 0; i < 50; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose() { _server.Kill(true); _server.Dispose(); }

    void Feed(string version)
    {
        File.WriteAllText(Path.Combine(_feed, "feed.json"), $$"""{ "version": "{{version}}", "installer": "setup-{{version}}.exe" }""");
        // The installer is plain text, so it cannot pass a signature check.
        File.WriteAllText(Path.Combine(_feed, $"setup-{version}.exe"), "not signed");
    }

    [Fact]
    public async Task The_same_version_is_no_update_and_a_quiet_check_without_a_server_says_nothing()
    {
        Feed(SaftifikatorProduct.Version);
        var info = await new UpdateService(_url).CheckAsync(byUser: true);
        // An equal version gives an info whose Version is null and whose message says this is the
        // newest version.
        Assert.Null(info!.Version);
        Assert.Contains("най-новата версия", info.Message);
        // No server is expected on port 9. A background check returns null there, while a check by
        // the user reports no connection.
        Assert.Null(await new UpdateService("http://127.0.0.1:9/").CheckAsync(byUser: false));
        Assert.StartsWith("Няма връзка", (await new UpdateService("http://127.0.0.1:9/").CheckAsync(byUser: true))!.Message);
    }

    [Fact]
    public async Task A_newer_unsigned_installer_is_downloaded_and_not_accepted()
    {
        Feed("99.1.0");
        var updates = new UpdateService(_url);
        var info = await updates.CheckAsync(byUser: true);
        Assert.Equal(("99.1.0", false), (info!.Version, info.Ready));
        Assert.Contains("не е подписана от КУРТАКОВ ТРЕЙД ООД", info.Message);
        // The rejected installer must not be kept in the Updates folder or queued to apply at the
        // next start.
        Assert.False(File.Exists(Path.Combine(AppPaths.Data, "Updates", "setup-99.1.0.exe")));
        Assert.Null(updates.ReadyToApplyAtStart());
        Assert.False(updates.LastApplyFailed);
    }
}
