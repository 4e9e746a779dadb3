/*
 * Platform tools that report running unless Pause is set, and clear nothing.
 */
namespace Shared.Client.App.Interfaces;

public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => !Pause;
    public bool Pause { get; set; }

    public void ClearCookies() { }
}
