/*
 * Runs the activation client and the local licence service against endpoints opened on loopback
 * inside each test. One endpoint is a bare TCP listener that never replies. The other is a
 * one-shot HttpListener that returns a chosen status and body, then stops. The status test checks
 * how a silent server and an HTML 503 page are classified. The download test serves the same body
 * twice. The first manifest carries the hash of other bytes and the second carries the body's own
 * hash, so only the second download may be kept in the temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Wellalia.Licensing;

namespace Wellalia.Licensing.Tests;

/// <summary>
/// The library as its caller uses it: a service over a temporary state folder, talking to a
/// server address on this machine. No licence is made, so every check stays in force.
/// </summary>
public sealed class LocalLicenseServiceTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("wellalia-");

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public async Task A_status_check_that_times_out_or_meets_a_server_fault_is_a_transient_failure()
    {
        // Port 0 lets the OS pick a free port. Connections are queued but never answered, so the
        // 300 ms HttpClient timeout fires.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var client = new WellaliaOnlineActivationClient(
                new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) },
                new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/licensing/activate"));
            Assert.Equal(WellaliaOnlineLicenseFailureReason.Timeout, (await client.CheckStatusAsync(StatusRequest(), default)).FailureReason);
        }
        finally
        {
            // Stopping in finally frees the port even when the assert fails.
            silent.Stop();
        }

        var (endpoint, served) = ServeOnce(503, "<html>down</html>"u8.ToArray());
        // The endpoint ends in a slash, so "activate" resolves to /api/licensing/activate under
        // the listener's prefix.
        var status = await new WellaliaOnlineActivationClient(null, new Uri(endpoint, "activate")).CheckStatusAsync(StatusRequest(), default);
        // Awaiting served ensures the listener answered and stopped before the result is checked.
        await served;
        Assert.False(status.IsValid);
        Assert.Equal(WellaliaOnlineLicenseFailureReason.NetworkUnavailable, status.FailureReason);
    }

    [Fact]
    public async Task An_update_download_is_reported_only_when_its_SHA256_matches_the_manifest()
    {
        var body = "new release"u8.ToArray();
        var destination = Path.Combine(_folder.FullName, "updates", "setup.exe");

        var (endpoint, served) = ServeOnce(200, body);
        var wrong = await NewService(new WellaliaOnlineActivationClient(null, endpoint))
            .DownloadUpdateAsync(Manifest(endpoint, Convert.ToHexString(SHA256.HashData("other"u8))), destination);
        await served;
        Assert.False(wrong.IsDownloaded);
        // A mismatched hash must leave neither the final file nor its .part file behind.
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ".part"));

        (endpoint, served) = ServeOnce(200, body);
        var progress = new List<string>();
        // SyncProgress calls back at once. Progress<T> posts its reports elsewhere, so they could
        // arrive after the await and leave the list short.
        var right = await NewService(new WellaliaOnlineActivationClient(null, endpoint))
            .DownloadUpdateAsync(Manifest(endpoint, Convert.ToHexString(SHA256.HashData(body))), destination, new SyncProgress(p => progress.Add(p.Stage)));
        await served;
        Assert.True(right.IsDownloaded, right.Message);
        Assert.Equal(body, await File.ReadAllBytesAsync(destination));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(body)), right.Sha256, ignoreCase: true);
        // Download may be reported many times; Distinct keeps the first of each stage in order.
        Assert.Equal(["Download", "Verify"], progress.Distinct());
    }

    /// <summary>
    /// Each service gets a fresh random secret and keeps its state in this test's folder.
    /// </summary>
    private WellaliaLocalLicenseService NewService(WellaliaOnlineActivationClient client)
        => new(
            new WellaliaLocalLicenseOptions(
                new WellaliaProductProfile("MDRS", "Madrasati", "MDRS"),
                _folder.FullName,
                "license.json",
                Guid.NewGuid().ToString("N")),
            client);

    private static WellaliaOnlineLicenseStatusRequest StatusRequest()
        => new("MDRS", "1.0.0", WellaliaMachineCode.Current(), "MDRS-AAAA-BBBB-CCCC", DateTime.UtcNow, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The size 11 matches the 11 UTF-8 bytes of "new release". The file URL resolves to
    /// /api/licensing/files/setup.exe, which the one-shot listener also answers.
    /// </summary>
    private static WellaliaReleaseManifest Manifest(Uri endpoint, string sha256)
        => new("MDRS", "Madrasati", "1.1.0", "Stable", "Update", "Notes", "setup.exe", false, DateTime.UtcNow, 11, sha256, new Uri(endpoint, "files/setup.exe").ToString());

    /// <summary>Answers the next request on a free loopback port with the given status and body.</summary>
    private static (Uri Endpoint, Task Served) ServeOnce(int status, byte[] body)
    {
        // The listener is opened only to learn a free port, then stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Only one request is served, so each download needs its own ServeOnce call.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response ends the body, so the client reads exactly the bytes written.
            context.Response.Close();
            listener.Stop();
        });
        return (new Uri($"http://127.0.0.1:{port}/api/licensing/"), served);
    }

    private sealed class SyncProgress(Action<WellaliaReleaseDownloadProgress> report) : IProgress<WellaliaReleaseDownloadProgress>
    {
        public void Report(WellaliaReleaseDownloadProgress value) => report(value);
    }
}
