namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A downloaded device script; Content is base64.
/// </summary>
public class DeviceScriptFileContract
{
    public string Name { get; set; }

    public string Checksum { get; set; }

    public string Content { get; set; }
}
