/*
 * Builds the start info that runs a .vbs file through cscript in a hidden window from the user
 * profile folder, without the banner; the path is quoted and args are appended as given.
 */
using System.Diagnostics;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SystemInformation.Script;

internal class VbScriptExtension() : ScriptExtensionHandler(".vbs")
{
	public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
	{
		return new ProcessStartInfo
		{
			FileName = WindowsPaths.CscriptPath,
			Arguments = $"//Nologo \"{filePath}\" {args}",
			WindowStyle = ProcessWindowStyle.Hidden,
			WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
		};
	}
}
