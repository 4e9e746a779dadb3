/*
 * Error body giving the range of API versions the server supports, parsed from a raw JSON string.
 */
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class NotAcceptableRestErrorContract : RestErrorContract
{
    /// <summary>
    /// Both bounds stay 0 when missing from the JSON.
    /// </summary>
    [JsonPropertyName("minSupportedVersion")]
    public int MinSupportedVersion { get; set; }
    [JsonPropertyName("maxSupportedVersion")]
    public int MaxSupportedVersion { get; set; }

    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        return Serializer.ToObject<NotAcceptableRestErrorContract>(body);
    }
}
