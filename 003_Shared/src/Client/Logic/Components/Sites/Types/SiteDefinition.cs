/*
 * Holds one site's configuration as an immutable value that serializes to JSON under kebab-case
 * keys. Equality compares every member by value: lists match element by element in order, and a
 * null list equals only another null list. The hash code mixes the same members, using
 * ContentHashCode for the lists. ParentSpanId is not a constructor argument and can only be set
 * through an object initializer, yet it still counts toward equality and hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The parameters are non-nullable, but the properties are nullable, because
/// default(SiteDefinition) leaves every reference member null.
/// </summary>
public readonly struct SiteDefinition(
    string id,
    string allocatedIpv4,
    string allocatedIpv6,
    List<Gateway.Types.Gateway> gateways,
    List<ConnectionBroker> connectionBrokers,
    bool entitlementBasedRouting,
    List<string> routes,
    List<string> excludedRoutes,
    SpaConfigWithMode spaConfigWithMode)
{
    [JsonPropertyName("id")]
    public string Id { get; } = id;

    /// <summary>
    /// For a string, WhenWritingDefault means the ip4 key is left out of the JSON when the value is
    /// null.
    /// </summary>
    [JsonPropertyName("ip4")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? AllocatedIpv4 { get; } = allocatedIpv4;

    [JsonPropertyName("ip6")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? AllocatedIpv6 { get; } = allocatedIpv6;

    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway>? Gateways { get; } = gateways;

    [JsonPropertyName("connection-brokers")]
    public List<ConnectionBroker>? ConnectionBrokers { get; } = connectionBrokers;

    [JsonPropertyName("entitlement-based-routing")]
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;

    [JsonPropertyName("routes")]
    public List<string>? Routes { get; } = routes;

    [JsonPropertyName("excluded-routes")]
    public List<string>? ExcludedRoutes { get; } = excludedRoutes;

    [JsonPropertyName("spa")]
    public SpaConfigWithMode? SpaConfigWithMode { get; } = spaConfigWithMode;

    /// <summary>
    /// This is set only through an initializer, for example new SiteDefinition(...) { ParentSpanId
    /// = "x" }, so two otherwise equal definitions differ if only one of them carries it.
    /// </summary>
    [JsonPropertyName("parent-span-id")]
    public string? ParentSpanId { get; init; }

    public override string ToString()
    {
        // The text leaves out SpaConfigWithMode and ParentSpanId, so two unequal definitions can
        // print the same.
        return $"Gateways: {Gateways!.ToArrayString()}, ConnectionBrokers: {ConnectionBrokers!.ToArrayString()}, " +
               $"EntitlementBasedRouting: {EntitlementBasedRouting}, " +
               $"Routes: {Routes!.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes!.ToArrayString()}, " +
               $"AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, Id: {Id}";
    }

    /// <summary>
    /// This binds to the private Equals(SiteDefinition) overload, which avoids boxing through
    /// Equals(object).
    /// </summary>
    public static bool operator ==(SiteDefinition a, SiteDefinition b) => a.Equals(b);
    public static bool operator !=(SiteDefinition a, SiteDefinition b) => !(a == b);

    /// <summary>
    /// Compares all members.
    /// </summary>
    private bool Equals(SiteDefinition other) =>
        string.Equals(Id, other.Id) &&
        AllocatedIpv4 == other.AllocatedIpv4 &&
        AllocatedIpv6 == other.AllocatedIpv6 &&
        SequenceEqualOrBothNull(ExcludedRoutes, other.ExcludedRoutes) &&
        SequenceEqualOrBothNull(Gateways, other.Gateways) &&
        SequenceEqualOrBothNull(ConnectionBrokers, other.ConnectionBrokers) &&
        EntitlementBasedRouting == other.EntitlementBasedRouting &&
        SequenceEqualOrBothNull(Routes, other.Routes) &&
        SpaConfigWithMode == other.SpaConfigWithMode &&
        ParentSpanId == other.ParentSpanId;

    private static bool SequenceEqualOrBothNull<T>(IEnumerable<T>? a, IEnumerable<T>? b)
    {
        // If both are null the result is true; if only one is null it is false, so a null route
        // list never equals an empty one.
        if (a is null || b is null) return a is null && b is null;

        // Order matters here: ["a","b"] does not equal ["b","a"].
        return a.SequenceEqual(b);
    }

    public override bool Equals(object? obj) => obj is SiteDefinition other && Equals(other);

    public override int GetHashCode()
    {
        // Multiplying by 397 can overflow int, and unchecked makes it wrap instead of throwing in
        // a checked build.
        unchecked
        {
            var hashCode = Id != null ? Id.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ (AllocatedIpv4 != null ? AllocatedIpv4.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (AllocatedIpv6 != null ? AllocatedIpv6.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ Gateways.ContentHashCode();
            hashCode = (hashCode * 397) ^ ConnectionBrokers.ContentHashCode();
            hashCode = (hashCode * 397) ^ EntitlementBasedRouting.GetHashCode();
            hashCode = (hashCode * 397) ^ Routes.ContentHashCode();
            hashCode = (hashCode * 397) ^ ExcludedRoutes.ContentHashCode();
            hashCode = (hashCode * 397) ^ (SpaConfigWithMode != null ? SpaConfigWithMode.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (ParentSpanId != null ? ParentSpanId.GetHashCode() : 0);
            return hashCode;
        }
    }
}
