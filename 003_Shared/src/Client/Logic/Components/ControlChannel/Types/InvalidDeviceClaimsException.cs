/*
 * Wraps a failure caused by invalid device claims together with its inner exception.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class InvalidDeviceClaimsException(string message, Exception innerException)
    : Exception(message, innerException);
