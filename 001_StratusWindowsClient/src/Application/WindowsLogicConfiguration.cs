namespace Stratus.WindowsClient.Application;

using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using SystemInformation.DeviceId.Interfaces;

/// <summary>
/// What CreateConfigurationAsync builds and StartAsync runs: the shared logic plus the Windows parts
/// it was built from. Members an application does not set stay null.
/// </summary>
public class WindowsLogicConfiguration
{
    public AppConfiguration AppConfiguration { get; init; }

    public LogicFactory LogicFactory { get; init; }

    /// <summary>
    /// The settings manager the configurator service reads and writes; only set by the services.
    /// </summary>
    public IConfiguratorManager ConfiguratorManager { get; init; }

    public ISecureStorage SecureStorage { get; init; }

    public IDeviceIdRetriever DeviceIdRetriever { get; init; }

    public IVersionUpdateLogic VersionUpdateLogic { get; init; }
}
