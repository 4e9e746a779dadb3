/*
 * Runs an UpdaterPipeServer over the test pipe factory with an installer that only records paths,
 * and sends two updates in turn, each through a new UpdaterClient. The recorded paths must come
 * out in the order they were sent.
 */
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.Updater.Service;
using Tests.Support;
using Xunit;

namespace Tests.Windows;

public class UpdaterServiceTests
{
    /// <summary>
    /// Records the paths it is asked to install; Installer reads the registry first.
    /// </summary>
    private sealed class RecordingInstaller : IInstaller
    {
        public List<string> Paths { get; } = [];
        public bool RunFromPath(string path) { Paths.Add(path); return true; }
    }

    [Fact]
    public async Task UpdaterServiceRunsTwoUpdatesInARow()
    {
        var installer = new RecordingInstaller();
        // The pipe server is created unstarted, so it only starts when server.Start() below is
        // called.
        using var server = new UpdaterPipeServer(installer, new TestPipeServerFactory(ServiceConstants.UpdateServicePipeName).Create(start: false));
        server.Start();

        foreach (var path in new[] { "first.msi", "second.msi" })
        {
            // A new client per update, disposed at the end of each pass, so the second update
            // needs the server to accept a fresh connection after the first.
            using var client = new UpdaterClient();
            client.Start();
            Assert.True(await client.TryUpdateAsync(path).WaitAsync(TimeSpan.FromSeconds(10)));
        }

        Assert.Equal(["first.msi", "second.msi"], installer.Paths);
    }
}
