namespace Shared.Client.App;

/// <summary>
/// How insistently the client draws the user's attention.
/// </summary>
public enum AttentionLevelSetting
{
    Low,
    Normal,
    High
}
