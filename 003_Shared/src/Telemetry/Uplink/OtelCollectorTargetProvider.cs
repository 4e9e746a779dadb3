using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Telemetry.Exporters;
using Shared.Utility;

namespace Shared.Telemetry.Uplink;

/// <summary>
/// Reads the OTel collector endpoints from the currently authorized entitlement
/// tokens. Each entitlement token carries its own <see cref="EntitlementToken.SiteInfo"/>,
/// which holds the site's <see cref="OtelCollectorEndpointHolder"/> endpoints.
/// Tokens without a port or address are skipped, and the returned list is shuffled.
/// </summary>
public sealed class OtelCollectorTargetProvider
{
    private readonly ITokenProvider _tokenProvider;

    public OtelCollectorTargetProvider(ITokenProvider tokenProvider)
    {
        _tokenProvider = tokenProvider;
    }

    public IList<OtlpCollectorTarget> GetCurrentTargets()
    {
        var targets = new List<OtlpCollectorTarget>();
        // With no authorization data the result is an empty list.
        var tokens = _tokenProvider.AuthorizationData?.Tokens ?? Enumerable.Empty<EntitlementToken>();

        foreach (var token in tokens)
        {
            var endpoint = token.SiteInfo.OtelCollector;
            // IPv4 is preferred, and IPv6 is used only when no IPv4 address is set.
            var host = !string.IsNullOrEmpty(endpoint.Ipv4) ? endpoint.Ipv4 : endpoint.Ipv6;
            if (endpoint.Port == 0 || string.IsNullOrEmpty(host))
            {
                continue;
            }

            targets.Add(new OtlpCollectorTarget(host, endpoint.Port));
        }

        var result = targets.ToArray();
        // Shuffled so clients spread their load across collectors instead of all using the first.
        Randomizer.Randomize(result);
        return result;
    }
}

public sealed record OtlpCollectorTarget(string Host, int Port)
{
}
