using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

/// <summary>
/// The prompts to answer, one after the other, before one app opens.
/// </summary>
public class AppInteraction : IDisposable
{
    private readonly IUserActionInteractionProvider _provider;
    private readonly ClientAppStoreFetcher _fetcher;
    private readonly string _displayName;

    public AppInteraction(IUserActionInteractionProvider provider, ClientAppStoreFetcher fetcher, string displayName)
    {
        _provider = provider;
        _fetcher = fetcher;
        _displayName = displayName;
    }

    public bool InteractionsExists() => throw new NotImplementedException("[connected]");

    /// <summary>
    /// Posts the next prompt; the listener is told when the user has answered it.
    /// </summary>
    public Task PrepareNextInteractionAsync(IUserActionEndListener listener) => throw new NotImplementedException("[connected]");

    /// <summary>
    /// True when a required prompt was refused, so the app must not open.
    /// </summary>
    public bool InteractionBlocked() => throw new NotImplementedException("[connected]");

    public string GetAppUri() => _fetcher.GetClientApp().Uri;

    public string GetAppDisplayName() => _displayName;

    public void Dispose()
    {
    }
}
