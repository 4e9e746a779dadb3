/*
 * This wraps the "data" array of device script file contracts. Data has no initializer, and
 * ToString formats it with the ToArrayString extension.
 */
using Shared.Extensions;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptFilesContract
{
    [JsonPropertyName("data")]
    public List<DeviceScriptFileContract> Data { get; set; }

    public override string ToString()
    {
        return $"Data: {Data.ToArrayString()}";
    }
}
