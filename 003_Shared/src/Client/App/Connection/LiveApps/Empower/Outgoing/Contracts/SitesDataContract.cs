/*
 * One entry of ConnectedDataContract.Sites. TrafficMode has no converter attribute here, so its
 * JSON form depends on the serializer options in use.
 */
using System.Text.Json.Serialization;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// One site as listed in the connected view.
/// </summary>
public class SitesDataContract
{
    [JsonPropertyName("name")] public string? Name { get; init; }

    [JsonPropertyName("connected")] public bool Connected { get; init; }

    [JsonPropertyName("description")] public string? Description { get; init; }

    [JsonPropertyName("gateway")] public string? Gateway { get; init; }

    [JsonPropertyName("trafficMode")] public TrafficMode TrafficMode { get; init; }

    /// <summary>
    /// A count only; the entitlements themselves are not in this contract.
    /// </summary>
    [JsonPropertyName("entitlementCount")] public int EntitlementCount { get; init; }
}
