namespace System.Collections.Generic;

/// <summary>The read-only set interface of .NET 5+, which net48 lacks.</summary>
internal interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

/// <summary>A HashSet offered as <see cref="IReadOnlySet{T}"/>.</summary>
internal sealed class ReadOnlyHashSet<T>(IEnumerable<T> items) : HashSet<T>(items), IReadOnlySet<T>;
