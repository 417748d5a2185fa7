using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The session's action center as the UI side uses it: events to redraw, and the answers the user
/// gives to pending prompts.
/// </summary>
public interface IActionCenter : IActionCenterConsumer
{
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    event WeblinkActivatedDelegate OnSendWeblink;
    event SamlLinkDelegate OnSendSamlLink;
    event SendCurrentStateDelegate OnSendCurrentState;
    event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
    event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

    AppShortcutStore AppShortcutStore { get; }

    void CleanUp();

    void ActivateAction(string id);

    void DeactivateAction(string id);

    void AppTriggered(string id);

    void AppCancelled(string id);

    void CancelAutoLogin();

    void ConfirmMessageOfTheDay(string id, bool hideMessage);
}
