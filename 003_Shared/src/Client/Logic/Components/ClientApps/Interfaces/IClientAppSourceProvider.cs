/*
 * One client-app source: its Id, change and online flags, and a method that consumes its app list.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IClientAppSourceProvider
{
    string Id { get; }
    bool SourceChanged { get; }
    bool IsOnline { get; }
    List<ClientApp> ConsumeClientApps();
}
