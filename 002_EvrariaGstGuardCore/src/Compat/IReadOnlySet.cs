// Shim: System.Collections.Generic.IReadOnlySet, which net48 lacks and HashSet does not implement
// there. A read-only view over a HashSet, made from one implicitly. Only the members the code calls.
namespace System.Collections.Generic;

public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
{
    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);

    public int Count => set.Count;
    public bool Contains(T item) => set.Contains(item);
    public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
