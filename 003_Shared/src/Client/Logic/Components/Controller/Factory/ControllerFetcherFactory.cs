using Shared.Communication.Rest.Factory;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller.Factory;

/// <summary>
/// Builds the fetcher for one controller: a REST connection to its URL (through its SPA key and
/// the optional source IP), pinned to the CA certificate and asking for the given API version.
/// </summary>
public class ControllerFetcherFactory
{
    /// <summary>
    /// Media type that names the API version; a controller that does not serve that version
    /// answers 406 with the range it supports.
    /// </summary>
    private const string AcceptFormat = "application/vnd.evsatix.peer-v{0}+json";

    public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string overrideSrcIp, string caCertificate, int connectionTimeout)
    {
        var restFactory = new JsonRestConnectionFactory(controllerUrl.Url, connectionTimeout);
        var acceptHeader = new HttpAcceptHeader { Accept = string.Format(AcceptFormat, apiVersion) };
        var restFetcher = new RestFetcher(restFactory, caCertificate, controllerUrl.Spa, overrideSrcIp, acceptHeader);
        return new ControllerFetcher(restFetcher, controllerUrl.Url.Host);
    }
}
