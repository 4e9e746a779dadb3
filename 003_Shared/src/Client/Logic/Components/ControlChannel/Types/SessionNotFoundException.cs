namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Thrown when a requested session could not be found
/// </summary>
public class SessionNotFoundException : Exception
{
}
