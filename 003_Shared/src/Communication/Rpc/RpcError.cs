namespace Shared.Communication.Rpc;

/// <summary>
/// Error code and message of a JSON-RPC error answer.
/// </summary>
public class RpcError
{
    public int Code { get; init; }
    public string? Message { get; init; }

    public override string ToString()
    {
        return $"{Code}: {Message}";
    }
}
