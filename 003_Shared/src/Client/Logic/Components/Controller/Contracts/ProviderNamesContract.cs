/*
 * Holds provider names under "data". The list starts empty, so ToString always has a list to
 * print.
 */
using System.Text.Json.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class ProviderNamesContract
{
    [JsonPropertyName("data")]
    public List<ProviderNameObject> Data { get; set; } = new List<ProviderNameObject>();
    
    public override string ToString()
    {
        return "Data: " + Data.ToArrayString();
    }
}
