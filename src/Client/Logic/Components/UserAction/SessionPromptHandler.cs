using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The session's own prompts: the message of the day, the password expiry warning, a gateway's
/// question for a reason, an app shortcut this platform cannot open, pushed profiles to accept
/// and the offer to reconnect to a profile group's preferred profile. An answered prompt is
/// removed; accepted profiles are applied and an accepted reconnect is made.
/// </summary>
public class SessionPromptHandler : UserActionLifeCycleHandler
{
    public SessionPromptHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        Ui.ProviderActions.UserAction? action = consumable switch
        {
            MotdConsumable motd => new MessageOfTheDayAction(motd.Collective, motd.Message),
            PasswordWarningConsumable warning => new PasswordExpirationAction(warning.Message),
            RemedyReason reason => new ReasonAction(reason.ActionIdentifier, reason.Message, reason.GroupId),
            UnsupportedShortcutConsumable shortcut => new UnsupportedShortcutAction(shortcut.Source),
            ProfileConfigurationUpdateConsumable update => new ProfileConfigurationUpdateAction(update.ApplyProfileConfiguration),
            ReconnectFallbackProfileConsumable reconnect =>
                new ReconnectFallbackProfileAction(reconnect.Id, reconnect.PreferredProfileName, reconnect.Reconnect),
            _ => null
        };
        if (action == null)
        {
            return Task.CompletedTask;
        }

        // These prompts have a fixed id: a new one replaces the pending one.
        if (action is MessageOfTheDayAction or PasswordExpirationAction or ProfileConfigurationUpdateAction)
        {
            Logic.RemoveRequests(action.GetType());
        }

        RequestAction(action, props);
        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        Logic.RemoveRequest(action);
        switch (action)
        {
            case ReasonAction reason:
                Log.Info($"Reason given for '{reason.Id}': {reason.Reason}");
                break;
            case ProfileConfigurationUpdateAction update:
                // Runs in the setup step of the main loop, which this session step is part of, so
                // it is not awaited here.
                _ = update.ApplyProfileConfiguration();
                break;
            case ReconnectFallbackProfileAction { Accepted: true } reconnect:
                reconnect.Reconnect();
                break;
        }

        return Task.CompletedTask;
    }
}
