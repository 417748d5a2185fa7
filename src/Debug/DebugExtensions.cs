namespace Shared.Debug;

public static class DebugExtensions
{
    /// <summary>
    /// The short class name of the object, for log lines.
    /// </summary>
    public static string PrintClassName(this object? value)
    {
        return value?.GetType().Name ?? "null";
    }
}
