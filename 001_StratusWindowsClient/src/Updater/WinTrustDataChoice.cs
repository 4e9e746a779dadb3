/*
 * WinTrust union-choice codes from 1 to 5, backed by uint to match the native DWORD field.
 */
namespace Stratus.WindowsClient.Updater
{
    public enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5
    }
}
