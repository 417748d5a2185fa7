/*
 * Wraps an UpdateClientResult in an IConsumable so the result can travel through code that handles
 * consumables.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientConsumable : IConsumable
    {
        public UpdateClientConsumable(UpdateClientResult updateResult) => UpdateResult = updateResult;

        public UpdateClientResult UpdateResult { get; }
    }
}
