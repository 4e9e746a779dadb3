/*
 * Creates a new TcpServiceListener on each call, passing on the port, the quit flag, the app
 * factory and the optional UI auth token.
 */
using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

public class LocalServiceListenerFactory(int servicePort, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory, string? uiAuthToken = null) : IServiceListenerFactory
{
    public IServiceListener CreateServiceListener() => new TcpServiceListener(empowerLiveAppFactory, servicePort, quitOnConnectionLost, uiAuthToken);
}
