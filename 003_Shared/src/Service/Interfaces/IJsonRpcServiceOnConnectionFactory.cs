/*
 * Creates a JSON-RPC service instance, returned as a plain object.
 */
namespace Shared.Service.Interfaces;

public interface IJsonRpcServiceOnConnectionFactory
{
    object CreateService();
}
