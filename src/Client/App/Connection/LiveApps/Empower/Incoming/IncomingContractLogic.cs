using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// One incoming UI call: the contract built from its arguments and what it does with it.
/// </summary>
public abstract class IncomingContractLogic<TContract>
{
    protected IncomingContractLogic(TContract contract)
    {
        Contract = contract;
    }

    protected TContract Contract { get; }

    /// <summary>
    /// Runs the call; the result (null for none) becomes the remote call's result and an exception
    /// its error.
    /// </summary>
    public abstract object? Execute(StatusProvider statusProvider);

    /// <summary>
    /// The action center of the current session; throws when no session is active.
    /// </summary>
    protected static IActionCenter RequireActionCenter(StatusProvider statusProvider) =>
        statusProvider.ActionCenter ?? throw new InvalidOperationException("No active session");

    /// <summary>
    /// The pending user action with this id and type; throws when there is none.
    /// </summary>
    protected static T RequireUserAction<T>(StatusProvider statusProvider, string? id) where T : class =>
        statusProvider.GetUserActionFromId(id) as T ??
        throw new InvalidOperationException($"No pending action '{id}'");

    /// <summary>
    /// The pending login action of this type; throws when there is none.
    /// </summary>
    protected static T RequireLoginAction<T>(StatusProvider statusProvider) where T : class =>
        statusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault() ??
        throw new InvalidOperationException("No pending login");
}
