using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Triggers and starts client updates; state changes arrive through UpdateStateChanged.
    /// </summary>
    public interface IVersionUpdateLogic
    {
        event UpdateStateChangedDelegate UpdateStateChanged;

        bool TriggerVersionUpdate(string url, bool forceUpdate);

        bool HasPendingVersionUpdate();

        bool StartUpdating(out ErrorMessage errorMessage);
    }
}
