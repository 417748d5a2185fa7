using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user to sign in again so the tokens can be renewed; OnRenewalFinished runs after.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action onRenewalFinished)
    {
        OnRenewalFinished = onRenewalFinished;
    }

    public Action OnRenewalFinished { get; }
}
