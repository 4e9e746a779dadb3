using Shared.Client.Spa;

namespace Shared.Client;

/// <summary>
/// Address of a controller (scheme, host and port) together with the SPA key used to reach it.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url, SpaConfig? spa)
    {
        Url = url;
        Spa = spa;
    }

    public Uri Url { get; }

    /// <summary>
    /// Settable, so a profile update can swap the SPA key without a new URL.
    /// </summary>
    public SpaConfig? Spa { get; set; }

    /// <summary>
    /// Hashes the URL only, since Spa can change while the instance is in use.
    /// </summary>
    public override int GetHashCode() => Url?.GetHashCode() ?? 0;

    public override string ToString() => Url?.ToString() ?? "";
}
