/*
 * Gets the CA certificate for a controller URL, and the next one.
 */
namespace Shared.Client.Logic.Components.Controller;

using Types;

public interface ICaCertificateFetcher
{
    Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl);
    Task<string> GetNextCaCertificateAsync();
}
