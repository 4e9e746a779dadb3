/*
 * Builds the start info that runs a .ps1 file through PowerShell in a hidden window, starting in
 * the user profile folder.
 */
using System.Diagnostics;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SystemInformation.Script;

internal class PowerShellScriptExtension() : ScriptExtensionHandler(".ps1")
{
	public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
	{
		// Only the file path is quoted, so args are appended exactly as the caller passes them;
		// the input and interactive flags keep the script from waiting on the console.
		string argsForPowerShell = $"-inputformat none -ExecutionPolicy RemoteSigned -NonInteractive -NoProfile -File \"{filePath}\" {args}";

		return new ProcessStartInfo
		{
			FileName = WindowsPaths.PowerShellPath,
			Arguments = argsForPowerShell,
			WindowStyle = ProcessWindowStyle.Hidden,
			WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
		};
	}
}
