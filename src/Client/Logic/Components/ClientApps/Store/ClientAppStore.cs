using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store;

/// <summary>
/// The session's apps by id.
/// </summary>
public class ClientAppStore
{
    private readonly Dictionary<string, ClientApp> _apps = new();

    public bool StoredAppExists(string id) => _apps.ContainsKey(id);

    public ClientApp GetStoredApp(string id) => _apps[id];
}
