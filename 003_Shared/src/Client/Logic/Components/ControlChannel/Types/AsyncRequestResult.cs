/*
 * Pairs a request's result with the exception it raised, if any.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class AsyncRequestResult<T>(T result, Exception? exception = null)
{
    public readonly Exception? Exception = exception;
    public readonly T Result = result;
}
