/*
 * Stand-in for the FunctionalProgramming library's FList: an immutable singly linked list that
 * is equal to another list holding equal items in the same order.
 */
using System.Collections;

namespace FunctionalProgramming;

public sealed class FList<T> : IEnumerable<T>, IEquatable<FList<T>>
{
    public static readonly FList<T> Empty = new(default!, null);

    private readonly T _head;
    /// <summary>
    /// Null only on the empty list, which ends every list.
    /// </summary>
    private readonly FList<T>? _tail;

    private FList(T head, FList<T>? tail)
    {
        _head = head;
        _tail = tail;
    }

    public static implicit operator FList<T>(FList.EmptyList _) => Empty;

    public FList<T> AddFirst(T item) => new(item, this);

    public IEnumerator<T> GetEnumerator()
    {
        for (var node = this; node._tail is not null; node = node._tail)
        {
            yield return node._head;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(FList<T>? other) => other is not null && this.SequenceEqual(other);

    public override bool Equals(object? obj) => Equals(obj as FList<T>);

    public override int GetHashCode() => this.Aggregate(0, HashCode.Combine);
}

public static class FList
{
    /// <summary>
    /// The type of FList.Empty, which converts to the empty list of any item type.
    /// </summary>
    public readonly struct EmptyList;

    public static EmptyList Empty => default;

    public static FList<T> ToFList<T>(this IEnumerable<T> items) =>
        items.Reverse().Aggregate(FList<T>.Empty, (list, item) => list.AddFirst(item));
}
