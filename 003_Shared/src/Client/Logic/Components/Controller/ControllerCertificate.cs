using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Class providing methods for creating and validating the VPN-client certificate
/// </summary>
public static class ControllerCertificate
{
    /// <summary>
    /// Creates the certificate storage name.
    /// </summary>
    /// <param name="controllerUrl">The controller URL where this certificate originated from.</param>
    /// <param name="distinguishedName">Name of the distinguished.</param>
    /// <returns>System.String.</returns>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        => distinguishedName + "@" + controllerUrl?.Url?.Host;
}
