/*
 * Revocation-check flags, None (0) or WholeChain (1), backed by uint.
 */
namespace Stratus.WindowsClient.Updater
{
    public enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }
}
