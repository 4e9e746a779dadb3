/*
 * Forwards installer runs and exit-code checks to InstallerUtils behind IInstallerRunner, so
 * Installer can be given a replacement.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    public class InstallerRunner : IInstallerRunner
    {
        public bool RunInstaller(string installerPath, string arguments, out int exitCode) => InstallerUtils.RunInstaller(installerPath, arguments, out exitCode);
        public bool VerifyExitCode(int exitCode) => InstallerUtils.VerifyExitCode(exitCode);
    }
}
