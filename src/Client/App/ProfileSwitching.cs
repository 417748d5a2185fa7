namespace Shared.Client.App;

/// <summary>
/// Progress of a profile switch; None until the first switch starts.
/// </summary>
public enum ProfileSwitching
{
    None,
    Switching,
    Done
}
