using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns one kind of consumable into prompts and acts on the answers to them.
/// </summary>
public abstract class UserActionLifeCycleHandler
{
    protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
    {
        Logic = logic;
    }

    protected UserActionLifeCycleLogic Logic { get; }

    /// <summary>
    /// Every consumable is offered to every handler; a handler ignores the kinds it does not handle.
    /// </summary>
    public abstract Task ConsumeAsync(IConsumable consumable, ConsumableProperties props);

    /// <summary>
    /// Called once the user has answered a prompt this handler requested.
    /// </summary>
    public abstract Task ProcessAsync(IUserAction action);

    protected void RequestAction(IUserAction action, ConsumableProperties props) => Logic.RequestAction(action, this);
}
