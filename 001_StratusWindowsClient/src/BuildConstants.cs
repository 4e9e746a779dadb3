/*
 * Compile-time flags; as consts, their values are built into the code that reads them.
 */
namespace Stratus.WindowsClient
{
    public static class BuildConstants
    {
        public const bool IsDebug = false;
        public const bool IsProxy = true;
    }
}
