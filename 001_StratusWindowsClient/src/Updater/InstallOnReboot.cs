using System;
using System.IO;
using Microsoft.Win32;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Applies the update patch that an earlier update left for the next start, because it needed a
/// reboot (the patch file is recorded under RebootFileLocation).
/// </summary>
public static class InstallOnReboot
{
    private const string PatchArguments = "/p \"{0}\" /qn /norestart";

    public static void Install()
    {
        string patchPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery, RegistryView.Default);
        if (!Verification.VerifyCert(patchPath))
        {
            Log.Error("Could not verify certificate of the pending update");
            return;
        }

        string msiExec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
        Log.Info($"Installing pending update '{patchPath}'.");
        if (InstallerUtils.RunInstaller(msiExec, string.Format(PatchArguments, patchPath), out int exitCode) &&
            InstallerUtils.VerifyExitCode(exitCode))
        {
            RegistryManager.RemoveRegValue(RegistryQueries.RegistryAutoUpdateRebootRequiredQuery, RegistryView.Default);
            return;
        }

        Log.Error($"Pending update installation failed with exit code {exitCode}.");
    }
}
