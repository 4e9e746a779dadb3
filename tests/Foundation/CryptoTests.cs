using System.Security.Cryptography;
using System.Text;
using Shared.Cryptography;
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
            var file = Directory.GetFiles(directory, "*.spool", SearchOption.AllDirectories).Order().Last();
            var text = File.ReadAllText(file);
            var bytes = Convert.FromBase64String(text);
            bytes[^1] ^= 1;
            File.WriteAllText(file, Convert.ToBase64String(bytes));

            var entries = spool.PeekOldestFirst(10);
            Assert.Equal([1, 2, 3], Assert.Single(entries).Payload);
            Assert.Equal(1, spool.CorruptEntryCount);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void PasswordEncryptedByTheUiWithTheExchangedKeyIsDecrypted()
    {
        // The UI side: the key it hands over in finalizeKeyExchange, and a password sealed with it
        // as nonce | ciphertext | tag, the layout finalizeKeyExchange itself reads.
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes("pä$$word");
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        var sealedPassword = Convert.ToBase64String([.. nonce, .. cipher, .. tag]);
        Assert.Equal("pä$$word", Crypto.DecryptUsingKey(sealedPassword, Convert.ToBase64String(key)));
        Assert.ThrowsAny<CryptographicException>(() => Crypto.DecryptUsingKey(sealedPassword, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
    }
}
