/*
 * Stores the settings for a pipe service listener and builds a new, unstarted PipeServiceListener
 * from them on each CreateServiceListener call.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public class PipeServiceListenerFactory : IServiceListenerFactory
{
    private string _pipeServerName;
    private bool _quitOnConnectionLost;
    private EmpowerLiveAppFactory _empowerLiveAppFactory;
    private string _debugName;

    public PipeServiceListenerFactory(string pipeServerName, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory, string debugName = "pipeServiceListener")
    {
        _pipeServerName = pipeServerName;
        _quitOnConnectionLost = quitOnConnectionLost;
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _debugName = debugName;
    }

    public IServiceListener CreateServiceListener()
    {
        // Each call creates a new listener and pipe server; allowedUser stays null here, and the
        // caller must call Start.
        return new PipeServiceListener(_empowerLiveAppFactory, _pipeServerName, _quitOnConnectionLost, _debugName);
    }
}
