/*
 * Payload with a single pinCaching flag, false when absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetPinCachingContract
{
    [JsonPropertyName("pinCaching")] public bool PinCaching { get; set; }
}
