namespace Shared.Service.Exceptions;

/// <summary>
/// The last error a service handler met, with its kind.
/// </summary>
public class ServiceError<T>(T errorType, string errorMessage)
{
    public T ErrorType { get; } = errorType;

    public string ErrorMessage { get; } = errorMessage;
}
