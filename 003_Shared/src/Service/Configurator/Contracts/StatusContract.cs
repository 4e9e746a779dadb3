/*
 * JSON contract with a single boolean flag serialized as showDetails.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

public class StatusContract
{
    [JsonPropertyName("showDetails")]
    public bool ShowDetails { get; set; }
}
