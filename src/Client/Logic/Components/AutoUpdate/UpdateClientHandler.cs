using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Shows the update state in the one update prompt; answering a downloaded update starts its install.
    /// </summary>
    public class UpdateClientHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// One action object is reused for every update result, so each result updates the same
        /// prompt.
        /// </summary>
        private readonly NewClientUpdateAction _action = new();
        private StartUpdatingDelegate _startUpdating;

        public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
        {
            if (consumable is UpdateClientConsumable { UpdateResult: var result })
            {
                // Kept so that an answer starts the install from the latest result. When it is
                // null, an answer only removes the prompt.
                _startUpdating = result.StartUpdateAction;
                _action.IsDownloading = result.State == UpdateClientState.Downloading;
                _action.UpdateLink = result.UpdateLink;
                _action.IsUpgradableGnomeSoftware = result.IsUpgradableGnomeSoftware;
                // Any state other than Error clears the error, so an old failure does not stay on
                // the prompt.
                _action.ErrorMessage = result.State == UpdateClientState.Error
                    ? new ErrorMessage(DisplayMessages.ClientUpdateFailed)
                    : null;
                RequestAction(_action, props);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// An answer while downloading or after an error only dismisses the prompt.
        /// </summary>
        public override Task ProcessAsync(IUserAction action)
        {
            if (action is NewClientUpdateAction)
            {
                // A failed start posts the same prompt again with the error, or with the generic
                // failure text when none is given.
                if (_startUpdating != null && !_startUpdating(out var errorMessage))
                {
                    _action.ErrorMessage = errorMessage ?? new ErrorMessage(DisplayMessages.ClientUpdateFailed);
                    RequestAction(_action, new ConsumableProperties());
                }
                else
                {
                    // A successful start, or nothing to start, removes the prompt.
                    Logic.RemoveRequest(action);
                }
            }

            return Task.CompletedTask;
        }
    }
}
