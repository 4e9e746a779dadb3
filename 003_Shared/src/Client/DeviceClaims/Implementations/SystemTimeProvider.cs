/*
 * Supplies the real UTC clock wherever an ITimeProvider is expected.
 */
namespace Shared.Client.DeviceClaims.Implementations;

public class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
