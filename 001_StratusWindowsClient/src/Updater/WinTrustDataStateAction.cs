/*
 * State-action codes from 0 to 4. State opened by a Verify call is released by a later Close call.
 */
namespace Stratus.WindowsClient.Updater
{
    public enum WinTrustDataStateAction : uint
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }
}
