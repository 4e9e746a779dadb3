/*
 * Wraps one UI connection in a StreamJsonRpc endpoint over newline-delimited JSON. The endpoint
 * serves incoming calls through EmpowerRpcService and sends outgoing contracts through
 * EmpowerContractSender. One session id is shared by the service and the outgoing logic. The
 * caller must call Start to begin listening. When the connection ends, the Disconnected event is
 * passed on as OnDisconnect, which LiveAppHandler uses for teardown.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System.Diagnostics.CodeAnalysis;
using Shared.Communication;
using Action = System.Action;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class NoStackTraceJsonRpc : ErrorCodeJsonRpc
{
    public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object? target) : base(messageHandler, target)
    {
    }

    /// <summary>
    /// Clears the Data that the base class puts in error responses, so the peer gets only the error
    /// code and message and no exception details.
    /// </summary>
    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        var errorDetails = base.CreateErrorDetails(request, exception);
        errorDetails.Data = null;
        return errorDetails;
    }
}

public class EmpowerLiveApp : IDisposable
{
    public event Action? OnDisconnect;

    private readonly StreamJsonRpc.JsonRpc _jsonRpc;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

    private object JsonRpcService { get; }

    [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
        Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so SystemTextJsonFormatter's reflection-based serialization is preserved at runtime.")]
    public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb)
    {
        // The same id goes to EmpowerRpcService and EmpowerOutgoingContractLogic, so both sides of
        // the session use one identity.
        var sessionId = Guid.NewGuid();

        _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);

        JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, sessionId);

        var diagnosticsStream = communication.AsStream("EmpowerRpc");
        var messageHandler = new NewLineDelimitedMessageHandlerWrapper(diagnosticsStream, diagnosticsStream, new SystemTextJsonFormatter());
        _jsonRpc = new NoStackTraceJsonRpc(messageHandler, JsonRpcService)
        {
            ExceptionOptions = ExceptionSettings.UntrustedData,
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
        };
        // Subscribed before Start calls StartListening, so a disconnect right after listening
        // begins is not missed.
        _jsonRpc.Disconnected += JsonRpcOnDisconnected;

        var contractSender = new EmpowerContractSender(_jsonRpc);
        _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, contractSender, sessionId);
    }

    private void JsonRpcOnDisconnected(object? sender, JsonRpcDisconnectedEventArgs? args)
    {
        // A null args, a stream error or a local dispose is not logged as a warning. Any other
        // reason, such as a remote disconnect, is logged. OnDisconnect fires in every case.
        if (args is { Reason: not (DisconnectedReason.StreamError or DisconnectedReason.LocallyDisposed) })
        {
            Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
        }

        OnDisconnect?.Invoke();
    }

    public void Start()
    {
        _jsonRpc.StartListening();
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
        Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
    public async Task<bool> PingAsync(int timeoutMilliseconds)
    {
        try
        {
            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);

            // Any failure, including the timeout cancelling the token or the peer returning an
            // error, falls into the catch and yields false.
            return await _jsonRpc.InvokeWithParameterObjectAsync<bool>("ping", new { }, tokenSource.Token);
        }
        catch (Exception)
        {
            // ignored because a failed ping is handled by the caller.
            return false;
        }
    }

    public void Dispose()
    {
        _incomingContractLogic.Dispose();
        _outgoingContractLogic.Dispose();
        // Disposed last, after both contract logics, so the connection stays open while they shut
        // down.
        _jsonRpc.Dispose();
    }
}
