/*
 * These tests run the update download against a local HttpListener that logs each request method,
 * and wait on a semaphore that each finished download releases, so assertions run only once a run
 * is over. ServePackage finds a free port, starts the listener and answers requests one at a time
 * on a background task. CheckedUpdateLogic swaps installer checking for a settable flag plus a
 * file check, and reports starting the update as a success without doing anything. The first test
 * checks that a package that failed verification is fetched again with GET; the second checks the
 * same after a cached run whose handler threw.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Tests.App;
using Xunit;

namespace Tests.Logic;

/// <summary>
/// The update download as VersionUpdateLogic runs it, from an HTTP server on 127.0.0.1 that gives
/// its package an ETag and answers HEAD as GET without the body.
/// </summary>
public class AutoUpdateTests
{
    /// <summary>
    /// Signals each finished download, after the downloader has cleared its busy flag.
    /// </summary>
    private sealed class SignalingDownloader(string path) : FileDownloader(path)
    {
        /// <summary>
        /// It starts with no permits and each download adds one, so each WaitAsync uses up one
        /// finished run; false means none finished within the timeout.
        /// </summary>
        public SemaphoreSlim Finished { get; } = new(0);

        protected override async Task DownloadFileAsync(string url, string? filePath, bool forceUpdate)
        {
            await base.DownloadFileAsync(url, filePath, forceUpdate);
            Finished.Release();
        }
    }

    private sealed class CheckedUpdateLogic(string path, FileDownloader downloader) : VersionUpdateLogic(new MemorySettings(), path, downloader)
    {
        public bool Verified { get; set; }
        /// <summary>
        /// Verified starts false, so the first run fails verification even though the file is on
        /// disk.
        /// </summary>
        protected override Task<bool> VerifyInstallerAsync(string filePath) => Task.FromResult(Verified && File.Exists(filePath));
        /// <summary>
        /// Returning success here means no installer is ever launched during a test.
        /// </summary>
        public override Task<(bool, ErrorMessage?)> StartUpdatingAsync() => Task.FromResult((true, (ErrorMessage?)null));
    }

    private static (HttpListener Server, string Url, List<string> Methods) ServePackage()
    {
        // Port 0 makes the OS pick a free port, and stopping the probe frees it so the
        // HttpListener can bind that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        var methods = new List<string>();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // The list is filled on the server task while the test thread reads it, so the
                // adds are locked.
                lock (methods) methods.Add(context.Request.HttpMethod);
                // Every answer carries the same ETag, so between runs the package never looks
                // changed.
                context.Response.AddHeader("ETag", "\"v1\"");
                if (context.Request.HttpMethod == "GET")
                    await context.Response.OutputStream.WriteAsync("installer"u8.ToArray());
                context.Response.Close();
            }
        });
        // The listener ignores the path, so any name under the prefix gets the same package.
        return (server, prefix + "client.msi", methods);
    }

    [Fact]
    public async Task UnverifiedInstallerIsReportedAndDownloadedAgain()
    {
        var (server, url, methods) = ServePackage();
        using var listener = server;
        // A folder that does not exist yet, named without a separator at its end.
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "updates");
        var downloader = new SignalingDownloader(folder);
        var logic = new CheckedUpdateLogic(folder, downloader);
        var states = new List<UpdateClientState>();
        logic.UpdateStateChangedAsync += result => { lock (states) states.Add(result.State); return Task.CompletedTask; };

        // With Verified still false, this run should go Downloading then Error.
        await logic.TriggerVersionUpdateAsync(url, false);
        Assert.True(await downloader.Finished.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal([UpdateClientState.Downloading, UpdateClientState.Error], states);
        // A second downloader, e.g. the service's, after the first has sent its requests.
        _ = new FileDownloader(folder);

        // Now the second run must verify and end in Complete.
        logic.Verified = true;
        await logic.TriggerVersionUpdateAsync(url, false);
        Assert.True(await downloader.Finished.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(UpdateClientState.Complete, states[^1]);
        // Both runs used GET, so the unverified package was not reused through a HEAD check.
        Assert.Equal(["GET", "GET"], methods);
        Assert.True(logic.HasPendingVersionUpdate());
    }

    [Fact]
    public async Task CachedPackageWhoseHandlerFailedIsDownloadedAgain()
    {
        var (server, url, methods) = ServePackage();
        using var listener = server;
        var folder = Directory.CreateTempSubdirectory().FullName;
        var downloader = new SignalingDownloader(folder);
        var completions = new List<(bool Cached, bool Exists)>();
        downloader.OnDownloadCompletedAsync += (path, _, cached) =>
        {
            completions.Add((cached, File.Exists(path)));
            // Only the second completion throws, and that is the cached one.
            return cached && completions.Count == 2 ? throw new IOException("install failed") : Task.CompletedTask;
        };

        // Run one fetches by GET, run two checks by HEAD and sees the same ETag, and run three
        // must fetch again by GET.
        for (var i = 0; i < 3; i++)
        {
            downloader.Download(url, false);
            Assert.True(await downloader.Finished.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        // The failed cached run deleted the package, so the third run fetches it anew.
        Assert.Equal([(false, true), (true, true), (false, true)], completions);
        Assert.Equal(["GET", "HEAD", "GET"], methods);
    }
}
