/*
 * Platform tools that always report running, ignore Pause and clear nothing.
 */
namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set { }
    }

    public virtual void ClearCookies() { }
}
