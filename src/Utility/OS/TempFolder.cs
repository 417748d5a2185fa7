namespace Shared.Utility.OS;

public static class TempFolder
{
    /// <summary>
    /// Creates a new, empty folder under the system temp path and returns its path.
    /// </summary>
    public static string Create(string prefix)
    {
        var path = Path.Combine(Path.GetTempPath(), $"{prefix}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }
}
