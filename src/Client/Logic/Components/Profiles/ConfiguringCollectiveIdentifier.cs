namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The collective that pushed a profile configuration; ToString and Parse give the key under which
/// the configuration is stored.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    private const char Separator = '|';

    public ConfiguringCollectiveIdentifier(string caFingerprint, string controllerHost)
    {
        CaFingerprint = caFingerprint;
        ControllerHost = controllerHost;
    }

    public string CaFingerprint { get; }

    public string ControllerHost { get; }

    public static ConfiguringCollectiveIdentifier Parse(string value)
    {
        var parts = value.Split(Separator, 2);
        return new ConfiguringCollectiveIdentifier(parts[0], parts.Length > 1 ? parts[1] : string.Empty);
    }

    public override string ToString() => $"{CaFingerprint}{Separator}{ControllerHost}";
}
