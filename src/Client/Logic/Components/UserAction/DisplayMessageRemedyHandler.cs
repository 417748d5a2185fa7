/*
 * Turns a remedy display-message consumable into a DisplayMessageAction request, and drops that
 * request once such an action has been processed. Both methods ignore inputs of any other type and
 * finish synchronously, returning an already completed task.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction;

/// <inheritdoc/>
public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
{
    /// <inheritdoc/>
    public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    /// <inheritdoc/>
    public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is RemedyDisplayMessage message)
        {
            // The action identifier, message text and group id are copied from the consumable, and
            // the incoming properties are passed on with the request.
            var remedyAction = new DisplayMessageAction(message.ActionIdentifier, message.Message, message.GroupId);
            RequestAction(remedyAction, props);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public override Task ProcessAsync(IUserAction action)
    {
        if (action is DisplayMessageAction)
        {
            // Removing the request from the shared logic keeps the same message from being asked
            // for again.
            Logic.RemoveRequest(action);
        }
        return Task.CompletedTask;
    }
}
