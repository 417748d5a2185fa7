using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store;

/// <summary>
/// Reads one app from the store, so an interaction always sees the app's current entry.
/// </summary>
public class ClientAppStoreFetcher
{
    private readonly string _id;
    private readonly ClientAppStore _store;

    public ClientAppStoreFetcher(string id, ClientAppStore store)
    {
        _id = id;
        _store = store;
    }

    public ClientApp GetClientApp() => _store.GetStoredApp(_id);
}
