/*
 * One remedy attached to a client app, holding its type string, whether it is active, an optional
 * group id and its parameters.
 */
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public readonly struct ClientAppRemedy
{
    public ClientAppRemedy(string type, bool active, string? groupId, ClientAppRemedyParams appRemedyParams)
    {
        Type = type;
        Active = active;
        GroupId = groupId;
        Params = appRemedyParams;
    }
    public string Type { get; }
    public bool Active { get; }
    public string? GroupId { get; }
    public ClientAppRemedyParams Params { get; }

    /// <summary>
    /// True for any non-empty group id; null and "" both count as ungrouped.
    /// </summary>
    public bool IsOneOf()
    {
        return !string.IsNullOrEmpty(GroupId);
    }
}
