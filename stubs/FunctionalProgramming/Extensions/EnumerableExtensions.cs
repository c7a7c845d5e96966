/*
 * Stand-in for the FunctionalProgramming library's sequence helpers.
 */
namespace FunctionalProgramming.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Runs the function for each item in turn, awaiting each before the next starts.
    /// </summary>
    public static async Task ForEach<T>(this IEnumerable<T> items, Func<T, Task> action)
    {
        foreach (var item in items)
        {
            await action(item);
        }
    }

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }
}
