/*
 * UI-choice codes from 1 to 4, backed by uint for native interop.
 */
namespace Stratus.WindowsClient.Updater
{
    public enum WinTrustDataUiChoice : uint
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }
}
