using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Answers the configurator's status request from the status provider; subclasses decide what
/// reloading means, whether the service is suspended and which error to report.
/// </summary>
public abstract class ServiceConfigHandler(StatusProvider statusProvider) : IServiceConfigHandler
{
    public abstract bool Suspended { get; }

    public abstract Task ReloadAsync();

    /// <summary>
    /// Null or empty when there is no error to report.
    /// </summary>
    protected virtual string? GetError() => null;

    protected virtual string GetConnectionStatus() => statusProvider.ConnectionStatus.ToString();

    /// <summary>
    /// Site details and the session's addresses are added only when details are asked for.
    /// </summary>
    public StatusResponseContract GetStatus(StatusContract? statusContract)
    {
        var error = GetError();
        var showDetails = statusContract?.ShowDetails ?? false;
        var sessionDetailsHandler = statusProvider.SessionDetailsHandler;

        return new StatusResponseContract
        {
            Status = GetConnectionStatus(),
            Errors = string.IsNullOrEmpty(error) ? null : [error],
            SiteDetails = showDetails ? sessionDetailsHandler.Sites.Select(site => new SiteDetails
            {
                Name = site.Name,
                Connected = site.Connected,
                Gateway = site.Gateway,
                Entitlements = sessionDetailsHandler.SiteEntitlements
                    .Where(siteEntitlements => siteEntitlements.Name == site.Name)
                    .SelectMany(siteEntitlements => siteEntitlements.Entitlements.Select(e => e.Name)
                        .Concat(siteEntitlements.BrokeredEntitlements.Select(e => e.Name)))
                    .ToList()
            }).ToList() : null,
            ExtraInformation = showDetails
                ? [
                    $"Username: {sessionDetailsHandler.SessionDetails.Username}",
                    $"IPv4: {sessionDetailsHandler.SessionDetails.Ip4}",
                    $"IPv6: {sessionDetailsHandler.SessionDetails.Ip6}"
                ]
                : null
        };
    }
}
