namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    /// <summary>
    /// Raised with each new update result, errors included.
    /// </summary>
    public delegate void UpdateStateChangedDelegate(UpdateClientResult result);
}
