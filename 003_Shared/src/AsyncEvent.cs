/*
 * Raises async events by awaiting each subscriber of a multicast delegate one after another, in
 * invocation-list order, rather than running them together. The public InvokeAsync overloads only
 * bind zero to three arguments into a lambda and pass it to one of two core loops. The plain loop
 * returns a Task, and the other also hands back the value of the last handler. A null delegate,
 * meaning no subscribers, finishes at once with default as its result.
 */
using System;
using System.Threading.Tasks;

public static class AsyncEvent
{
    private static async Task InvokeCoreAsync<TDelegate>(TDelegate handlers, Func<TDelegate, Task> asyncFunc)
        where TDelegate : Delegate
    {
        if (handlers == null)
        {
            return;
        }

        // A handler's exception ends the await here, so the handlers after it in the list are not
        // run.
        foreach (var handler in handlers.GetInvocationList())
        {
            var typedHandler = (TDelegate)handler;
            await asyncFunc(typedHandler).ConfigureAwait(false);
        }
    }

    private static async Task<TResult?> InvokeCoreAsync<TDelegate, TResult>(TDelegate handlers, Func<TDelegate, Task<TResult>> asyncFunc)
        where TDelegate : Delegate
    {
        if (handlers == null)
        {
            return default;
        }

        TResult? lastResult = default;
        foreach (var handler in handlers.GetInvocationList())
        {
            var typedHandler = (TDelegate)handler;
            // Earlier results are overwritten: if the handlers return 1 and then 2, the caller
            // gets 2.
            lastResult = await asyncFunc(typedHandler).ConfigureAwait(false);
        }
        return lastResult;
    }

    public static Task InvokeAsync(Func<Task>? handlers)
    {
        return InvokeCoreAsync(handlers, h => h());
    }

    public static Task InvokeAsync<T>(Func<T, Task>? handlers, T arg)
    {
        return InvokeCoreAsync(handlers, h => h(arg));
    }

    public static Task InvokeAsync<T1, T2>(Func<T1, T2, Task>? handlers, T1 arg1, T2 arg2)
    {
        return InvokeCoreAsync(handlers, h => h(arg1, arg2));
    }

    public static Task InvokeAsync<T1, T2, T3>(Func<T1, T2, T3, Task>? handlers, T1 arg1, T2 arg2, T3 arg3)
    {
        return InvokeCoreAsync(handlers, h => h(arg1, arg2, arg3));
    }

    // For handlers returning a result
    public static Task<TResult?> InvokeAsync<TResult>(Func<Task<TResult>>? handlers)
    {
        return InvokeCoreAsync(handlers, h => h());
    }

    public static Task<TResult?> InvokeAsync<T, TResult>(Func<T, Task<TResult>>? handlers, T arg)
    {
        return InvokeCoreAsync(handlers, h => h(arg));
    }

    public static Task<TResult?> InvokeAsync<T1, T2, TResult>(Func<T1, T2, Task<TResult>>? handlers, T1 arg1, T2 arg2)
    {
        return InvokeCoreAsync(handlers, h => h(arg1, arg2));
    }

    public static Task<TResult?> InvokeAsync<T1, T2, T3, TResult>(Func<T1, T2, T3, Task<TResult>>? handlers, T1 arg1, T2 arg2, T3 arg3)
    {
        return InvokeCoreAsync(handlers, h => h(arg1, arg2, arg3));
    }
}
