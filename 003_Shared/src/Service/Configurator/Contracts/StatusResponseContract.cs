using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Service status; errors, site details and extra information are only present when there is
/// something to show.
/// </summary>
public class StatusResponseContract
{
    [JsonPropertyName("status")] public string? Status { get; init; }

    [JsonPropertyName("errors")] public List<string>? Errors { get; init; }

    [JsonPropertyName("siteDetails")] public List<SiteDetails>? SiteDetails { get; init; }

    [JsonPropertyName("extraInformation")] public List<string>? ExtraInformation { get; init; }

    public override string ToString() => $"Status: {Status}, Errors: {Errors?.Count ?? 0}, Sites: {SiteDetails?.Count ?? 0}";
}
