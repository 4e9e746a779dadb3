namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// How far a site connection has come.
/// </summary>
public enum SiteState
{
    Disconnected, //No gateway connect to VPN driver
    Connected, //Gateway connected to VPN driver
    Up, //Gateway available for client
    Down //No further communication with the site; the driver reported no state or a state not listed above
}
