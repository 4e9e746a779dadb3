/*
 * Factory contract whose Create returns an IInstallationUi, which is IDisposable.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    public interface IInstallationUiFactory
    {
        IInstallationUi Create();
    }
}
