/*
 * Identifies a remote session by id; as a record, two instances with the same Id compare equal.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public record RemoteSessionContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
    }
}
