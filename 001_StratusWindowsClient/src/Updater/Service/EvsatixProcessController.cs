namespace Stratus.WindowsClient.Updater.Service
{
    using WindowsUtils;

    /// <summary>
    /// Wrapper so closing the client can be replaced through IEvsatixProcessController.
    /// </summary>
    public class EvsatixProcessController : IEvsatixProcessController
    {
        public void CloseEvsatix() => ProcessUtils.CloseEvsatix();
    }
}
