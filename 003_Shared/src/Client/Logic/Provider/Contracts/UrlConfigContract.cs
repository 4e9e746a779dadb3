/*
 * Maps a JSON configuration reply holding an optional SPA configuration, the current and next CA
 * fingerprints, and the identity provider and profile names; every field is nullable, so absent
 * keys stay null.
 */
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider.Contracts
{
    public class UrlConfigContract
    {
        [JsonPropertyName("spa")] public SpaConfig? Spa{ get; set; }
        
        [JsonPropertyName("caFingerprint")] public string? CaFingerprint { get; set; }
        [JsonPropertyName("identityProviderName")] public string? IdentityProviderName { get; set; }
        [JsonPropertyName("profileName")] public string? ProfileName { get; set;}
        
        [JsonPropertyName("nextCaFingerprint")] public string? NextCaFingerprint { get; set; }
    }
}
