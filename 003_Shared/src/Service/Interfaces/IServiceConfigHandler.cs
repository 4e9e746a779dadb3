/*
 * Reloads the service configuration asynchronously, answers status requests and reports whether
 * the service is suspended.
 */
using System.Threading.Tasks;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Interfaces;

public interface IServiceConfigHandler
{
    bool Suspended { get; }

    Task ReloadAsync();
    StatusResponseContract GetStatus(StatusContract statusContract);
}
