using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The offer to reconnect from a fallback session to its profile group's preferred profile.
/// </summary>
public class ReconnectFallbackProfileConsumable : IConsumable
{
    public ReconnectFallbackProfileConsumable(string id, string preferredProfileName, Action reconnect)
    {
        Id = id;
        PreferredProfileName = preferredProfileName;
        Reconnect = reconnect;
    }

    public string Id { get; }

    public string PreferredProfileName { get; }

    public Action Reconnect { get; }
}
