/*
 * Read-only AutoAuth flag an identity provider type can expose.
 */
namespace Shared.Client.Logic.IdentityProviders.Interfaces;

public interface IAutoAuth
{
    bool AutoAuth { get; }
}
