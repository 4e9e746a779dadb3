/*
 * Creates named-pipe service listeners for PLAP mode and registers each one with the impersonator.
 * Only the overload that takes an allowed user and a pipe name works; the parameterless overload
 * always throws NotSupportedException.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Plap.Factory;

public class PlapPipeServiceListenerFactory : IServiceListenerFactory
{
    private readonly bool _quitOnConnectionLost;
    private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
    private readonly PlapImpersonator _plapImpersonator;
    private readonly string _debugName;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage",
        "Ast001:Inject navigation fields using methods or constructor instead of property accessors",
        Justification = "Suppressed as it is a constructor")]
    public PlapPipeServiceListenerFactory(
        bool quitOnConnectionLost,
        EmpowerLiveAppFactory empowerLiveAppFactory,
        PlapImpersonator plapImpersonator,
        string debugName = "plapPipeServiceListener")
    {
        _quitOnConnectionLost = quitOnConnectionLost;
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _plapImpersonator = plapImpersonator;
        _debugName = debugName;
    }

    public IServiceListener CreateServiceListener()
    {
        throw new System.NotSupportedException("Restart of pipe not supported in SSO mode");
    }

    /// <summary>
    /// Each listener is passed to AddStreamListener before it is returned, so the impersonator is
    /// told of every pipe created here. allowedUser goes to PipeServiceListener unchanged, while
    /// quitOnConnectionLost and debugName stay fixed for the whole factory.
    /// </summary>
    public IServiceListener CreateServiceListener(string allowedUser, string pipeName)
    {
        var pipeServiceListener =
            new PipeServiceListener(_empowerLiveAppFactory, pipeName, _quitOnConnectionLost, _debugName, allowedUser);
        _plapImpersonator.AddStreamListener(pipeServiceListener);
        return pipeServiceListener;
    }
}
