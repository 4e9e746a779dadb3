using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Communication.Rpc.Factory;

/// <summary>
/// Answers a RemoteInvocationException thrown by a served method with that exception's error
/// code; StreamJsonRpc itself takes a code only from LocalRpcException.
/// </summary>
public class ErrorCodeJsonRpc : JsonRpc
{
    public ErrorCodeJsonRpc(IJsonRpcMessageHandler messageHandler, object? target = null) : base(messageHandler, target)
    {
    }

    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        var errorDetails = base.CreateErrorDetails(request, exception);
        if (exception is RemoteInvocationException remoteInvocationException)
            errorDetails.Code = (JsonRpcErrorCode)remoteInvocationException.ErrorCode;
        return errorDetails;
    }
}

public static class JsonRpcFactory
{
    /// <summary>
    /// JSON-RPC with System.Text.Json over one message per line of the communication; the target,
    /// if any, serves the incoming calls. The caller starts listening.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
        Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so SystemTextJsonFormatter's reflection-based serialization is preserved at runtime.")]
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string debugName, object? target = null)
    {
        var stream = communication.AsStream(debugName);
        var messageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        var jsonRpc = new ErrorCodeJsonRpc(messageHandler)
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(debugName)
        };

        if (target != null)
            jsonRpc.AddLocalRpcTarget(target);

        return jsonRpc;
    }
}
