namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// Outcome of one processing step of a gateway: Continue means a request is still in flight,
    /// Aborted that the step was skipped.
    /// </summary>
    public enum ProcessResult
    {
        Success,
        Failed,
        Continue,
        Aborted
    }
}
