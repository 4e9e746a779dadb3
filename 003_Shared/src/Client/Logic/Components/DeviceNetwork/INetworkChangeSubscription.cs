namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// A listener on network address changes; disposing it removes the listener.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
