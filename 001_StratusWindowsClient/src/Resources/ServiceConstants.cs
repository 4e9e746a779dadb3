/*
 * Names for service pipes and the keychain target prefix. The entries containing {0} are format
 * strings, so string.Format(UiPipeServiceNameFormat, 3) gives "evsatix.ui.3".
 */
namespace Stratus.WindowsClient.Resources
{
    internal static class ServiceConstants
    {
        public const string ServiceKeychainTargetPrefix = "EvsaTixService:";
        public const string PipeServiceName = "evsatix.headless.service";
        public const string PlapPipeServiceName = "evsatix.plap.service";
        public const string UiPipeServiceNameFormat = "evsatix.ui.{0}";
        public const string UiPlapPipeServiceName = "evsatix.plap.ui.{0}";
        public const string VpnPipeName = "evsatixdriver";
        public const string UpdateServicePipeName = "evsatix.updater.service";
        public const string UpdateServiceUiPipeName = "evsatix.updater.ui";
    }
}
