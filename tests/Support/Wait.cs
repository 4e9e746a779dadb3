namespace Tests.Support;

internal static class Wait
{
    /// <summary>
    /// Polls until the probe gives a value, for at most ten seconds.
    /// </summary>
    public static async Task<T> ForAsync<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(20);
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// Polls until the condition holds, for at most ten seconds.
    /// </summary>
    public static Task UntilAsync(Func<bool> condition) => ForAsync(() => condition() ? new object() : null);
}
