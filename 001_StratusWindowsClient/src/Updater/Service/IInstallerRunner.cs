/*
 * Runs an installer with arguments and returns its exit code separately so it can be verified.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    public interface IInstallerRunner
    {
        bool RunInstaller(string installerPath, string arguments, out int exitCode);
        bool VerifyExitCode(int exitCode);
    }
}
