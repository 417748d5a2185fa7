using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Utility.Extensions;
using Shared.Utility.Json;
using Shared.Utility.OS;

namespace Shared.Debug;

/// <summary>
/// Builds the log package: a zip of the log folder plus whatever the OnSaveLogs handlers write
/// into the package folder they are given.
/// </summary>
public class LogPackageHandler
{
    private const int MaxProfileLinkLength = 40;

    private readonly string? _logFolder;

    /// <summary>
    /// Handlers write extra files into the given folder; the shortcut store they return is added
    /// as JSON.
    /// </summary>
    public event Func<string, AppShortcutStore?>? OnSaveLogs;

    public LogPackageHandler(string? logFolder = null)
    {
        _logFolder = logFolder;
    }

    /// <summary>
    /// Writes the package to the temp folder and returns the path of the zip.
    /// </summary>
    public string SaveLogs()
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var packageDir = TempFolder.Create($"logs-{stamp}");
        try
        {
            var logFolder = _logFolder ?? Log.LogDirectory;
            if (logFolder != null && Directory.Exists(logFolder))
            {
                foreach (var file in Directory.GetFiles(logFolder))
                    CopyShared(file, Path.Combine(packageDir, Path.GetFileName(file)));
            }

            foreach (var handler in OnSaveLogs?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    var store = ((Func<string, AppShortcutStore?>)handler)(packageDir);
                    if (store != null)
                        File.WriteAllText(Path.Combine(packageDir, "shortcuts.json"), Serializer.ToJson(store));
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not add extra information to the log package: {e.Message}");
                }
            }

            var zipPath = Path.Combine(Path.GetTempPath(), $"logs-{stamp}.zip");
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(packageDir, zipPath);
            Log.Info($"Saved logs to '{zipPath}'.");
            return zipPath;
        }
        finally
        {
            Directory.Delete(packageDir, true);
        }
    }

    /// <summary>
    /// Shortens a profile link for the log: the query and fragment may carry secrets, and the rest
    /// is cut to a few characters.
    /// </summary>
    public static string TruncateProfileLink(string profileLink)
    {
        var end = profileLink.IndexOfAny(new[] { '?', '#' });
        var link = end >= 0 ? profileLink[..end] : profileLink;
        var shortened = link.Truncate(MaxProfileLinkLength);
        return end >= 0 && shortened == link ? link + "..." : shortened;
    }

    private static void CopyShared(string source, string destination)
    {
        // The log file is still open for writing, so it is read with full sharing.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = File.Create(destination);
        input.CopyTo(output);
    }
}
