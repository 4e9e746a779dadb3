using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

/// <summary>
/// Newline-delimited JSON-RPC that ends each message with a single "\n", the delimiter the
/// project's text-line communications split on.
/// </summary>
public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
{
    public NewLineDelimitedMessageHandlerWrapper(Stream writer, Stream reader, IJsonRpcMessageTextFormatter formatter)
        : base(writer, reader, formatter)
    {
        NewLine = NewLineStyle.Lf;
    }
}
