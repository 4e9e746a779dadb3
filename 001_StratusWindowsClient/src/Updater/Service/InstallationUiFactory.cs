/*
 * Factory whose Create returns a new InstallationUi on every call.
 */
namespace Stratus.WindowsClient.Updater.Service;

public sealed class InstallationUiFactory : IInstallationUiFactory
{
    public IInstallationUi Create() => new InstallationUi();
}
