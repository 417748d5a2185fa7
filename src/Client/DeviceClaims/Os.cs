namespace Shared.Client.DeviceClaims;

/// <summary>
/// Name and version of the operating system.
/// </summary>
public class Os
{
    public Os(string name, string version)
    {
        Name = name;
        Version = version;
    }

    public string Name { get; }

    public string Version { get; }
}
