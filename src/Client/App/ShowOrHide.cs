namespace Shared.Client.App;

/// <summary>
/// Two values only; callers test for one or the other.
/// </summary>
public enum ShowOrHide
{
    Show,
    Hide
}
