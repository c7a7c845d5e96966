/*
 * Stand-in for the FunctionalProgramming library's Result: a success with its value or a failure
 * with its exception. The Task extensions let a chain go on over a result still being computed.
 */
namespace FunctionalProgramming;

public readonly struct Result<T>
{
    private readonly T _value;
    private readonly Exception? _error;

    private Result(T value, Exception? error)
    {
        _value = value;
        _error = error;
    }

    internal static Result<T> Success(T value) => new(value, null);

    internal static Result<T> Failure(Exception error) => new(default!, error);

    public R Match<R>(Func<T, R> success, Func<Exception, R> failure) =>
        _error is null ? success(_value) : failure(_error);

    /// <summary>
    /// Runs and awaits the function only for a success; the task gives this result back.
    /// </summary>
    public Task<Result<T>> Tap(Func<T, Task> action) => Task.FromResult(this).Tap(action);
}

public static class ResultExtensions
{
    public static Task<Result<T>> Tap<T>(this Task<Result<T>> result, Action<T> action) =>
        result.Tap(success =>
        {
            action(success);
            return Task.CompletedTask;
        });

    public static async Task<Result<T>> Tap<T>(this Task<Result<T>> result, Func<T, Task> action)
    {
        var value = await result;
        await value.Match(action, _ => Task.CompletedTask);
        return value;
    }

    public static async Task<Result<T>> OnFailure<T>(this Task<Result<T>> result, Func<Exception, Task> action)
    {
        var value = await result;
        await value.Match(_ => Task.CompletedTask, action);
        return value;
    }

    public static async Task Match<T>(this Task<Result<T>> result, Func<T, Task> success, Func<Exception, Task> failure) =>
        await (await result).Match(success, failure);
}
