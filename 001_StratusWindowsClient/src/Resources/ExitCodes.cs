/*
 * Process exit codes: 0 means success, -1 means general failure, and 99 to 102 name specific
 * conditions.
 */
namespace Stratus.WindowsClient.Resources
{
    public static class ExitCodes
    {
        public const int Success = 0;
        public const int Failure = -1;
        public const int AutoUpdateTrigger = 99;
        public const int DeviceIdMissing = 100;
        public const int RequiredDllMissing = 101;
        public const int RequiredDllInvalidSignature = 102;
    }
}
