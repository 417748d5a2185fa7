/*
 * Implements IVersionUpdateLogic with no behaviour. It never starts a download, never reports a
 * pending update, never begins an install and never raises UpdateStateChanged.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;

        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            return false;
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }

        public bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            return false;
        }
    }
}
