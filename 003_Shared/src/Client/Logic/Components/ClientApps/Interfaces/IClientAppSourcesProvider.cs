/*
 * Reports through a bool and an out parameter whether app sources changed.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IClientAppSourcesProvider
{
    bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources);
}
