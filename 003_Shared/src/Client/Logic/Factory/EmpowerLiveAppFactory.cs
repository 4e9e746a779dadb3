/*
 * Holds one status provider and a web flag so that an EmpowerLiveApp can be created for each text
 * communication channel, all of them sharing that provider and flag.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

public class EmpowerLiveAppFactory
{
    private readonly StatusProvider _statusProvider;
    private readonly bool _isWeb;

    public EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
    {
        _statusProvider = statusProvider;
        _isWeb = isWeb;
    }

    public EmpowerLiveApp Create(ITextMessageCommunication communication)
    {
        return new EmpowerLiveApp(communication, _statusProvider, _isWeb);
    }
}
