namespace Shared.Utility.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// The text cut to maxLength characters, with "..." appended when something was cut.
    /// </summary>
    public static string Truncate(this string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }
}
