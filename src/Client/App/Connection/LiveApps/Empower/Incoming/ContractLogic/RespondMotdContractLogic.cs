/*
 * Confirms the message of the day with the contract's id through the current session's action
 * center, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMotdContractLogic : IncomingContractLogic<MessageOfTheDayContract>
{
    public RespondMotdContractLogic(MessageOfTheDayContract contract) : base(contract)
    {
    }

    /// <summary>
    /// A confirmed message is remembered for its collective.
    /// </summary>
    public override object? Execute(StatusProvider statusProvider)
    {
        // RequireActionCenter throws when no session is active, so a confirmation outside a
        // session becomes the call's error.
        RequireActionCenter(statusProvider).ConfirmMessageOfTheDay(Contract.Id, true);
        return null;
    }
}
