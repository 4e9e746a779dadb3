using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client;

/// <summary>
/// An app shortcut. Read from the entitlement token (name, groupName, description, url,
/// colorCode) and sent to the UI with its state, where the link goes in Uri.
/// </summary>
public class AppShortcutContract
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("type")]
    public AppShortcutType Type { get; init; }

    [JsonPropertyName("groupName")]
    public string? GroupName { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("blockedDescription")]
    public string[]? BlockedDescription { get; init; }

    /// <summary>
    /// The link as the entitlement token carries it.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; init; }

    /// <summary>
    /// The link the UI opens.
    /// </summary>
    [JsonPropertyName("uri")]
    public string? Uri { get; init; }

    [JsonPropertyName("colorCode")]
    public int ColorCode { get; init; }

    [JsonPropertyName("siteName")]
    public string? SiteName { get; init; }

    [JsonPropertyName("primarySiteName")]
    public string? PrimarySiteName { get; init; }

    [JsonPropertyName("entitlementName")]
    public string? EntitlementName { get; init; }

    [JsonPropertyName("entitlementId")]
    public string? EntitlementId { get; init; }

    [JsonPropertyName("siteMagicIpv4")]
    public string? SiteMagicIpv4 { get; init; }

    [JsonPropertyName("siteMagicIpv6")]
    public string? SiteMagicIpv6 { get; init; }

    [JsonPropertyName("isAvailable")]
    public bool IsAvailable { get; init; }

    [JsonPropertyName("isConnecting")]
    public bool IsConnecting { get; init; }

    [JsonPropertyName("remedies")]
    public List<AppShortcutRemedyContract>? Remedies { get; init; }

    [JsonPropertyName("remoteConnectionInfo")]
    public RemoteConnectionInfoContract? RemoteConnectionInfo { get; init; }
}
