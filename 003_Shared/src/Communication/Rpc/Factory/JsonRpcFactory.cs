using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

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
        var jsonRpc = new JsonRpc(messageHandler)
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(debugName)
        };

        if (target != null)
            jsonRpc.AddLocalRpcTarget(target);

        return jsonRpc;
    }
}
