using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Read side of the pending prompts, as the UI sees them.
/// </summary>
public interface IActionCenterConsumer
{
    List<IAction> GetPendingConsumerActions();

    IUserAction? GetUserActionFromId(string id);
}
