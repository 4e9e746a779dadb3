/*
 * Carries the id of a remote session to launch.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

public class RemoteSessionLaunchInfo
{
    /// <summary>
    /// required forces the id to be set when the object is created.
    /// </summary>
    public required string Id { get; init; }
}
