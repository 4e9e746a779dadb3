namespace Shared.Utility;

public static class Randomizer
{
    /// <summary>
    /// Shuffles the array in place, so callers spread their load over the entries.
    /// </summary>
    public static void Randomize<T>(T[] items)
    {
        Random.Shared.Shuffle(items);
    }
}
