namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Error codes this client returns to the gateway, in the JSON-RPC range for implementation
/// defined server errors.
/// </summary>
public enum ControlChannelError
{
    TransactionFailed = -32000,
    CollectLogsFailure = -32001
}
