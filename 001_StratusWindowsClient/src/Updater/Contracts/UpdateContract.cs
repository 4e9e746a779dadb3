/*
 * Carries the path an update request names, read from JSON field "path".
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Updater.Contracts
{
  public class UpdateContract
  {
    [JsonPropertyName("path")]
    public string Path { get; set; }
  }
}
