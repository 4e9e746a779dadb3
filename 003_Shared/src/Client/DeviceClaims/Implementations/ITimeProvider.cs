/*
 * Exposes one UTC DateTime through a get-only interface property, UtcNow.
 */
namespace Shared.Client.DeviceClaims.Implementations;

public interface ITimeProvider
{
    DateTime UtcNow { get; }
}
