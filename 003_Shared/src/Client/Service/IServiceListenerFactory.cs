/*
 * Declares a factory that creates IServiceListener instances, so callers never construct one
 * directly.
 */
namespace Shared.Client.Service;

public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
