namespace Shared.Communication.Rpc;

/// <summary>
/// The peer answered a JSON-RPC call with an error.
/// </summary>
public class RpcException(RpcError rpcError) : Exception(rpcError.Message)
{
    public RpcError RpcError { get; } = rpcError;
}
