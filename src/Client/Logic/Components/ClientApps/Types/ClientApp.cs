namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app shortcut the user may open.
/// </summary>
public class ClientApp
{
    public ClientApp(string id, string displayName, string uri)
    {
        Id = id;
        DisplayName = displayName;
        Uri = uri;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string Uri { get; }
}
