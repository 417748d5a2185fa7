namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Offers a fallback session of a profile group to reconnect to the group's preferred profile,
/// whose controller answers again.
/// </summary>
public class ReconnectFallbackProfileAction : UserAction
{
    public ReconnectFallbackProfileAction(string id, string preferredProfileName, System.Action reconnect)
        : base(id, preferredProfileName)
    {
        Reconnect = reconnect;
    }

    public System.Action Reconnect { get; }

    /// <summary>
    /// The user's answer: true to reconnect, false to stay.
    /// </summary>
    public bool Accepted { get; set; }

    public override string Type => "reconnectFallbackProfile";
}
