namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Public keys besides the production key that may sign licence-bound JWTs (such as the
/// Verified DNS Names list) in test setups. This build trusts no test key, so only the
/// production key verifies.
/// </summary>
public static class LicensePublicKeys
{
    public static IReadOnlyList<string> LicenseTestPublicKeys { get; } = [];
}
