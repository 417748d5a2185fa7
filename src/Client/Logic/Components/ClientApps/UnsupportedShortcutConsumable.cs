using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// A shortcut was launched that this platform cannot open.
/// </summary>
public class UnsupportedShortcutConsumable : IConsumable
{
    public UnsupportedShortcutConsumable(string source)
    {
        Source = source;
    }

    public string Source { get; }
}
