namespace Shared.Extensions;

public static class ReadOnlyListExtensions
{
    /// <summary>
    /// Returns a copy with the item appended, or the list itself when it already holds the item.
    /// </summary>
    public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string>? list, string item)
    {
        list ??= Array.Empty<string>();
        return list.Contains(item) ? list : list.Append(item).ToList();
    }

    /// <summary>
    /// Returns a copy without the item, or the list itself when it does not hold the item.
    /// </summary>
    public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string>? list, string item)
    {
        list ??= Array.Empty<string>();
        return list.Contains(item) ? list.Where(existing => existing != item).ToList() : list;
    }
}
