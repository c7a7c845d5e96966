/*
 * Stand-in for the FunctionalProgramming library's Option: a value that is either Some or None.
 * A null value converts to None. Written from the data layer's calls alone.
 */
namespace FunctionalProgramming;

public readonly struct Unit
{
    public static readonly Unit Default = default;
}

/// <summary>
/// The type of Prelude.None, which converts to an empty Option of any type.
/// </summary>
public readonly struct OptionNone;

public readonly struct Option<T>
{
    private readonly T _value;
    private readonly bool _isSome;

    internal Option(T value)
    {
        _value = value;
        _isSome = value is not null;
    }

    public static implicit operator Option<T>(T? value) => new(value!);

    public static implicit operator Option<T>(OptionNone _) => default;

    public R Match<R>(Func<T, R> some, Func<R> none) => _isSome ? some(_value) : none();

    public Option<R> Bind<R>(Func<T, Option<R>> bind) => _isSome ? bind(_value) : default;

    public Option<R> Map<R>(Func<T, R> map) => _isSome ? new Option<R>(map(_value)) : default;

    public Option<T> Where(Func<T, bool> predicate) => _isSome && predicate(_value) ? this : default;

    public Option<T> Tap(Action<T> action)
    {
        if (_isSome) action(_value);
        return this;
    }

    /// <summary>
    /// Runs and awaits the function only for Some; the task gives this option back.
    /// </summary>
    public Task<Option<T>> Tap(Func<T, Task> action)
    {
        var option = this;
        return _isSome ? action(_value).Then(() => option) : Task.FromResult(option);
    }
}

public static class OptionExtensions
{
    public static Option<T> AsOption<T>(this T? value) where T : class => value;

    /// <summary>
    /// Runs the action only when the option is None, and hands the option on.
    /// </summary>
    public static Option<T> IfNone<T>(this Option<T> option, Action action) =>
        option.Match(_ => option, () =>
        {
            action();
            return option;
        });

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> option, Func<T, Task> action) =>
        await (await option).Tap(action);

    public static Option<V> GetValueOrNone<K, V>(this Dictionary<K, V> dictionary, K key) where K : notnull =>
        dictionary.TryGetValue(key, out var value) ? value : default(Option<V>);
}
