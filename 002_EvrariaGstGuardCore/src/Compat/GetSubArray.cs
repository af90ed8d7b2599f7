// Shim: the array slice (a[1..3]) needs RuntimeHelpers.GetSubArray, which net48 lacks.
namespace System.Runtime.CompilerServices;

[Microsoft.CodeAnalysis.Embedded]
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
