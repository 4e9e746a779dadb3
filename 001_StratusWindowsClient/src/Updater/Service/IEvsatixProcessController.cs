/*
 * Contract with a single operation, CloseEvsatix, for shutting Evsatix down.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    public interface IEvsatixProcessController
    {
        void CloseEvsatix();
    }
}
