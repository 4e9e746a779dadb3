/*
 * JSON body holding a single publicKey string, empty by default.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PublicKeyContract
{
    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = "";
}
