using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The session's action center as the session logic uses it: post and remove prompts, forward links.
/// </summary>
public interface IActionCenterSession
{
    event AutoLoginCancelledDelegate OnAutoLoginCancelled;
    event AppTriggeredDelegate OnAppTriggered;
    event AppCancelledDelegate OnAppCancelled;

    AppShortcutStore AppShortcutStore { get; set; }

    void RequestNewInput(IAction action);

    void RemoveRequest(IAction action, bool silent = false);

    IUserAction GetUserActionFromId(string id);

    List<IAction> GetPendingConsumerActions();

    void SendSamlLink(string url, Guid? liveAppInstance);

    void SendWeblink(string url);

    void SendCurrentState();
}
