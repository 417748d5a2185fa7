namespace Shared.Debug;

public static class Identifier
{
    /// <summary>
    /// Masks an identifier such as a user name for the log: only its first four and last four
    /// characters are kept. Eight characters or fewer are masked completely.
    /// </summary>
    public static string FirstFourLastFourString(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        return value.Length <= 8 ? new string('*', value.Length) : $"{value[..4]}...{value[^4..]}";
    }
}
