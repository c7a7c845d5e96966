/*
 * Stand-in for the FunctionalProgramming library's Prelude, TaskEx and list helpers: the option
 * constructors, TryCatch, which turns an exception into a failed Result, and task continuations
 * that await a continuation's own task before they complete.
 */
namespace FunctionalProgramming;

public static class Prelude
{
    public static OptionNone None => default;

    public static Option<Unit> Some() => Some(Unit.Default);

    public static Option<T> Some<T>(T value) => new(value);

    public static Result<Unit> TryCatch(Action action)
    {
        try
        {
            action();
            return Result<Unit>.Success(Unit.Default);
        }
        catch (Exception ex)
        {
            return Result<Unit>.Failure(ex);
        }
    }

    public static Task<Result<Unit>> TryCatch(Func<Task> action) =>
        TryCatch(async () =>
        {
            await action();
            return Unit.Default;
        });

    public static async Task<Result<T>> TryCatch<T>(Func<Task<T>> action)
    {
        try
        {
            return Result<T>.Success(await action());
        }
        catch (Exception ex)
        {
            return Result<T>.Failure(ex);
        }
    }
}

public static class TaskEx
{
    public static async Task Then(this Task task, Func<Task> next)
    {
        await task;
        await next();
    }

    public static async Task<R> Then<R>(this Task task, Func<R> next)
    {
        await task;
        return next();
    }

    public static async Task<R> Then<R>(this Task task, Func<Task<R>> next)
    {
        await task;
        return await next();
    }

    public static async Task Then<T>(this Task<T> task, Func<T, Task> next) => await next(await task);

    public static async Task<R> Then<T, R>(this Task<T> task, Func<T, R> next) => next(await task);

    public static async Task<R> Then<T, R>(this Task<T> task, Func<T, Task<R>> next) => await next(await task);
}
