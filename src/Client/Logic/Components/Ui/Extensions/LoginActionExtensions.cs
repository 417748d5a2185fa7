using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class LoginActionExtensions
{
    /// <summary>
    /// Null when no login prompt is pending.
    /// </summary>
    public static LoginAction? FindFirstLoginAction(this IEnumerable<IAction> actions) =>
        actions.OfType<LoginAction>().FirstOrDefault();
}
