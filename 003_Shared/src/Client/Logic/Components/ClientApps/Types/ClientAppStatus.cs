/*
 * Three app statuses; Available is first and therefore the default value.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

public enum ClientAppStatus
{
    Available,
    Remedy,
    Blocked
}
