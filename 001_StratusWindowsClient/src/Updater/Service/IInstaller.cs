/*
 * Contract that runs an installer from a path and reports success as a bool.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    public interface IInstaller
    {
        bool RunFromPath(string path);
    }
}
