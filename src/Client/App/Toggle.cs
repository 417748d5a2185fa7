namespace Shared.Client.App;

/// <summary>
/// An administrator policy; DefaultValue leaves the local choice alone.
/// </summary>
public enum Toggle
{
    DefaultValue,
    Enabled,
    Disabled
}
