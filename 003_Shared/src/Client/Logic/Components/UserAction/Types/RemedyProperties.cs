using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Container for data classes that contain properties for satisfying a Remedy.
/// </summary>
public class RemedyProperties
{
    public string? ClaimSuffix { get; }

    public Guid ProviderId { get; }

    public string? DisplayName { get; }

    /// <summary>
    /// Creates a <see cref="RemedyProperties"/> <paramref name="claimSuffix"/> for ADFSClient as it exists in ADFSClientSetup device claims.
    /// </summary>
    /// <param name="claimSuffix">The claim suffix.</param>
    /// <param name="providerId">The <see cref="IdentityProviderAttributes.ProviderId"/> to which the consumable is scoped.</param>
    /// <param name="displayName">The principal display name to which the consumable is scoped.</param>
    public RemedyProperties(string? claimSuffix, Guid providerId, string? displayName = null)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        DisplayName = displayName;
    }

    /// <summary>
    /// Creates a <see cref="RemedyProperties"/> <paramref name="claimsSuffix"/> for ADFSClient as it exists in ADFSClientSetup device claims.
    /// </summary>
    /// <param name="claimsSuffix">For example "AdfsClient".</param>
    /// <param name="providerId">The <see cref="IdentityProviderAttributes.ProviderId"/> to which the consumable is scoped.</param>
    /// <param name="displayName">The principal display name to which the consumable is scoped.</param>
    public RemedyProperties(string? claimsSuffix, string? providerId, string? displayName = null)
    {
        ClaimSuffix = claimsSuffix;
        // A null string maps to Guid.Empty, which CreateProviderHandlerAsync treats as the
        // authenticating provider; a malformed non-null string makes the Guid constructor throw
        // FormatException.
        ProviderId = providerId == null ? Guid.Empty : new Guid(providerId);
        DisplayName = displayName;
    }

    public override string ToString()
    {
        return $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
    }
}
