/*
 * Queries every instance of a WMI class and returns the named property of the first one as a
 * string, or null.
 */
using System.Linq;
using Shared.Debug;
using WmiLight;

namespace Stratus.WindowsClient.SystemInformation;

public static class WMIHandler
{
	public static string? GetWMIInfo(string className, string propertyName, string? errorMessage = null)
	{
		try
		{
			using WmiConnection wmiConnection = new();

			return wmiConnection.CreateQuery("SELECT * FROM " + className).Select(p => p[propertyName]?.ToString()).FirstOrDefault();
		}
		catch (Exception exc)
		{
			// Any failure is logged with the caller's message, or with a device-id default, and
			// then becomes a null result.
			Log.Info($"{errorMessage ?? "WMI failed while retrieving device ID."} {exc.Message}");
		}

		return null;
	}
}
