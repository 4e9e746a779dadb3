/*
 * Immutable value type describing one site as carried in an entitlement token: identity, token and
 * API versions, routes and excluded routes, gateways, connection brokers, SPA key data and the
 * EntitlementBasedRouting flag. ToString leaves out the SPA key, description, gateways and
 * brokers.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Extensions;

namespace Shared.Client.Tokens;

public struct SiteInfo(
    string name,
    string description,
    string id,
    int tokenVersion,
    int apiVersion,
    List<string> routes,
    List<string> excludedRoutes,
    List<GatewayInfo> gateways,
    List<ConnectionBrokerInfo> connectionBrokers,
    string spaKeyName,
    string spaKey,
    bool entitlementBasedRouting)
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string Id { get; } = id;
    public int TokenVersion { get; } = tokenVersion;
    public int ApiVersion { get; } = apiVersion;
    public List<string> Routes { get; } = routes;
    public List<string> ExcludedRoutes { get; } = excludedRoutes;
    public List<GatewayInfo> Gateways { get; } = gateways;
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; } = connectionBrokers;
    public string SpaKeyName { get; } = spaKeyName;
    public string SpaKey { get; } = spaKey;
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;
    
    /// <summary>
    /// Each constructed instance gets its own holder. Because the holder is a class, copies of this
    /// struct share it, so an endpoint update made through one copy shows in all of them.
    /// </summary>
    public OtelCollectorEndpointHolder OtelCollector { get; } = new ();

    public override string ToString() => $"Name: {Name}, Id: {Id}, TokenVersion: {TokenVersion}, ApiVersion: {ApiVersion}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, " +
                                         $"EntitlementBasedRouting: {EntitlementBasedRouting}, OtelCollector: {OtelCollector}";
}
