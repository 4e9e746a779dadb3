/*
 * Display data for a client app: an optional description, group name and URI, plus an integer
 * color.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public struct ClientAppData
{
    public ClientAppData(string? description, string? groupName, string? uri, int color)
    {
        Description = description;
        GroupName = groupName;
        Uri = uri;
        Color = color;
    }

    public string? Description { get; }
    public string? GroupName { get; }
    public string? Uri { get; }
    public int Color { get; }
}
