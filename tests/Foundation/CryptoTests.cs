/*
 * Checks that TelemetrySpool entries written by separate instances on one directory are read back
 * by a later instance. An entry whose stored bytes were changed is left out of the read and
 * counted as corrupt.
 */
using Shared.Telemetry.Uplink;
using Xunit;

namespace Tests.Foundation;

public class CryptoTests
{
    [Fact]
    public void SpooledTelemetryIsReadBackAfterRestartAndAlteredEntriesAreDropped()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            new TelemetrySpool(directory).Enqueue([1, 2, 3]);
            new TelemetrySpool(directory).Enqueue([4, 5]);

            // A new instance reads the key file the first one wrote.
            var spool = new TelemetrySpool(directory);
            // The asserts expect the [1, 2, 3] entry to survive, so the last spool file by path
            // order must hold the second entry.
            var file = Directory.GetFiles(directory, "*.spool", SearchOption.AllDirectories).Order().Last();
            var text = File.ReadAllText(file);
            var bytes = Convert.FromBase64String(text);
            // Flipping the lowest bit of the final byte changes the entry but keeps valid Base64,
            // so only the spool's own check can catch it.
            bytes[^1] ^= 1;
            File.WriteAllText(file, Convert.ToBase64String(bytes));

            var entries = spool.PeekOldestFirst(10);
            Assert.Equal([1, 2, 3], Assert.Single(entries).Payload);
            // The altered entry is counted once and is not returned among the entries.
            Assert.Equal(1, spool.CorruptEntryCount);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
