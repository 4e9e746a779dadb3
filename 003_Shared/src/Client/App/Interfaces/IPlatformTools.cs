/*
 * Platform hooks: a run check, a write-only pause switch and cookie clearing.
 */
namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{
	public bool ShouldIBeRunning { get; }
	bool Pause { set; }
	void ClearCookies();
}
