namespace Tests.Support;

internal static class ConsoleCapture
{
    /// <summary>
    /// Runs the action with the console's output going to a string, and returns that string.
    /// </summary>
    public static async Task<string> RunAsync(Func<Task> action)
    {
        var writer = new StringWriter();
        var original = Console.Out;
        Console.SetOut(writer);
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(original);
        }

        return writer.ToString();
    }
}

/// <summary>
/// Tests that capture the console run alone, so no other test's log lines land in the capture.
/// </summary>
[Xunit.CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection;
