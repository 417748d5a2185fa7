namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Renders the items for a log line, separated by commas; null gives an empty string.
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T>? items)
    {
        return items == null ? "" : string.Join(", ", items);
    }

    /// <summary>
    /// Like ToArrayString, with each item in single quotes.
    /// </summary>
    public static string ToQuotedArrayString(this IEnumerable<string>? items)
    {
        return items == null ? "" : string.Join(", ", items.Select(item => $"'{item}'"));
    }
}
