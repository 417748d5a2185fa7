using System.Reflection;

namespace Shared.Utility.Version;

/// <summary>
/// The version of the running application, taken from the entry assembly (or this library).
/// </summary>
public class ApplicationVersion
{
    private ApplicationVersion(string version)
    {
        Version = version;
    }

    public string Version { get; }

    public static ApplicationVersion? Current()
    {
        var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        return version == null ? null : new ApplicationVersion(version.ToString());
    }
}
