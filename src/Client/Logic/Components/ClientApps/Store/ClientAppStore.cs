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

    /// <summary>
    /// The store holds these apps only; of two with one id, the last is kept.
    /// </summary>
    public void Replace(IEnumerable<ClientApp> apps)
    {
        _apps.Clear();
        foreach (var app in apps)
        {
            _apps[app.Id] = app;
        }
    }
}
