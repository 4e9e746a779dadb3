namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Error codes defined by the JSON-RPC 2.0 specification.
/// </summary>
public enum JsonRpcErrorCode
{
    InvalidRequest = -32600
}
