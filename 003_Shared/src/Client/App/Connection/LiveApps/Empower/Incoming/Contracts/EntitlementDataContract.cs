/*
 * Entitlement descriptions sent as JSON. Each entitlement has a name, a site, an optional primary
 * site, condition strings and a list of actions; each action lists its hosts, ports and types as
 * strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class EntitlementDataContract
{
    /// <summary>
    /// Strings and lists default to empty rather than null, so they need no null checks when the
    /// fields are absent from the JSON.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    [JsonPropertyName("site")] public string Site { get; set; } = "";

    [JsonPropertyName("primarySite")] public string? PrimarySite { get; set; }

    [JsonPropertyName("actions")] public List<EntitlementActionDataContract> Actions { get; set; } = [];

    [JsonPropertyName("conditions")] public List<string> Conditions { get; set; } = [];
}

public class EntitlementActionDataContract
{
    [JsonPropertyName("action")] public string Action { get; set; } = "";

    [JsonPropertyName("subtype")] public string Subtype { get; set; } = "";

    [JsonPropertyName("hosts")] public List<string> Hosts { get; set; } = [];

    [JsonPropertyName("ports")] public List<string> Ports { get; set; } = [];

    [JsonPropertyName("types")] public List<string> Types { get; set; } = [];
}
